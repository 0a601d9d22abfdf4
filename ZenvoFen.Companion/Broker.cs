using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion
{
    // Everything the window and the add-ins ask of the Companion comes through
    // Handle: the store behind one lock, the connected host windows, and the
    // work queued for each of them until it asks with "poll".
    public sealed class Broker
    {
        public const string Idle = "Open the coordinator's NWD in Navisworks. Momentum reads its clashes by itself.";

        // A host window that has not sent a heartbeat for this long is gone.
        private static readonly TimeSpan HostLifetime = TimeSpan.FromSeconds(15);

        private sealed class HostEntry
        {
            public HostContext Context;
            public DateTime SeenUtc;
        }

        private readonly object hostGate = new object();
        private readonly Dictionary<string, HostEntry> hosts = new Dictionary<string, HostEntry>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> modelNames = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, FocusRequest> focusQueue = new Dictionary<string, FocusRequest>(StringComparer.Ordinal);
        private readonly Dictionary<string, HostActionRequest> actionQueue = new Dictionary<string, HostActionRequest>(StringComparer.Ordinal);
        private readonly Dictionary<string, FocusRequest> handedOut = new Dictionary<string, FocusRequest>(StringComparer.Ordinal);

        public readonly object Gate = new object();
        public LocalStore Store { get; }
        public readonly WorkGate UpdateWork = new WorkGate();

        public event Action Changed;
        public event Action HostsChanged;
        // "show" from an add-in: bring the window forward at this clash (null: just the window).
        public event Action<string> ShowRequested;

        public string LastMessage { get; private set; } = Idle;
        public bool LastMessageIsProblem { get; private set; }
        public int MessageSerial { get; private set; }
        public DateTime LastMessageUtc { get; private set; } = DateTime.UtcNow;

        // The foreground work evidence the Revit add-in asks for ("work-evidence"); set by Program.
        internal Func<ForegroundWorkEvidence> WorkEvidence;

        public Broker(LocalStore store)
        {
            Store = store;
        }

        // One piece of work at a time; Enter returns null while another is running.
        public sealed class WorkGate
        {
            private int busy;

            public IDisposable Enter() => Interlocked.CompareExchange(ref busy, 1, 0) == 0 ? new Leave(this) : null;

            private sealed class Leave : IDisposable
            {
                private WorkGate owner;
                public Leave(WorkGate owner) { this.owner = owner; }
                public void Dispose() { if (owner != null) Interlocked.Exchange(ref owner.busy, 0); owner = null; }
            }
        }

        public void Say(string text, bool problem)
        {
            lock (Gate)
            {
                LastMessage = text;
                LastMessageIsProblem = problem;
                LastMessageUtc = DateTime.UtcNow;
                MessageSerial++;
            }
        }

        // The host windows heard from recently.
        public List<HostContext> Hosts()
        {
            lock (hostGate)
            {
                foreach (var gone in hosts.Where(h => DateTime.UtcNow - h.Value.SeenUtc > HostLifetime).Select(h => h.Key).ToList())
                    hosts.Remove(gone);
                return hosts.Values.Select(h => h.Context).ToList();
            }
        }

        // The name a Revit window gave this model, once seen; null if never seen.
        public string ModelName(string modelKey)
        {
            lock (hostGate) return modelNames.TryGetValue(modelKey ?? "", out var name) ? name : null;
        }

        // ForgeFab's Revit connection names its windows "forgefab-...".
        public static bool IsForgeFabClient(string clientId)
            => clientId != null && clientId.StartsWith("forgefab-", StringComparison.OrdinalIgnoreCase);

        public static bool IsForgeFab(HostContext host) => host != null && IsForgeFabClient(host.ClientId);

        // processId: the process at the other end of the pipe, 0 when unknown or for the window itself.
        public WireResponse Handle(WireRequest request, int processId)
        {
            bool changed = false, hostsChanged = false;
            string show = null;
            WireResponse response;
            try
            {
                if (request == null) throw new InvalidDataException("Momentum Companion could not read this request.");
                lock (Gate) response = Dispatch(request, processId, ref changed, ref hostsChanged, ref show);
            }
            catch (Exception ex)
            {
                response = new WireResponse { Success = false, Error = ex.Message };
            }
            if (changed) Changed?.Invoke();
            if (hostsChanged) HostsChanged?.Invoke();
            if (show != null) ShowRequested?.Invoke(show.Length == 0 ? null : show);
            return response;
        }

        private WireResponse Dispatch(WireRequest request, int processId, ref bool changed, ref bool hostsChanged, ref string show)
        {
            var ok = new WireResponse { Success = true };
            switch (request.Operation)
            {
                case "heartbeat":
                    Heartbeat(request, processId);
                    hostsChanged = true;
                    return ok;
                case "poll":
                    lock (hostGate)
                    {
                        var client = request.ClientId ?? "";
                        if (focusQueue.TryGetValue(client, out var focus))
                        {
                            focusQueue.Remove(client);
                            handedOut[focus.Id] = focus;
                            ok.Focus = focus;
                        }
                        else if (actionQueue.TryGetValue(client, out var action))
                        {
                            actionQueue.Remove(client);
                            ok.HostAction = action;
                        }
                    }
                    return ok;
                case "focus":
                    var queued = Focus(request);
                    lock (hostGate) focusQueue[queued.TargetClientId] = queued;
                    return ok;
                case "complete":
                    FocusRequest done = null;
                    lock (hostGate)
                        if (request.Focus?.Id != null && handedOut.TryGetValue(request.Focus.Id, out done)) handedOut.Remove(done.Id);
                    if (done == null) throw new InvalidOperationException("This result is no longer expected.");
                    var succeeded = request.Status == "Succeeded";
                    Say(string.IsNullOrWhiteSpace(request.ResultMessage)
                        ? (succeeded ? "Shown in " : "Not shown in ") + done.TargetHost + "." : request.ResultMessage.Trim(), !succeeded);
                    changed = true;
                    return ok;
                case "update":
                    ok.Issue = Store.Update(request);
                    changed = true;
                    return ok;
                case "get":
                    ok.Issue = Store.Get(request.IssueId) ?? throw new InvalidOperationException("That clash is no longer available.");
                    return ok;
                case "package":
                    ok.Package = Store.Package(request.PackageId) ?? throw new InvalidOperationException("That reading is no longer available.");
                    return ok;
                case "package-page":
                    return Store.ReadPage(request);
                case "list":
                    ok.Hosts = Hosts();
                    ok.Bindings = Store.Bindings();
                    return ok;
                case "import":
                    ok.Message = Store.Import(request.Package);
                    Say(ok.Message, false);
                    changed = true;
                    return ok;
                case "reading-begin":
                    ok.TransferId = Store.BeginReading(request.Package);
                    return ok;
                case "reading-append":
                    return Store.AppendReading(request.TransferId, request.BatchIndex, request.Package);
                case "reading-commit":
                    // The identity of a large reading takes a while: the window and the
                    // other hosts go on while it is worked out.
                    var header = Store.CommitReading(request.TransferId, request.BatchIndex, request.TotalIssues,
                        hash => { Monitor.Exit(Gate); try { hash(); } finally { Monitor.Enter(Gate); } });
                    ok.Package = header;
                    ok.Total = header.IssueCount;
                    Say(HomeState.ReadNotice(LocalStore.DisplayName(header.FileName), header.IssueCount), false);
                    changed = true;
                    return ok;
                case "reading-abort":
                    Store.AbortReading(request.TransferId);
                    return ok;
                case "request-import":
                    Ask(request.TargetClientId, "AutoImport");
                    return ok;
                case "open-import":
                    Ask(request.ClientId, "Choose");
                    return ok;
                case "bind":
                    ok.Message = Bind(request.Binding);
                    changed = true;
                    return ok;
                case "unbind":
                    ok.Message = Unbind(request.Binding);
                    changed = true;
                    return ok;
                case "show":
                    show = request.IssueId ?? "";
                    return ok;
                case "selection-result":
                    return ok;
                case "work-evidence":
                    var evidence = WorkEvidence?.Invoke() ?? throw new InvalidOperationException("Momentum Companion is not observing the foreground work application.");
                    ok.Message = JsonCodec.Write(new Dictionary<string, string> {
                        ["isEligible"] = evidence.Eligible ? "true" : "false",
                        ["observedUtc"] = evidence.ObservedUtc.ToString("o", CultureInfo.InvariantCulture),
                        ["eligibleFromUtc"] = evidence.EligibleFromUtc.ToString("o", CultureInfo.InvariantCulture),
                        ["expiresUtc"] = evidence.ExpiresUtc.ToString("o", CultureInfo.InvariantCulture),
                        ["continuityKey"] = evidence.ContinuityKey,
                        ["reason"] = evidence.Reason });
                    return ok;
                default:
                    throw new InvalidOperationException("Momentum Companion does not know the request \"" + request.Operation + "\".");
            }
        }

        private void Heartbeat(WireRequest request, int processId)
        {
            var context = request.Context;
            var client = request.ClientId ?? context?.ClientId;
            if (context == null || string.IsNullOrWhiteSpace(client) || client.Length > 100
                || (context.Host != "Navisworks" && context.Host != "Revit")
                || (processId != 0 && context.ProcessId != processId))
                throw new InvalidOperationException("Momentum Companion did not accept this " + (context?.Host == "Revit" ? "Revit" : "Navisworks") + " window.");
            context.ClientId = client;
            lock (hostGate)
            {
                hosts[client] = new HostEntry { Context = context, SeenUtc = DateTime.UtcNow };
                foreach (var model in context.Models ?? new List<ModelReference>())
                    if (!string.IsNullOrEmpty(model?.Key) && !string.IsNullOrWhiteSpace(model.Name)) modelNames[model.Key] = model.Name;
            }
        }

        // "Show in Revit/Navisworks": the clash, for the host window that has its model open.
        private FocusRequest Focus(WireRequest request)
        {
            var issue = string.IsNullOrEmpty(request.IssueId) ? null : Store.Get(request.IssueId);
            if (issue == null) throw new InvalidOperationException("Select a clash first.");
            var focus = new FocusRequest
            {
                Id = Guid.NewGuid().ToString("N"), IssueId = issue.Id, PackageId = issue.PackageId,
                TargetHost = request.TargetHost, NativeKey = issue.NativeKey
            };
            if (request.TargetHost == "Navisworks")
            {
                var navis = Hosts().Where(h => h.Host == "Navisworks").ToList();
                if (navis.Count == 0) throw new InvalidOperationException("Navisworks is busy or not connected. Open the coordinator's NWD in Navisworks.");
                var host = navis.FirstOrDefault(h => h.DocumentKey == issue.PackageId)
                    ?? throw new InvalidOperationException("The NWD with this clash is not open in Navisworks. Open it there to see the clash.");
                focus.TargetClientId = host.ClientId;
                focus.TargetModelKey = issue.PackageId;
                focus.TargetRevision = host.Revision;
                focus.Elements = issue.Participants ?? new List<ElementReference>();
                return focus;
            }
            if (request.TargetHost != "Revit") throw new InvalidOperationException("Choose Revit or Navisworks.");
            var sources = new HashSet<string>((issue.Participants ?? new List<ElementReference>()).Select(p => p.SourceModelId), StringComparer.Ordinal);
            var matched = Store.Bindings().Where(b => b.PackageId == issue.PackageId && sources.Contains(b.SourceModelId)).ToList();
            if (matched.Count == 0)
                throw new InvalidOperationException("The model of this clash is not matched to a Revit model yet. Choose Revit model in Momentum Companion.");
            var revits = Hosts().Where(h => h.Host == "Revit").ToList();
            foreach (var binding in matched)
            {
                var host = revits.FirstOrDefault(h => (h.Models ?? new List<ModelReference>()).Any(m => m.Key == binding.TargetModelKey));
                if (host == null) continue;
                focus.TargetClientId = host.ClientId;
                focus.TargetModelKey = binding.TargetModelKey;
                focus.TargetRevision = binding.TargetRevision;
                focus.AllowNumericIds = binding.AllowNumericIds;
                focus.Elements = issue.Participants.Where(p => p.SourceModelId == binding.SourceModelId).ToList();
                return focus;
            }
            throw new InvalidOperationException("Revit is busy or not connected. Open the matched Revit model in Revit.");
        }

        // Queues work for one connected Navisworks window until it polls.
        private void Ask(string clientId, string action)
        {
            if (!Hosts().Any(h => h.Host == "Navisworks" && h.ClientId == clientId))
                throw new InvalidOperationException("Navisworks is not connected. Open the coordinator's NWD in Navisworks.");
            lock (hostGate)
                actionQueue[clientId] = new HostActionRequest
                {
                    Id = Guid.NewGuid().ToString("N"), Action = action, TargetClientId = clientId,
                    CreatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                };
        }

        private string SourceName(ModelBinding binding)
        {
            var model = Store.PackageHeader(binding.PackageId)?.Models.FirstOrDefault(m => m.Id == binding.SourceModelId);
            return string.IsNullOrWhiteSpace(model?.DisplayName) ? "that model" : model.DisplayName.Trim();
        }

        private string Bind(ModelBinding binding)
        {
            if (binding == null) throw new InvalidDataException("Choose a model from the file and a Revit model that is open.");
            var host = Hosts().FirstOrDefault(h => h.Host == "Revit" && h.ClientId == binding.TargetClientId);
            if (host == null || !(host.Models ?? new List<ModelReference>()).Any(m => m.Key == binding.TargetModelKey))
                throw new InvalidOperationException("That Revit model is not open now. Open it in Revit, then choose Refresh.");
            var prior = Store.Bindings().FirstOrDefault(b => b.PackageId == binding.PackageId && b.SourceModelId == binding.SourceModelId);
            if (prior != null && !binding.Replace && prior.TargetClientId != binding.TargetClientId
                && Hosts().Any(h => h.ClientId == prior.TargetClientId))
                throw new InvalidOperationException("Another Revit window that is still connected uses this match. Choose Move it here to confirm.");
            Store.Bind(binding);
            return SourceName(binding) + " is matched to " + (ModelName(binding.TargetModelKey) ?? "the Revit model")
                + ". Select a clash, then choose Show in Revit.";
        }

        private string Unbind(ModelBinding binding)
        {
            if (binding == null) throw new InvalidDataException("Choose the file and the model inside it whose match you want to remove.");
            var prior = Store.Bindings().FirstOrDefault(b => b.PackageId == binding.PackageId && b.SourceModelId == binding.SourceModelId)
                ?? throw new InvalidOperationException("Nothing is matched for this model.");
            if (prior.TargetClientId != binding.TargetClientId && Hosts().Any(h => h.ClientId == prior.TargetClientId))
                throw new InvalidOperationException("Another Revit window receives these clashes. Remove the match there.");
            Store.Unbind(binding.PackageId, binding.SourceModelId);
            return "The match of " + SourceName(binding) + " was removed.";
        }
    }
}
