using System;
using System.Collections.Generic;
using System.IO;

namespace Momentum.Core;

// Applies lower-tier policy to Firestore wire fields before upload. Older queued
// records may still contain element identifiers, but the upload path cannot reintroduce
// them once an acknowledging customer enables only Essential.
internal static class SessionWirePayload
{
    /// <summary>
    /// Throws when the fields are not a JSON object or the tenant is blank, so a partly prepared
    /// payload is never returned.
    /// </summary>
    internal static string Prepare(string fieldsJson, string tenantId, string seatId,
        Func<ActivityKind, bool> shouldCapture)
    {
        if (!(JsonMini.Parse(fieldsJson) is Dictionary<string, object> fields) ||
            string.IsNullOrWhiteSpace(tenantId))
            throw new InvalidDataException("Session payload or tenant identity is unavailable");
        // Server policy owns identity; a client-supplied value must never split, or
        // bypass, the configured upload counters. The seat identifier is optional.
        fields["tenantId"] = new Dictionary<string, object>
        {
            ["stringValue"] = tenantId
        };
        // The seatId is removed first, so a client-supplied value never survives when the server
        // value is blank.
        fields.Remove("seatId");
        if (!string.IsNullOrWhiteSpace(seatId))
            fields["seatId"] = new Dictionary<string, object>
            {
                ["stringValue"] = seatId
            };
        // Child yields null at any missing or non-object level, so a payload without an events
        // array skips filtering.
        Dictionary<string, object> events = Child(Child(fields, "events"), "arrayValue");
        if (events != null && events.TryGetValue("values", out object valuesObject) &&
            valuesObject is List<object> values)
            values.RemoveAll(value =>
            {
                Dictionary<string, object> kind =
                    Child(Child(Child(value as Dictionary<string, object>,
                        "mapValue"), "fields"), "kind");
                // An event is removed only when its kind parses and is not captured. A missing or
                // unknown kind is kept.
                return kind != null && kind.TryGetValue("stringValue", out object text) &&
                       Enum.TryParse(text as string, out ActivityKind result) &&
                       !shouldCapture(result);
            });
        if (!shouldCapture(ActivityKind.ViewActivated))
            fields["openViews"] = EmptyArray();
        if (!shouldCapture(ActivityKind.DocumentChanged))
        {
            // Array-valued wire fields must remain arrays. Replacing them with null
            // would cause the server's dimension-count invariants to reject an
            // otherwise sanitized Essential payload.
            fields["elementsTouched"] = EmptyArray();
            // Firestore's REST encoding carries integerValue as a string.
            fields["elementsTouchedOverflow"] = new Dictionary<string, object>
            {
                ["integerValue"] = "0"
            };
        }
        return JsonMini.Serialize(new Dictionary<string, object>
        {
            ["fields"] = fields
        });
    }

    private static Dictionary<string, object> EmptyArray()
    {
        return new Dictionary<string, object>
        {
            ["arrayValue"] = new Dictionary<string, object>
            {
                ["values"] = new List<object>()
            }
        };
    }

    private static Dictionary<string, object> Child(Dictionary<string, object> parent, string key)
    {
        return parent != null && parent.TryGetValue(key, out object child) ?
            child as Dictionary<string, object> : null;
    }
}
