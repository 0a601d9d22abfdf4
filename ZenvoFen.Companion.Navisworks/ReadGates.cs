using System;
using System.Collections.Generic;

namespace ZenvoFen.Companion.Navisworks
{
    // Decides when the automatic reading may start for a document state (AutoImport's key of the open
    // file, its change generation and saved version). A state read once is not read again by itself;
    // failed attempts wait longer each time and stop after a few, so a file that cannot be read is
    // never read in a loop.
    internal sealed class AutoReadGate
    {
        private const int FirstReadAttempts = 3;
        private const int ReplacementAttempts = 1;
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(20);

        private sealed class Entry
        {
            public bool Read;
            public int Failures;
            public DateTime NextUtc;
        }

        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        public void Forget() { entries.Clear(); }

        public void Forget(string key) { if (key != null) entries.Remove(key); }

        // A replacement (a reading is already shown) is tried once by itself; a first reading three times.
        public bool IsCapped(string key, bool replacement)
        {
            Entry entry;
            return key != null && entries.TryGetValue(key, out entry) && !entry.Read
                && entry.Failures >= (replacement ? ReplacementAttempts : FirstReadAttempts);
        }

        // True once per retry interval, so the heartbeat that follows a start does not start it again.
        public bool ShouldStart(string key, DateTime utcNow, bool replacement)
        {
            if (key == null || IsCapped(key, replacement)) return false;
            Entry entry = Find(key);
            if (entry.Read || utcNow < entry.NextUtc) return false;
            entry.NextUtc = utcNow + RetryDelay;
            return true;
        }

        // A reading the operator asked for starts a fresh count.
        public void Started(string key, bool automatic)
        {
            if (key == null) return;
            Entry entry = Find(key);
            entry.Read = false;
            if (!automatic) entry.Failures = 0;
        }

        public void Finished(string key, bool succeeded)
        {
            if (key == null) return;
            Entry entry = Find(key);
            entry.Read = succeeded;
            entry.Failures = succeeded ? 0 : entry.Failures + 1;
            entry.NextUtc = DateTime.UtcNow + TimeSpan.FromTicks(RetryDelay.Ticks * Math.Max(1, entry.Failures));
        }

        private Entry Find(string key)
        {
            Entry entry;
            if (!entries.TryGetValue(key, out entry)) entries.Add(key, entry = new Entry());
            return entry;
        }
    }

    // Counts readings of one open document that were cut short because the model changed while they
    // ran. After a few in a row the automatic retries pause until the operator chooses Try again, a
    // reading succeeds, or another document is opened.
    internal sealed class ReadInterruptionGate
    {
        private const int Limit = 3;
        private string documentKey;

        public int Count { get; private set; }
        public bool IsBlocked { get { return Count >= Limit; } }

        // A document that can be sampled and is not the one counted for starts a new count.
        public void Observe(string key, bool readable)
        {
            if (!readable || string.Equals(key, documentKey, StringComparison.Ordinal)) return;
            documentKey = key;
            Count = 0;
        }

        // readable: the document open now could be sampled as sampledKey. Only a change of the same
        // document counts; another document open now starts over.
        public bool Interrupted(string documentKey, string sampledKey, bool readable)
        {
            Observe(sampledKey, readable);
            if (readable && documentKey != null && string.Equals(documentKey, sampledKey, StringComparison.Ordinal)) Count++;
            return IsBlocked;
        }

        public void Retry(string documentKey)
        {
            this.documentKey = documentKey;
            Count = 0;
        }

        public void Succeeded() { Count = 0; }
    }
}
