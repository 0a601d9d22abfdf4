using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Momentum.Core
{
    /// <summary>
    /// One connection to Momentum Workspace: a tenant key (legacy tenant-api-key.txt) or a managed
    /// browser-linked credential, exchanged at the backend for an id token (a JWT whose tenantId claim
    /// must name the tenant the exchange reports). The exchange also reports the seat, access state,
    /// capture requirement, monitoring-tier floor and the company tracking policy, which is kept in an
    /// encrypted cache so the next Revit start applies it offline.
    /// </summary>
    public sealed class TenantTokenBroker
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private readonly string _key;
        private readonly SemaphoreSlim _exchange = new SemaphoreSlim(1, 1);
        private readonly TrackingPolicyCache _policy;
        private string _idToken;
        private DateTime _idTokenExpiresUtc;
        private string _modelerHint;

        internal string BaseAddress { get; }
        /// <summary>The connection's local queue scope (64 hex): session-outbox-v1 and capture-v1 folders.</summary>
        public string QueueScope { get; }
        public string TenantId { get; private set; }
        public string SeatId { get; private set; }
        /// <summary>Empty while access is active; otherwise the server's access state.</summary>
        public string Access { get; private set; } = "";
        public string AccessTitle { get; private set; } = "";
        public string AccessMessage { get; private set; } = "";
        public bool CaptureRequired { get; private set; }
        internal int RequiredMinTier { get; private set; } = 2;
        public CompanyTrackingPolicy TrackingPolicy => _policy.Latest;

        private TenantTokenBroker(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("A tenant key or credential is required.", nameof(key));
            _key = key.Trim();
            string address = TrackerSettings.Load().BackendAddress ?? "";
            BaseAddress = address.EndsWith("/", StringComparison.Ordinal) ? address : address + "/";
            QueueScope = CaptureProtocol.Hash("momentum-connection-scope-v1\n" + _key);
            byte[] entropy = Encoding.UTF8.GetBytes("Momentum tracking policy v1:" + QueueScope);
            _policy = new TrackingPolicyCache(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Momentum", "tracking-policy-v1", QueueScope + ".dat"), QueueScope,
                plain => "DPAPI1:" + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), entropy, DataProtectionScope.CurrentUser)),
                encrypted => encrypted.StartsWith("DPAPI1:", StringComparison.Ordinal)
                    ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted.Substring(7)), entropy, DataProtectionScope.CurrentUser))
                    : throw new InvalidDataException("Unprotected tracking policy refused."));
        }

        /// <summary>The legacy tenant key file: its first line that is not blank or a # comment. Null when unreadable.</summary>
        public static TenantTokenBroker TryLoadFromFile(string path)
        {
            try
            {
                string key = File.ReadAllLines(path).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.StartsWith("#", StringComparison.Ordinal));
                return key == null ? null : new TenantTokenBroker(key);
            }
            catch (Exception ex) { Logger.Warn("Tenant key could not be loaded from " + path, ex); return null; }
        }

        public static TenantTokenBroker FromManagedCredential(string credential)
        {
            return new TenantTokenBroker(credential);
        }

        /// <summary>The current id token, exchanged again when it is near expiry; null when the exchange fails.</summary>
        public async Task<string> GetIdTokenAsync()
        {
            await _exchange.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_idToken != null && DateTime.UtcNow < _idTokenExpiresUtc) return _idToken;
                string hint = _modelerHint;
                var body = new Dictionary<string, object> { ["key"] = _key, ["modelerHint"] = hint };
                using (var response = await Http.PostAsync(BaseAddress + "auth/token",
                    new StringContent(JsonMini.Serialize(body), Encoding.UTF8, "application/json")).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Warn("Momentum Workspace refused the token exchange (HTTP " + (int)response.StatusCode + ").");
                        _policy.RefreshFailed();
                        return null;
                    }
                    var answer = JsonMini.Parse(text) as Dictionary<string, object>;
                    string token = CaptureProtocol.Text(answer, "idToken"), tenant = CaptureProtocol.Text(answer, "tenantId");
                    if (!CompanyTrackingPolicy.MatchesExchangedTenant(token, tenant))
                    {
                        Logger.Warn("The exchanged id token does not name the reported tenant; it was not used.");
                        return null;
                    }
                    TenantId = tenant;
                    SeatId = CaptureProtocol.Text(answer, "seatId") ?? "";
                    Access = CaptureProtocol.Text(answer, "access") ?? "";
                    AccessTitle = CaptureProtocol.Text(answer, "accessTitle") ?? "";
                    AccessMessage = CaptureProtocol.Text(answer, "accessMessage") ?? "";
                    CaptureRequired = answer.TryGetValue("captureRequired", out object required) && required is bool yes && yes;
                    RequiredMinTier = (int)CaptureProtocol.Number(answer, "requiredMinTier", 2);
                    answer.TryGetValue("trackingPolicy", out object policy);
                    _policy.Accept(policy, tenant, DateTime.UtcNow);
                    _idToken = hint == _modelerHint ? token : null;   // a hint set meanwhile goes with the next exchange
                    _idTokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, CaptureProtocol.Number(answer, "expiresIn", 3600)) - 30);
                    return token;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Token exchange failed", ex);
                _policy.RefreshFailed();
                return null;
            }
            finally { _exchange.Release(); }
        }

        public string DescribeTrackingPolicy(CapturedTrackingPolicy active) { return _policy.Describe(active); }

        /// <summary>Names the modeler (Autodesk login or Windows user) to the server with the next exchange.</summary>
        public void SetModelerHint(string who)
        {
            if (string.IsNullOrWhiteSpace(who) || who == _modelerHint) return;
            _modelerHint = who;
            _idToken = null;
        }
    }
}
