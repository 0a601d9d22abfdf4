/*
 * Records one timestamped activity with its kind, document and optional detail, count and
 * duration. Now stamps the current UTC time and leaves the count and duration at zero for the
 * caller to fill in.
 */
using System;

namespace Momentum.Core
{
    public sealed class ActivityEvent
    {
        public DateTime TimestampUtc { get; set; }
        public ActivityKind Kind { get; set; }
        public string Document { get; set; }
        public string Detail { get; set; }
        public int ChangedElementCount { get; set; }
        public TimeSpan Duration { get; set; }

        public DateTime TimestampLocal { get { return TimestampUtc.ToLocalTime(); } }

        public static ActivityEvent Now(ActivityKind kind, string doc = null, string detail = null)
        {
            return new ActivityEvent
            {
                TimestampUtc = DateTime.UtcNow,
                Kind = kind,
                Document = doc,
                Detail = detail
            };
        }
    }
}
