using System.Collections.Generic;
using System.Linq;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion.Navisworks
{
    // The properties kept for one element: the best ones under the Companion's cap of 64 per element,
    // identity first. Reports what it left out and whether identity evidence was among it.
    sealed class EvidenceKeeper
    {
        public const int MaxProperties = 64;

        sealed class Kept
        {
            public PropertyEvidence Evidence;
            public PropertyUse Use;
            public int Priority;
            public int Rank;
            public int Order;
        }

        readonly List<Kept> kept = new List<Kept>();
        int added;

        public int Dropped { get; private set; }
        public bool IdentityIncomplete { get; private set; }
        public bool Limited { get; private set; }

        public void Add(PropertyEvidence evidence, PropertyUse use, int priority, int rank)
        {
            if (use == PropertyUse.Drop) { Dropped++; return; }
            kept.Add(new Kept { Evidence = evidence, Use = use, Priority = priority, Rank = rank, Order = added++ });
            if (kept.Count <= MaxProperties) return;
            // Nearer the element wins a tie, then the one met first.
            Kept worst = kept.OrderByDescending(k => k.Priority).ThenByDescending(k => k.Rank)
                .ThenByDescending(k => k.Evidence.AncestorDepth).ThenByDescending(k => k.Order).First();
            kept.Remove(worst);
            Dropped++;
            Limited = true;
            if (worst.Use == PropertyUse.Identity) IdentityIncomplete = true;
        }

        public IEnumerable<PropertyEvidence> Result()
        {
            return kept.OrderBy(k => k.Order).Select(k => k.Evidence).ToList();
        }
    }
}
