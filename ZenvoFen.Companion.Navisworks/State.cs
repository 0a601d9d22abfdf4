/*
 * Lists how a property may be used, from Drop to Display, and string names for companion link
 * states.
 */
namespace ZenvoFen.Companion.Navisworks
{
    internal enum PropertyUse { Drop, Identity, IdentitySupport, Display }

    internal static class LinkState { public const string Waiting = "Waiting"; public const string Connected = "Connected"; public const string Starting = "Starting"; public const string NotRunning = "NotRunning"; public const string Problem = "Problem"; }
}
