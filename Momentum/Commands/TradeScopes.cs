/*
 * Defines fixed lowercase, hyphen-joined string keys for building trades and their sub-scopes,
 * such as piping and demolition under mechanical and plumbing, so every use of a key refers to one
 * shared constant.
 */
namespace Momentum.Commands
{
    internal static class TradeScopes
    {
        internal const string Mechanical = "mechanical";
        internal const string MechPiping = "mech-piping";
        internal const string MechDemo = "mech-demo";
        internal const string Plumbing = "plumbing";
        internal const string PlumbDemo = "plumb-demo";
        internal const string Electrical = "electrical";
        internal const string FireProtection = "fire-protection";
        internal const string FireAlarm = "fire-alarm";
        internal const string Architectural = "architectural";
        internal const string Structural = "structural";
        internal const string Civil = "civil";
        internal const string LowVoltage = "low-voltage";
        internal const string General = "general";
        /// <summary>
        /// Unlike the other keys, this value is an abbreviation rather than the spelled-out scope
        /// name.
        /// </summary>
        internal const string Submittals = "sub";
    }
}
