using Momentum.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Momentum.Auth
{
    // The browser device link: a start request signed by the link key travels to the web app in the
    // URL fragment; polls and cancels are signed with the same key. The link id binds the request to
    // that key, the pair code lets the user compare both screens, and the grant returns the approved
    // device state with a credential only the link key can decrypt.
    internal static class DeviceLinkProtocol
    {
        private const string BrowserAddress = "https://connect.example/device-link#request=";
        private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);

        internal static Dictionary<string, object> Start(CaptureDeviceIdentity key, string label, string version, DateTime nowUtc)
        {
            var start = new Dictionary<string, object>
            {
                ["schemaVersion"] = 1, ["requestId"] = Guid.NewGuid().ToString(), ["deviceInstallId"] = key.DeviceInstallId,
                ["deviceLabel"] = Clean(label, 120), ["clientVersion"] = Clean(version, 40), ["publicKey"] = key.PublicKey,
                ["fingerprint"] = key.Fingerprint, ["createdUtc"] = CaptureProtocol.Utc(nowUtc), ["expiresUtc"] = CaptureProtocol.Utc(nowUtc + Lifetime)
            };
            start["signature"] = key.Sign(string.Join("\n", "momentum-device-link-start-v1", CaptureProtocol.Text(start, "requestId"),
                key.Fingerprint, key.DeviceInstallId, CaptureProtocol.Text(start, "deviceLabel"), CaptureProtocol.Text(start, "clientVersion"),
                CaptureProtocol.Text(start, "createdUtc"), CaptureProtocol.Text(start, "expiresUtc")));
            return start;
        }

        // A saved start must belong to this link key and carry a bounded lifetime; expiry itself is the caller's check.
        internal static Dictionary<string, object> ValidateStart(Dictionary<string, object> start, CaptureDeviceIdentity key)
        {
            Guid unused;
            var publicKey = Map(start, "publicKey");
            if (CaptureProtocol.Number(start, "schemaVersion", -1) != 1 || !Guid.TryParseExact(CaptureProtocol.Text(start, "requestId"), "D", out unused) ||
                CaptureProtocol.Text(start, "deviceInstallId") != key.DeviceInstallId || CaptureProtocol.Text(start, "fingerprint") != key.Fingerprint ||
                CaptureDeviceIdentity.KeyFingerprint(publicKey) != key.Fingerprint)
                throw new InvalidDataException("The saved browser link request does not belong to this computer's link key.");
            DateTime created = Time(CaptureProtocol.Text(start, "createdUtc")), expires = Time(CaptureProtocol.Text(start, "expiresUtc"));
            if (expires <= created || expires - created > Lifetime) throw new InvalidDataException("The browser link request has an invalid lifetime.");
            return start;
        }

        internal static Dictionary<string, object> Map(Dictionary<string, object> value, string key)
        {
            return value != null && value.TryGetValue(key, out object child) && child is Dictionary<string, object> map ? map
                : throw new InvalidDataException("The connection data has no " + key + ".");
        }

        internal static string LinkId(Dictionary<string, object> start, CaptureDeviceIdentity key)
        {
            ValidateStart(start, key);
            return CaptureProtocol.Hash("momentum-device-link-v1\n" + CaptureProtocol.Text(start, "requestId") + "\n" + key.Fingerprint);
        }

        /// <summary>Eight digits derived from the link id, shown by the add-in and by the browser.</summary>
        internal static string PairCode(string linkId)
        {
            if (!CaptureProtocol.ValidSha(linkId)) throw new InvalidDataException("Invalid link id.");
            string digits = (ulong.Parse(linkId.Substring(0, 12), NumberStyles.HexNumber, CultureInfo.InvariantCulture) % 100000000UL).ToString("D8", CultureInfo.InvariantCulture);
            return digits.Substring(0, 4) + "-" + digits.Substring(4);
        }

        internal static string BrowserUrl(Dictionary<string, object> start)
        {
            return BrowserAddress + CaptureProtocol.Base64Url(CaptureProtocol.Utf8.GetBytes(JsonMini.Serialize(start)));
        }

        internal static Dictionary<string, object> Request(CaptureDeviceIdentity key, string linkId, string pollRequestId, bool cancel)
        {
            var request = new Dictionary<string, object>
            {
                ["schemaVersion"] = 1, ["linkId"] = linkId, ["pollRequestId"] = pollRequestId,
                ["action"] = cancel ? "cancel" : "poll", ["requestUtc"] = CaptureProtocol.Utc(DateTime.UtcNow)
            };
            request["signature"] = key.Sign(string.Join("\n", "momentum-device-link-poll-v1", linkId, pollRequestId,
                CaptureProtocol.Text(request, "action"), CaptureProtocol.Text(request, "requestUtc")));
            return request;
        }

        // The approved grant: this poll's id, an approved device state for this key and an enrollment of this
        // installation, and the credential sealed to the link key. Returns the binding the store stages.
        internal static Dictionary<string, object> ReadGrant(Dictionary<string, object> result, Dictionary<string, object> start,
            CaptureDeviceIdentity key, string pollRequestId, out string credential)
        {
            string tenant = CaptureProtocol.Text(result, "tenantId"), seat = CaptureProtocol.Text(result, "seatId");
            var state = Map(result, "deviceState");
            var enrollment = Map(result, "enrollment");
            var publicKey = Map(enrollment, "publicKey");
            if (CaptureProtocol.Text(result, "pollRequestId") != pollRequestId || !key.ValidApprovedState(state, tenant, seat) ||
                CaptureProtocol.Text(enrollment, "tenantId") != tenant || CaptureProtocol.Text(enrollment, "seatId") != seat ||
                CaptureProtocol.Text(enrollment, "deviceInstallId") != key.DeviceInstallId ||
                CaptureProtocol.Text(enrollment, "requestId") != CaptureProtocol.Text(start, "requestId") ||
                CaptureDeviceIdentity.KeyFingerprint(publicKey) != key.Fingerprint)
                throw new InvalidDataException("The approved connection does not match this computer's request.");
            credential = key.DecryptLinkCredential(CaptureProtocol.Text(result, "credential"));
            if (string.IsNullOrWhiteSpace(credential)) throw new InvalidDataException("The approved connection carried no credential.");
            return new Dictionary<string, object>
            {
                ["tenantId"] = tenant, ["seatId"] = seat, ["deviceId"] = CaptureProtocol.Text(state, "deviceId"), ["memberUid"] = CaptureProtocol.Text(state, "memberUid"),
                ["fingerprint"] = key.Fingerprint, ["linkId"] = CaptureProtocol.Text(result, "linkId"), ["enrollment"] = enrollment, ["deviceState"] = state
            };
        }

        internal static DateTime Time(string value)
        {
            DateTime parsed;
            if (!CaptureProtocol.ValidUtc(value) || !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                throw new InvalidDataException("Invalid connection time.");
            return parsed;
        }

        private static string Clean(string value, int maximum)
        {
            value = (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return value.Length <= maximum ? value : value.Substring(0, maximum);
        }
    }
}
