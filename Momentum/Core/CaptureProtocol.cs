using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Momentum.Core
{
    /// <summary>
    /// Shared wire and hashing helpers of the accounting protocol: canonical UTC text,
    /// SHA-256 hex, identity checks, accounting events, chunk signing text and receipts.
    /// </summary>
    internal static class CaptureProtocol
    {
        internal static readonly Encoding Utf8 = new UTF8Encoding(false, true);

        private static readonly Regex HexSha = new Regex("^[0-9a-f]{64}$", RegexOptions.Compiled);
        private static readonly Regex Identity = new Regex("^[A-Za-z0-9._-]{1,256}$", RegexOptions.Compiled);
        private static readonly string[] UtcFormats = { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'" };

        internal static string Text(IDictionary<string, object> map, string key)
        {
            object value;
            return map != null && key != null && map.TryGetValue(key, out value) ? value as string : null;
        }

        internal static long Number(IDictionary<string, object> map, string key, long fallback)
        {
            object value;
            if (map == null || key == null || !map.TryGetValue(key, out value) || value == null) return fallback;
            if (value is int || value is long || value is short || value is byte) return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            if (value is double d && !double.IsNaN(d) && !double.IsInfinity(d) && d == Math.Truncate(d) &&
                Math.Abs(d) <= 9007199254740991d)
                return (long)d;
            return fallback;
        }

        /// <summary>Deep copy through JSON, so objects come back as dictionaries.</summary>
        internal static Dictionary<string, object> Clone(IDictionary<string, object> map)
        {
            return map == null ? null : JsonMini.Parse(JsonMini.Serialize(map)) as Dictionary<string, object>;
        }

        internal static string Hash(string text) => Hash(Utf8.GetBytes(text ?? ""));

        internal static string Hash(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(bytes ?? new byte[0]);
                var sb = new StringBuilder(64);
                foreach (var b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        internal static bool ValidSha(string value) => value != null && HexSha.IsMatch(value);

        internal static bool SafeIdentity(string value) =>
            value != null && Identity.IsMatch(value) && value != "." && value != "..";

        internal static bool ValidUtc(string value)
        {
            DateTime parsed;
            return value != null && DateTime.TryParseExact(value, UtcFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed);
        }

        internal static string Utc(DateTime value) => JsonMini.Utc(value);

        internal static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes ?? new byte[0]).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        internal static Dictionary<string, object> AccountingEvent(ActivityEvent ev, long eventSequence, string linkedProjectId)
        {
            return new Dictionary<string, object>
            {
                ["eventSequence"] = eventSequence,
                ["timestampUtc"] = Utc(ev.TimestampUtc),
                ["kind"] = ev.Kind.ToString(),
                ["document"] = ev.Document,
                ["detail"] = ev.Detail,
                ["changedElementCount"] = ev.ChangedElementCount,
                ["durationSeconds"] = ev.Duration.TotalSeconds,
                ["linkedProjectId"] = linkedProjectId
            };
        }

        /// <summary>The text a device signs for one chunk envelope.</summary>
        internal static string ChunkSigningText(IDictionary<string, object> envelope)
        {
            return string.Join("\n", new[] { "momentum-capture-chunk-v1",
                Text(envelope, "tenantId"), Text(envelope, "seatId"), Text(envelope, "deviceId"),
                Text(envelope, "memberUid"), Text(envelope, "sessionId"),
                Number(envelope, "chunkSequence", -1).ToString(CultureInfo.InvariantCulture),
                Text(envelope, "previousSha256") ?? "", Text(envelope, "payloadSha256") });
        }

        /// <summary>True when a server receipt confirms exactly this chunk for this identity.</summary>
        internal static bool ValidReceipt(IDictionary<string, object> receipt, IDictionary<string, object> envelope)
        {
            if (receipt == null || envelope == null || Number(receipt, "schemaVersion", -1) != 1) return false;
            foreach (var key in new[] { "tenantId", "seatId", "deviceId", "sessionId" })
                if (Text(receipt, key) == null || Text(receipt, key) != Text(envelope, key)) return false;
            return Number(receipt, "chunkSequence", -1) == Number(envelope, "chunkSequence", -2) &&
                   ValidSha(Text(receipt, "payloadSha256")) &&
                   Text(receipt, "payloadSha256") == Text(envelope, "payloadSha256") &&
                   ValidUtc(Text(receipt, "receivedUtc"));
        }
    }
}
