/*
 * Keeps bounded, in-memory caches of evidence read from the Navisworks model and records timing
 * and hit counts for a read. BoundedReadCache is a least-recently-used cache limited both by entry
 * count and by an estimated byte total. Its entries' byte costs come from TextBytes and from the
 * Bytes properties of the evidence types here, which estimate their own size. NativeReadCache
 * groups one participant cache and one ancestor cache with a model dictionary capped at 256
 * entries and a NativeReadMetrics instance, which accumulates counters and Stopwatch ticks and
 * formats them as a one-line summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ZenvoFen.Companion.Navisworks
{
    /// <summary>
    /// The dictionary gives lookup by key and the linked list keeps recency, with the most recently
    /// used entry first and eviction taken from the tail.
    /// </summary>
    internal sealed class BoundedReadCache<T>
    {
        private sealed class Entry
        {
            public string Key;
            public T Value;
            public long Bytes;
        }
        private readonly int maximumEntries;
        private readonly long maximumBytes;
        /// <summary>
        /// Keys compare ordinally, so differently cased keys are separate entries.
        /// </summary>
        private readonly Dictionary<string, LinkedListNode<Entry>> entries =
            new Dictionary<string, LinkedListNode<Entry>>(StringComparer.Ordinal);
        private readonly LinkedList<Entry> recency = new LinkedList<Entry>();
        public int Count { get { return entries.Count; } }
        public long Bytes { get; private set; }
        public BoundedReadCache(int maximumEntries, long maximumBytes)
        {
            // Both limits must be positive.
            if (maximumEntries <= 0 || maximumBytes <= 0) throw new ArgumentOutOfRangeException();
            this.maximumEntries = maximumEntries; this.maximumBytes = maximumBytes;
        }
        public bool TryGet(string key, out T value)
        {
            LinkedListNode<Entry> node;
            if (entries.TryGetValue(key, out node))
            {
                // A hit moves the node to the front, so it becomes the last candidate for
                // eviction.
                recency.Remove(node); recency.AddFirst(node); value = node.Value.Value; return true;
            }
            value = default(T); return false;
        }
        public bool Put(string key, T value, long valueBytes)
        {
            if (key == null || valueBytes < 0) throw new ArgumentOutOfRangeException();
            // An existing entry for the key is removed first, releasing its slot and bytes; if the
            // new value is then rejected, the key is left absent.
            LinkedListNode<Entry> old; if (entries.TryGetValue(key, out old)) Remove(old);
            // in-memory only; the constant overhead approximates references and LinkedList bookkeeping
            var cost = checked(valueBytes + 160 + TextBytes(key));
            // For example, key "abc" costs 32 + 6 = 38, so a value of 1000 bytes costs 1000 + 160
            // + 38 = 1198; a cost above the whole limit returns false without evicting anything.
            if (cost > maximumBytes) return false;
            // Tail entries are evicted until there is a free slot and Bytes + cost fits; the test
            // is written as Bytes > maximumBytes - cost so the sum cannot overflow.
            while ((entries.Count >= maximumEntries || Bytes > maximumBytes - cost) && recency.Last != null)
                Remove(recency.Last);
            var node = recency.AddFirst(new Entry { Key = key, Value = value, Bytes = cost });
            entries.Add(key, node); Bytes += cost;
            return true;
        }
        private void Remove(LinkedListNode<Entry> node)
        {
            // Dictionary, list and byte total are updated together so they stay consistent.
            entries.Remove(node.Value.Key); recency.Remove(node); Bytes -= node.Value.Bytes;
        }
        // A bounded size estimate; exact total-process RAM cannot be observed from inside .NET.
        public static long TextBytes(string value) { return value == null ? 0 : 32 + 2L * value.Length; }
    }

    /// <summary>
    /// One category and property value that can be replayed into an ElementEvidence through Apply.
    /// </summary>
    internal sealed class NativePropertyValue
    {
        public readonly string CategoryName;
        public readonly string CategoryDisplayName;
        public readonly string PropertyName;
        public readonly string PropertyDisplayName;
        public readonly string Value;
        public readonly bool RevitElementId;
        public NativePropertyValue(string categoryName, string categoryDisplayName,
            string propertyName, string propertyDisplayName, string value, bool revitElementId)
        {
            CategoryName = categoryName; CategoryDisplayName = categoryDisplayName;
            PropertyName = propertyName; PropertyDisplayName = propertyDisplayName;
            Value = value; RevitElementId = revitElementId;
        }
        public void Apply(ElementEvidence evidence)
        {
            evidence.Add(CategoryName, CategoryDisplayName, PropertyName, PropertyDisplayName, Value,
                RevitElementId);
        }
        public long Bytes
        {
            get
            {
                // The estimate is a 96-byte base plus TextBytes of the five strings; the boolean
                // is covered by the base.
                return 96 + BoundedReadCache<object>.TextBytes(CategoryName)
                    + BoundedReadCache<object>.TextBytes(CategoryDisplayName)
                    + BoundedReadCache<object>.TextBytes(PropertyName)
                    + BoundedReadCache<object>.TextBytes(PropertyDisplayName)
                    + BoundedReadCache<object>.TextBytes(Value);
            }
        }
    }

    /// <summary>
    /// Collects property values up to MaximumEntryBytes of estimated size; once that would be
    /// exceeded, it drops every value and stays incomplete, and Apply refuses to replay it.
    /// </summary>
    internal sealed class NativeAncestorEvidence
    {
        public const long MaximumEntryBytes = 128 * 1024;
        public readonly List<NativePropertyValue> Values = new List<NativePropertyValue>();
        public long Bytes { get; private set; }
        public bool Complete { get; private set; }
        /// <summary>
        /// The 96-byte base is the estimate for an empty instance.
        /// </summary>
        public NativeAncestorEvidence() { Bytes = 96; Complete = true; }
        public void Remember(NativePropertyValue value)
        {
            if (!Complete) return;
            var cost = value.Bytes + 16;
            // For example, with Bytes at 131,000 only 131,072 − 131,000 = 72 bytes remain, so a
            // value costing 200 triggers the reset.
            if (cost > MaximumEntryBytes - Bytes)
            {
                // Resetting to the base size keeps an incomplete entry small in the cache, and
                // later Remember calls return at once.
                Values.Clear(); Complete = false; Bytes = 96; return;
            }
            Values.Add(value); Bytes += cost;
        }
        public void Apply(ElementEvidence evidence)
        {
            if (!Complete) throw new InvalidOperationException("Incomplete ancestor evidence cannot be reused.");
            foreach (var value in Values) value.Apply(evidence);
        }
    }

    /// <summary>
    /// Element must be set before Bytes is read, since every string field is read from it.
    /// </summary>
    internal sealed class NativeParticipantEvidence
    {
        public ZenvoFen.Companion.Shared.ElementReference Element;
        public readonly List<string> Warnings = new List<string>();
        public long Bytes
        {
            get
            {
                // The estimate is a 384-byte base plus TextBytes of eleven identity strings, 96
                // bytes plus three strings per property, and 16 bytes plus text per warning.
                var item = Element; long total = 384;
                foreach (var text in new[] { item.NativeKey, item.NativeInstanceGuid, item.DisplayName,
                    item.SourceModelId, item.SourceModelName, item.RevitUniqueId, item.RevitElementId,
                    item.IdentityStatus, item.IdentityOwnerNativeKey, item.Category, item.SystemName })
                    total += BoundedReadCache<object>.TextBytes(text);
                // Null Properties counts as no properties.
                foreach (var property in item.Properties
                             ?? new List<ZenvoFen.Companion.Shared.PropertyEvidence>())
                    total += 96 + BoundedReadCache<object>.TextBytes(property.Category)
                        + BoundedReadCache<object>.TextBytes(property.Property)
                        + BoundedReadCache<object>.TextBytes(property.Value);
                foreach (var warning in Warnings) total += BoundedReadCache<object>.TextBytes(warning) + 16;
                return total;
            }
        }
    }

    // Read caches are purely in memory.
    internal sealed class NativeReadCache
    {
        /// <summary>
        /// Both caches hold up to 2048 entries and 16 MiB of estimated size each.
        /// </summary>
        public readonly BoundedReadCache<NativeParticipantEvidence> Participants
            = new BoundedReadCache<NativeParticipantEvidence>(2048, 16L * 1024 * 1024);
        public readonly BoundedReadCache<NativeAncestorEvidence> Ancestors
            = new BoundedReadCache<NativeAncestorEvidence>(2048, 16L * 1024 * 1024);
        public readonly Dictionary<string, ZenvoFen.Companion.Shared.SourceModel> Models
            = new Dictionary<string, ZenvoFen.Companion.Shared.SourceModel>(StringComparer.Ordinal);
        public readonly NativeReadMetrics Metrics = new NativeReadMetrics();
        /// <summary>
        /// A null model sequence is treated as empty, and ModelReads is set to the number of
        /// distinct IDs loaded.
        /// </summary>
        public NativeReadCache(IEnumerable<ZenvoFen.Companion.Shared.SourceModel> models)
        {
            foreach (var model in models ?? Enumerable.Empty<ZenvoFen.Companion.Shared.SourceModel>())
                AddModel(model);
            Metrics.ModelReads = Models.Count;
        }
        public void AddModel(ZenvoFen.Companion.Shared.SourceModel model)
        {
            if (model?.Id == null) throw new InvalidOperationException("A source model has no identity.");
            // The 256 cap applies only to new IDs; an existing ID is replaced even when the
            // dictionary is full.
            if (!Models.ContainsKey(model.Id)
                && Models.Count >= 256)
                throw new InvalidOperationException("This file has more than 256 models, more than Momentum can read.");
            Models[model.Id] = model;
        }
    }

    /// <summary>
    /// Counters are set by callers; the tick fields hold raw Stopwatch timestamp differences, for
    /// which Now supplies the timestamps.
    /// </summary>
    internal sealed class NativeReadMetrics
    {
        public long Rows { get; set; }
        public long ParticipantHits { get; set; }
        public long ParticipantReads { get; set; }
        public long AncestorHits { get; set; }
        public long AncestorReads { get; set; }
        public long ModelHits { get; set; }
        public long ModelReads { get; set; }
        public long SavedViewCameras { get; set; }
        public long NativeTicks { get; set; }
        public long EvidenceTicks { get; set; }
        public long PropertyTicks { get; set; }
        public long SerializationTicks { get; set; }
        public long TransferTicks { get; set; }
        /// <summary>
        /// The stopwatch starts when the metrics object is created, so ElapsedSeconds counts from
        /// then.
        /// </summary>
        private readonly Stopwatch elapsed = Stopwatch.StartNew();
        public double ElapsedSeconds { get { return elapsed.Elapsed.TotalSeconds; } }
        public static long Now { get { return Stopwatch.GetTimestamp(); } }
        /// <summary>
        /// Ticks are divided by Stopwatch.Frequency; for example, at 10,000,000 per second,
        /// 25,000,000 ticks format as "2.500", with a period from the invariant culture.
        /// </summary>
        private static string Seconds(long ticks)
        {
            return ((double)ticks / Stopwatch.Frequency)
                .ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// The summary is a single line of semicolon-separated key=value pairs.
        /// </summary>
        public string Summary(string outcome)
        {
            return "result=" + outcome + "; rows=" + Rows
                + "; elapsedSec=" + ElapsedSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
                + "; nativeSec=" + Seconds(NativeTicks) + "; evidenceSec=" + Seconds(EvidenceTicks)
                + "; propertySec=" + Seconds(PropertyTicks) + "; serializeSec=" + Seconds(SerializationTicks)
                + "; transferSec=" + Seconds(TransferTicks)
                + "; generatedClashCameras=0; savedViewCameras=" + SavedViewCameras
                + "; participantReads=" + ParticipantReads + "; participantHits=" + ParticipantHits
                + "; ancestorReads=" + AncestorReads + "; ancestorHits=" + AncestorHits
                + "; modelReads=" + ModelReads + "; modelHits=" + ModelHits;
        }
    }
}
