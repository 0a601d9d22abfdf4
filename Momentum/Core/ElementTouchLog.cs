using System;
using System.Collections.Generic;
using System.Linq;

namespace Momentum.Core
{
    /// <summary>
    /// Rollup of elements added or modified in this session, bounded to MaxDistinct
    /// elements; further distinct elements are only counted in OverflowDistinct.
    /// </summary>
    public sealed partial class ElementTouchLog
    {
        public const int MaxDistinct = 2000;

        public sealed class Touch
        {
            public long ElementId { get; set; }
            public string Category { get; set; }
            public string Name { get; set; }
            public int Count { get; set; }
            public DateTime FirstUtc { get; set; }
            public DateTime LastUtc { get; set; }
        }

        private readonly object _gate = new object();
        private readonly Dictionary<long, Touch> _touches = new Dictionary<long, Touch>();
        private readonly HashSet<long> _overflow = new HashSet<long>();

        public int OverflowDistinct { get { lock (_gate) return _overflow.Count; } }

        internal void Add(long elementId, string category, string name, DateTime nowUtc)
        {
            lock (_gate)
            {
                if (_touches.TryGetValue(elementId, out var touch))
                {
                    touch.Count++;
                    touch.LastUtc = nowUtc;
                    if (!string.IsNullOrEmpty(name)) touch.Name = name;
                    return;
                }
                if (_touches.Count >= MaxDistinct)
                {
                    _overflow.Add(elementId);
                    return;
                }
                _touches[elementId] = new Touch
                {
                    ElementId = elementId, Category = category, Name = name,
                    Count = 1, FirstUtc = nowUtc, LastUtc = nowUtc
                };
            }
        }

        public List<Touch> Snapshot()
        {
            lock (_gate)
                return _touches.Values.Select(t => new Touch
                {
                    ElementId = t.ElementId, Category = t.Category, Name = t.Name,
                    Count = t.Count, FirstUtc = t.FirstUtc, LastUtc = t.LastUtc
                }).ToList();
        }
    }
}
