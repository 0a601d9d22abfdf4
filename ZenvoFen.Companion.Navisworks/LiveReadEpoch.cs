/*
 * Keeps a generation number that rises on every reported change, plus a count per part of updates
 * still in progress, so a reader can capture the generation while idle and later check that
 * nothing happened since.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenvoFen.Companion.Navisworks
{
    sealed class LiveReadEpoch
    {
        readonly Dictionary<string, int> changing = new Dictionary<string, int>(StringComparer.Ordinal);
        public long Generation { get; private set; }
        public string LastChange { get; private set; } = "not observed";
        public bool IsChanging => changing.Count != 0;
        public string PendingChanges => changing.Count == 0
            ? "none"
            : string.Join(",", changing.Keys.OrderBy(p => p, StringComparer.Ordinal));

        public void Reset()
        {
            changing.Clear();
            Advance("document changed");
        }

        void Advance(string reason)
        {
            Generation++;
            LastChange = reason;
        }

        public void Begin(string part)
        {
            // A missing part leaves count at 0, so the first Begin stores 1 and a nested Begin of
            // the same part stores 2.
            changing.TryGetValue(part, out int count);
            changing[part] = count + 1;
            Advance(part + " changing");
        }

        public void End(string part)
        {
            // Ending a part that was never begun removes nothing but still advances the
            // generation.
            if (changing.TryGetValue(part, out int count) && count > 1) changing[part] = count - 1;
            else changing.Remove(part);
            Advance(part + " changed");
        }

        public void Changed(string reason = "content changed") { Advance(reason); }

        public void CompleteTransaction()
        {
            // Every open part except "files" is dropped and the "files" count is kept: after
            // Begin("files") and Begin("models"), only files=1 remains pending.
            int transferCount = changing.TryGetValue("files", out transferCount) ? transferCount : 0;
            changing.Clear();
            if (transferCount > 0) changing["files"] = transferCount;
            Advance("transaction ended");
        }

        public bool Matches(long generation) { return !IsChanging && generation == Generation; }
        public long Capture()
        {
            if (IsChanging) throw new InvalidOperationException("Navisworks is updating the model. Momentum will read it when the update finishes.");
            return Generation;
        }
    }
}
