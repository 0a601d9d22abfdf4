/*
 * Checks a server's readback of a submitted document write and returns an acknowledgement only
 * when the readback matches what was sent. Validate parses the submitted body and the response
 * body, then requires the document name to match and the response updateTime to be a UTC
 * timestamp. The tenant ID must be set and equal in both bodies, and the seat ID must also be
 * equal. When snapshot fields were submitted, protocol version 1, the sequence and the capture
 * instant must match exactly. Child, Text and PositiveInteger walk nested typed-value maps, and
 * ReadUtc and InstantKey parse and compare timestamp text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Momentum.Core
{
    internal sealed class SessionAcknowledgement
    {
        internal string SessionId { get; }
        internal DateTime ReceivedUtc { get; }
        internal long? SnapshotSequence { get; }
        internal DateTime? SnapshotCapturedUtc { get; }
        /// <summary>
        /// Only the snapshot path of Validate sets a sequence, so this is false for
        /// acknowledgements built on the legacy path.
        /// </summary>
        internal bool HasSnapshotIdentity => SnapshotSequence != null;

        internal SessionAcknowledgement(
            string sessionId,
            DateTime receivedUtc,
            long? snapshotSequence = null,
            DateTime? snapshotCapturedUtc = null)
        {
            SessionId = sessionId;
            ReceivedUtc = receivedUtc;
            SnapshotSequence = snapshotSequence;
            SnapshotCapturedUtc = snapshotCapturedUtc;
        }

        /// <summary>
        /// Validate returns null on any mismatch, on malformed JSON and on any exception, and never
        /// throws. The document's updateTime becomes ReceivedUtc.
        /// </summary>
        internal static SessionAcknowledgement Validate(
            string sessionId, string documentName, string submittedBody, string responseBody)
        {
            try
            {
                var submitted = JsonMini.Parse(submittedBody) as Dictionary<string, object>;
                var confirmed = JsonMini.Parse(responseBody) as Dictionary<string, object>;
                var submittedFields = Child(submitted, "fields");
                var confirmedFields = Child(confirmed, "fields");
                DateTime receivedUtc;
                if (submittedFields == null || confirmedFields == null ||
                    Text(confirmed, "name") != documentName ||
                    !ReadUtc(Text(confirmed, "updateTime"), out receivedUtc))
                    return null;
                // The tenant must be non-blank and equal in both bodies. The seat only has to be
                // equal, so it may be missing from both.
                var tenant = Text(Child(submittedFields, "tenantId"), "stringValue");
                if (string.IsNullOrWhiteSpace(tenant) ||
                    Text(Child(confirmedFields, "tenantId"), "stringValue") != tenant ||
                    Text(Child(submittedFields, "seatId"), "stringValue") !=
                    Text(Child(confirmedFields, "seatId"), "stringValue"))
                    return null;

                // The legacy path is taken when none of the three snapshot fields was submitted.
                // If any one of them is present, all three must pass the checks below.
                if (!submittedFields.ContainsKey("syncProtocolVersion") &&
                    !submittedFields.ContainsKey("snapshotSequence") &&
                    !submittedFields.ContainsKey("snapshotCapturedUtc"))
                    return new SessionAcknowledgement(sessionId, receivedUtc);

                long protocol, confirmedProtocol, sequence, confirmedSequence;
                DateTime capturedUtc, confirmedCaptured;
                // The checks run in this order. Only protocol 1 is accepted, and the response must
                // echo it. The sequence must be positive, at most 9007199254740991, and echoed
                // exactly.
                if (!PositiveInteger(submittedFields, "syncProtocolVersion", out protocol) ||
                    protocol != 1 ||
                    !PositiveInteger(confirmedFields, "syncProtocolVersion", out confirmedProtocol) ||
                    confirmedProtocol != protocol ||
                    !PositiveInteger(submittedFields, "snapshotSequence", out sequence) ||
                    sequence > 9007199254740991L ||
                    !PositiveInteger(confirmedFields, "snapshotSequence", out confirmedSequence) ||
                    confirmedSequence != sequence ||
                    !ReadUtc(Text(Child(submittedFields, "snapshotCapturedUtc"), "timestampValue"),
                        out capturedUtc) ||
                    !ReadUtc(Text(Child(confirmedFields, "snapshotCapturedUtc"), "timestampValue"),
                        out confirmedCaptured) ||
                    capturedUtc != confirmedCaptured ||
                    InstantKey(Text(Child(submittedFields, "snapshotCapturedUtc"), "timestampValue")) !=
                    InstantKey(Text(Child(confirmedFields, "snapshotCapturedUtc"), "timestampValue")))
                    return null;

                return new SessionAcknowledgement(
                    sessionId, receivedUtc, sequence, capturedUtc);
            }
            catch { return null; }
        }

        /// <summary>
        /// Child returns null when the parent is null, the key is missing or the value is not a
        /// nested map.
        /// </summary>
        private static Dictionary<string, object> Child(
            Dictionary<string, object> parent, string key)
        {
            object value;
            return parent != null && parent.TryGetValue(key, out value)
                ? value as Dictionary<string, object> : null;
        }

        /// <summary>
        /// Text returns null when the parent is null, the key is missing or the value is not a
        /// string.
        /// </summary>
        private static string Text(Dictionary<string, object> parent, string key)
        {
            object value;
            return parent != null && parent.TryGetValue(key, out value)
                ? value as string : null;
        }

        private static bool PositiveInteger(
            Dictionary<string, object> fields, string key, out long value)
        {
            // NumberStyles.None rejects signs, spaces and separators, and zero fails the
            // greater-than-zero check. Example: "42" yields 42, while "-1", " 7" and "0" all fail.
            return long.TryParse(Text(Child(fields, key), "integerValue"),
                NumberStyles.None, CultureInfo.InvariantCulture, out value) && value > 0;
        }

        // DateTime is seven-digit; Firestore readback preserves nanoseconds,
        // so the full fraction text is compared as well, padded to nine digits.
        private static string InstantKey(string value)
        {
            var dot = value.IndexOf('.');
            // The key is the first 19 characters, which hold the time to the second, then the
            // fraction text without the trailing Z, padded to nine digits. Example: ".5Z" gives
            // "500000000" and no fraction gives "000000000".
            return value.Substring(0, 19) + "." +
                (dot < 0 ? "" : value.Substring(dot + 1, value.Length - dot - 2))
                    .PadRight(9, '0');
        }

        /// <summary>
        /// The pattern requires a trailing Z and allows 1 to 9 fraction digits. Offsets and other
        /// layouts are rejected before parsing.
        /// </summary>
        private static readonly Regex UtcTimestamp = new Regex(
            @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,9})?Z$", RegexOptions.CultureInvariant);

        private static bool ReadUtc(string value, out DateTime utc)
        {
            utc = default;
            if (value == null || !UtcTimestamp.IsMatch(value)) return false;

            var dot = value.IndexOf('.');
            // Fractions longer than seven digits are cut to seven, because DateTime cannot hold
            // more. Example: ".123456789Z" becomes ".1234567Z".
            if (dot >= 0 && value.Length - dot - 2 > 7) value = value.Substring(0, dot + 8) + "Z";
            // AssumeUniversal combined with AdjustToUniversal gives a result whose Kind is Utc.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc);
        }
    }
}
