/*
 * Runs a browser-based link that moves this computer onto a newly approved credential. Begin
 * creates or resumes one persisted request under an exclusive file lease. PollAsync then sends
 * poll or cancel messages, checks each reply against the locally derived link id and pair code,
 * and on approval verifies the credential before handing it to the store as staged.
 * PrepareSyncAsync later returns that staged broker when the user syncs. All mutable fields and
 * status properties are shared under _gate, and PollAsync does nothing until Begin has loaded a
 * flow.
 */
using Momentum.Auth;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Momentum.Core
{
    // Application-level coordinator for the installed computer's browser handoff. It owns requests, local
    // provenance, an encrypted portable credential, and the explicit switch to that credential. A denial,
    // exception, crash, or retirement code keeps the running connection untouched; a newly approved
    // credential remains staged until the user presses Sync Now.
    internal sealed class BrowserConnectionService
    {
        /// <summary>
        /// Read from settings on every access; SendAsync appends the action name directly, e.g.
        /// address + "poll".
        /// </summary>
        private static string Endpoint => TrackerSettings.Load().DeviceLinkAddress;
        /// <summary>
        /// One shared client: each call times out after 20 seconds, and response bodies are capped
        /// at 64 KiB (65536 bytes).
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 64L * 1024 };
        private readonly ManagedConnectionStore _store;
        /// <summary>
        /// Takes an action name, a request body and a token, and returns the parsed JSON reply;
        /// SendAsync is the default.
        /// </summary>
        private readonly Func<string, Dictionary<string, object>, CancellationToken, Task<Dictionary<string, object>>> _send;
        // A test host can replace this verification path so unit tests never call the production auth endpoint.
        private readonly Func<string, string, string, Task<bool>> _verifyCredential;
        /// <summary>
        /// Guards every field below and the public status properties, because PollAsync finishes on
        /// a different thread than Begin.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// In-memory copy of flow.dat: schemaVersion, flowId, previousScope, start, pollRequestId,
        /// state, and approvedGrant once a grant arrives.
        /// </summary>
        private Dictionary<string, object> _flow;
        private CaptureDeviceIdentity _key;
        private string _flowPath;
        /// <summary>
        /// QueueScope of the running broker; it is stored as previousScope in new flows and lets
        /// RefreshStatus tell whether the approved link is already running.
        /// </summary>
        private string _currentScope;
        /// <summary>
        /// True while a poll is in flight; Begin throws and a second PollAsync returns at once
        /// while it is set.
        /// </summary>
        private bool _busy;

        internal bool Ready { get; private set; }
        internal bool AutomaticChecksFinished { get; private set; }
        internal ManagedConnectionStore Store { get { return _store; } }
        internal string Status { get; private set; } = "Choose Connect in browser to sign in and confirm this computer. Your current session remains unchanged.";
        internal string PairCode { get; private set; } = "";
        internal string BrowserUrl { get; private set; } = "";

        internal BrowserConnectionService(ManagedConnectionStore store = null,
            Func<string, Dictionary<string, object>, CancellationToken, Task<Dictionary<string, object>>> send = null,
            Func<string, string, string, Task<bool>> verifyCredential = null)
        {
            _store = store ?? new ManagedConnectionStore();
            _send = send ?? SendAsync;
            _verifyCredential = verifyCredential ?? VerifyCredentialAsync;
        }

        /// <summary>
        /// A null broker clears the scope; status is refreshed only when a flow is loaded, since
        /// RefreshStatus reads _flow and _key.
        /// </summary>
        internal void SetCurrentConnection(TenantTokenBroker broker)
        { lock (_gate) { _currentScope = broker == null ? null : broker.QueueScope; if (_flow != null) { RefreshStatus(); } } }

        /// <summary>
        /// Returns null when nothing is staged for this connection; otherwise the broker needs an
        /// id token, CaptureRequired, no Access and a matching stored identity, or the call throws.
        /// </summary>
        internal async Task<TenantTokenBroker> PrepareSyncAsync(TenantTokenBroker current)
        {
            TenantTokenBroker pending = _store.PendingFor(current);
            if (pending == null) { return null; }
            string idToken = await pending.GetIdTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(idToken) || !pending.CaptureRequired || !string.IsNullOrEmpty(pending.Access) || !_store.MatchesPendingIdentity(pending))
            { throw new InvalidOperationException("Momentum could not confirm the approved connection. Check your internet connection and try Sync again."); }
            return pending;
        }

        /// <summary>
        /// FileShare.None makes a second open of link-flow.lock fail while this handle exists,
        /// which serializes Begin across processes; _gate only covers this instance.
        /// </summary>
        private System.IO.FileStream FlowLease()
        {
            Directory.CreateDirectory(_store.RootPath);
            return new System.IO.FileStream(Path.Combine(_store.RootPath, "link-flow.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        // Only one request exists at a time. Begin resumes an unexpired request from the saved request id.
        internal void Begin(string label, string version)
        {
            lock (_gate)
            {
                if (_busy) { throw new InvalidOperationException("The connection check is already running."); }
                // The lease is held until Begin returns, covering both resume and creation.
                using (FlowLease())
                {
                    string currentPath = Path.Combine(_store.RootPath, "current-link.dat");
                    if (File.Exists(currentPath))
                    {
                        // current-link.dat names the active flow; its id must be a 32-hex-digit
                        // "N" GUID before it is combined into the links path.
                        string existing = CaptureProtocol.Text(ManagedConnectionStore.ReadProtected(currentPath), "flowId");
                        Guid unused;
                        if (!Guid.TryParseExact(existing, "N", out unused)) { throw new InvalidDataException("The saved browser link identity is invalid."); }
                        LoadFlow(existing);
                        string flowState = CaptureProtocol.Text(_flow, "state");
                        // Any state outside these five stops Begin instead of overwriting the
                        // saved request.
                        if (flowState != "waiting" && flowState != "ready" && flowState != "expired" && flowState != "cancelled" && flowState != "revoked")
                        { throw new InvalidDataException("The saved connection state needs recovery."); }
                        // A waiting or ready flow is resumed without creating a new identity or
                        // request.
                        if (flowState == "waiting" || flowState == "ready") { RefreshStatus(); return; }
                        // Terminal identities are retained. A fresh Connect creates a new identity.
                    }
                    // Earlier terminal flow folders stay on disk; only current-link.dat is
                    // repointed to the new id.
                    string flowId = Guid.NewGuid().ToString("N");
                    string flowRoot = Path.Combine(_store.RootPath, "links", flowId);
                    _key = new CaptureDeviceIdentity(flowRoot, "browser-link:" + flowId);
                    // Throws before anything is written, so an unusable key leaves the previous
                    // pointer in place.
                    if (!_key.Available) { throw new InvalidOperationException(_key.Problem); }
                    _flowPath = Path.Combine(flowRoot, "flow.dat");
                    _flow = new Dictionary<string, object> { ["schemaVersion"] = 1, ["flowId"] = flowId,
                        ["previousScope"] = _currentScope, ["start"] = DeviceLinkProtocol.Start(_key, label, version, DateTime.UtcNow),
                        ["pollRequestId"] = Guid.NewGuid().ToString(), ["state"] = "waiting" };
                    // flow.dat is written before current-link.dat, so the pointer is never moved
                    // to a flow whose record was not yet saved.
                    SaveFlow();
                    ManagedConnectionStore.WriteProtected(currentPath, new Dictionary<string, object> { ["schemaVersion"] = 1, ["flowId"] = flowId });
                    RefreshStatus();
                }
            }
        }

        /// <summary>
        /// Throws InvalidDataException unless device.dat exists, the key is available, the stored
        /// flowId equals id, pollRequestId is a hyphenated "D" GUID and the start record validates
        /// against the key.
        /// </summary>
        private void LoadFlow(string id)
        {
            string root = Path.Combine(_store.RootPath, "links", id);
            _flowPath = Path.Combine(root, "flow.dat");
            if (!File.Exists(Path.Combine(root, "device.dat"))) { throw new InvalidDataException("The saved browser signing identity is missing."); }
            _key = new CaptureDeviceIdentity(root, "browser-link:" + id);
            if (!_key.Available) { throw new InvalidDataException(_key.Problem); }
            _flow = ManagedConnectionStore.ReadProtected(_flowPath);
            Guid unusedPoll;
            if (CaptureProtocol.Text(_flow, "flowId") != id || !Guid.TryParseExact(CaptureProtocol.Text(_flow, "pollRequestId"), "D", out unusedPoll))
            { throw new InvalidDataException("The saved browser poll identity is invalid."); }
            DeviceLinkProtocol.ValidateStart(DeviceLinkProtocol.Map(_flow, "start"), _key);
        }

        /// <summary>
        /// Derived from the start record and key, so a resumed flow yields the same link id and
        /// therefore the same pair code.
        /// </summary>
        private string LinkId() { return DeviceLinkProtocol.LinkId(DeviceLinkProtocol.Map(_flow, "start"), _key); }
        private void SaveFlow() { ManagedConnectionStore.WriteProtected(_flowPath, _flow); }

        /// <summary>
        /// Must run under _gate with _flow and _key loaded.
        /// </summary>
        private void RefreshStatus()
        {
            PairCode = DeviceLinkProtocol.PairCode(LinkId());
            BrowserUrl = DeviceLinkProtocol.BrowserUrl(DeviceLinkProtocol.Map(_flow, "start"));
            Ready = CaptureProtocol.Text(_flow, "state") == "ready";
            // Here it simply mirrors Ready; PollAsync also sets it for terminal states.
            AutomaticChecksFinished = Ready;
            Status = Ready ? "Connection approved. Select Sync now to start using it in this Revit session. Earlier work keeps its original company and employee. " + _store.Problem :
                "Sign in through your browser and compare code " + PairCode + ". Confirm this company and computer; administrator approval may be required. Existing work continues on its current connection.";
            // When the approved link is already the one running in the current scope and the store
            // reports no problem, the ready text gives way to the connected text.
            if (Ready && _store.IsRunning(LinkId(), _currentScope) && string.IsNullOrEmpty(_store.Problem))
            { Status = "Connected in this Revit session. Sync sends the latest saved activity. Check My Tasks for delivery status; Live now appears after Momentum receives activity from an open model."; }
        }

        /// <summary>
        /// With cancel set it sends "cancel" and runs even after approval; otherwise a ready flow
        /// is not polled again.
        /// </summary>
        internal async Task PollAsync(CancellationToken cancellation, bool cancel = false)
        {
            Dictionary<string, object> flow; CaptureDeviceIdentity key;
            lock (_gate)
            {
                if (_busy || _flow == null || (Ready && !cancel)) { return; }
                // The flow is cloned so the network work below reads a stable copy while _flow
                // stays editable under the lock.
                _busy = true; flow = CaptureProtocol.Clone(_flow); key = _key;
            }
            try
            {
                Dictionary<string, object> start = DeviceLinkProtocol.Map(flow, "start");
                string linkId = DeviceLinkProtocol.LinkId(start, key);
                Dictionary<string, object> body = DeviceLinkProtocol.Request(key, linkId, CaptureProtocol.Text(flow, "pollRequestId"), cancel);
                Dictionary<string, object> result = await _send(cancel ? "cancel" : "poll", body, cancellation).ConfigureAwait(false);
                // A reply that arrives after cancellation is discarded rather than applied.
                cancellation.ThrowIfCancellationRequested();
                // The reply must carry schemaVersion 1 and echo this request's link id.
                if (CaptureProtocol.Number(result, "schemaVersion", -1) != 1 || CaptureProtocol.Text(result, "linkId") != linkId)
                { throw new InvalidDataException("The connection response did not match this computer's request."); }
                string state = CaptureProtocol.Text(result, "status");
                // An "approved" reply to a cancel does not enter this branch; it reaches the state
                // check below and ends as an error status.
                if (state == "approved" && !cancel)
                {
                    string credential;
                    Dictionary<string, object> binding = DeviceLinkProtocol.ReadGrant(result, start, key, CaptureProtocol.Text(flow, "pollRequestId"), out credential);
                    // The approved grant is kept with the request so a later check can verify it again
                    // without asking the user to approve again; it is not published as active here.
                    lock (_gate) { _flow["approvedGrant"] = CaptureProtocol.Clone(result); SaveFlow(); }
                    if (!await _verifyCredential(credential, CaptureProtocol.Text(binding, "tenantId"), CaptureProtocol.Text(binding, "seatId")).ConfigureAwait(false))
                    { throw new InvalidOperationException("The approved company connection could not be confirmed. Keep this window available and check again when connected."); }
                    // Cancellation after verification stops before anything is staged.
                    cancellation.ThrowIfCancellationRequested();
                    _store.Stage(key, binding, credential, CaptureProtocol.Text(result, "credentialReceiptId"),
                        CaptureProtocol.Text(flow, "previousScope"));
                    // The flow becomes "ready" only after Stage returns without throwing.
                    lock (_gate) { _flow["state"] = "ready"; SaveFlow(); RefreshStatus(); }
                    return;
                }
                if (state != "awaiting-browser" && state != "awaiting-admin" && state != "expired" &&
                    state != "cancelled" && state != "revoked" && state != "already-redeemed")
                { throw new InvalidDataException("Unknown connection state."); }
                // The server's pair code must equal the one derived locally from the link id.
                if (CaptureProtocol.Text(result, "pairCode") != DeviceLinkProtocol.PairCode(linkId))
                { throw new InvalidDataException("The connection pairing code did not match."); }
                string expires = CaptureProtocol.Text(result, "expiresUtc");
                // expiresUtc is optional; it is checked only when present.
                if (expires != null && !CaptureProtocol.ValidUtc(expires))
                { throw new InvalidDataException("Invalid connection expiration."); }
                // The locally signed start expiry overrides "awaiting-browser" once it has passed,
                // even if the server still waits.
                if (state == "awaiting-browser" && DateTime.UtcNow > DeviceLinkProtocol.Time(CaptureProtocol.Text(DeviceLinkProtocol.ValidateStart(start, key), "expiresUtc"))) { state = "expired"; }
                lock (_gate)
                {
                    // A cancel sent while awaiting the browser is recorded as cancelled;
                    // "awaiting-admin" keeps its state.
                    if (cancel && state == "awaiting-browser") { state = "cancelled"; }
                    AutomaticChecksFinished = state == "expired" || state == "cancelled" || state == "revoked" || state == "already-redeemed";
                    // "already-redeemed" is not persisted, so the flow stays "waiting" and Begin
                    // resumes it instead of creating a new one.
                    if (state == "expired" || state == "cancelled" || state == "revoked") { _flow["state"] = state; SaveFlow(); }
                    Status = state == "awaiting-browser" ? "Waiting for browser sign-in and confirmation. Compare code " + PairCode + "." :
                        state == "awaiting-admin" ? "Your company received this computer's request. Waiting for administrator approval; your current connection continues." :
                        state == "expired" ? "This browser request expired. Choose Connect in browser to start a new request; saved work remains unchanged." :
                        state == "cancelled" ? "This link is cancelled locally. Close its browser tab. Your current connection and saved work remain unchanged." :
                        state == "revoked" ? "This connection request was revoked. Ask your company administrator to review access." :
                        "This connection was already redeemed. Its saved credential needs local recovery; do not create a duplicate connection to bypass it.";
                }
            }
            catch (OperationCanceledException)
            { lock (_gate) { Status = "Connection check stopped. The saved request and current connection are retained."; } }
            catch (Exception ex) { lock (_gate) { Status = ex.Message + " No running session was switched. Saved requests and queues are retained."; } Logger.Warn("Browser connection check deferred; saved state retained."); }
            finally { lock (_gate) { _busy = false; } }
        }

        /// <summary>
        /// The body is read before the status check; any non-2xx status throws with its numeric
        /// code, e.g. "HTTP 403".
        /// </summary>
        private static async Task<Dictionary<string, object>> SendAsync(string action, Dictionary<string, object> body, CancellationToken cancellation)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Endpoint + action))
            {
                request.Content = new StringContent(JsonMini.Serialize(body), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await Http.SendAsync(request, cancellation).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    { throw new InvalidOperationException("Momentum could not confirm this connection (HTTP " + ((int)response.StatusCode) + "). Sign in again or ask your administrator to review it."); }
                    return JsonMini.Parse(text) as Dictionary<string, object>;
                }
            }
        }

        /// <summary>
        /// Applies the same token, CaptureRequired and empty-Access checks as PrepareSyncAsync, and
        /// also requires the tenant and seat to match the grant's binding.
        /// </summary>
        private static async Task<bool> VerifyCredentialAsync(string credential, string tenant, string seat)
        {
            TenantTokenBroker broker = TenantTokenBroker.FromManagedCredential(credential);
            string idToken = await broker.GetIdTokenAsync().ConfigureAwait(false);
            return !string.IsNullOrEmpty(idToken) && broker.TenantId == tenant && broker.SeatId == seat && broker.CaptureRequired && string.IsNullOrEmpty(broker.Access);
        }
    }
}
