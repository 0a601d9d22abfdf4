using System;

namespace Momentum.Core
{
    /// <summary>
    /// Companion evidence that supported work (a connected Navisworks model) is in the
    /// foreground; the add-in's form of the Companion's class of the same name. All times are UTC.
    /// </summary>
    public sealed class ForegroundWorkEvidence
    {
        public bool IsEligible;
        public DateTime ObservedUtc;
        public DateTime EligibleFromUtc;
        public DateTime ExpiresUtc;
        public string ContinuityKey;
    }
}
