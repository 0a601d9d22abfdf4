/*
 * Rewrites a saved JSON snapshot so it keeps only what the current policy allows. Events pass
 * through the caller's shouldCapture predicate, and at tiers 1 and 2 the open-view and
 * touched-element lists are emptied. Any malformed part throws InvalidDataException instead of
 * being passed on.
 */
using System.Collections.Generic;
using System.IO;

namespace Momentum.Core
{
    /// <summary>
    /// Applies the current local monitoring policy to an imported owner snapshot for a
    /// specific new shared-session recording.
    /// </summary>
    internal static class SharedSessionPayload
    {
        internal static string Prepare(string payload, int tier, System.Func<ActivityKind, bool> shouldCapture)
        {
            // Only tiers 0 to 2 are accepted, and a null predicate fails with the same exception.
            if (tier < 0 || tier > 2 || shouldCapture == null)
                throw new InvalidDataException("The current shared-session monitoring policy is unavailable.");

            var root = JsonMini.Parse(payload) as Dictionary<string, object>;
            if (root == null) throw new InvalidDataException("The saved shared session is not a valid snapshot.");

            if (root.TryGetValue("events", out var eventsValue))
            {
                if (!(eventsValue is List<object> events))
                    throw new InvalidDataException("The saved shared-session events are invalid.");

                var retained = new List<object>();
                foreach (var entry in events)
                {
                    // One unreadable event fails the whole snapshot instead of being dropped.
                    // IsDefined also rejects numeric kind text that TryParse accepts but that
                    // names no defined ActivityKind.
                    if (!(entry is Dictionary<string, object> eventInfo) ||
                        !eventInfo.TryGetValue("kind", out var kindValue) ||
                        !(kindValue is string kindText) ||
                        !System.Enum.TryParse<ActivityKind>(kindText, out var kind) ||
                        !System.Enum.IsDefined(typeof(ActivityKind), kind))
                        throw new InvalidDataException("A saved shared-session event cannot be checked against the current monitoring tier.");

                    if (shouldCapture(kind)) retained.Add(entry);
                }
                // With no "events" key, nothing is filtered and no key is added.
                root["events"] = retained;
            }

            if (tier != 0)
            {
                root["openViews"] = new List<object>();
                root["elementsTouched"] = new List<object>();
                root["elementsTouchedOverflow"] = 0;
            }

            return JsonMini.Serialize(root);
        }
    }
}
