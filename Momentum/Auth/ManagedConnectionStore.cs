using Momentum.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Momentum.Auth
{
    // The managed (browser-linked) connections of this Windows user: the staged credential an approved
    // link produced and the active one, both DPAPI-protected. A staged connection becomes active only
    // after the running session closed and the previous connection's queues are empty.
    internal sealed class ManagedConnectionStore
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Momentum managed connection v1");
        private readonly string _localRoot;

        internal string RootPath { get; }
        internal string Problem { get; private set; } = "";
        private string StagedPath => Path.Combine(RootPath, "staged.dat");
        private string ActivePath => Path.Combine(RootPath, "active.dat");

        internal ManagedConnectionStore(string localRoot = null)
        {
            _localRoot = localRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Momentum");
            RootPath = Path.Combine(_localRoot, "connections-v1");
        }

        internal static Dictionary<string, object> ReadProtected(string path)
        {
            if (new FileInfo(path).Length > 64L * 1024) throw new InvalidDataException("Saved connection file exceeds its size limit.");
            string text = File.ReadAllText(path);
            if (!text.StartsWith("DPAPI1:", StringComparison.Ordinal)) throw new InvalidDataException("Unprotected connection file refused.");
            return JsonMini.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text.Substring(7)), Entropy,
                DataProtectionScope.CurrentUser))) as Dictionary<string, object> ?? throw new InvalidDataException("Saved connection file is invalid.");
        }

        internal static void WriteProtected(string path, Dictionary<string, object> value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            AtomicSessionFile.Write(path, "DPAPI1:" + Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(JsonMini.Serialize(value)), Entropy, DataProtectionScope.CurrentUser)));
        }

        // Copies the approved link key into the new connection's capture folder, then keeps the credential staged.
        internal void Stage(CaptureDeviceIdentity key, Dictionary<string, object> binding, string credential, string credentialReceiptId, string previousScope)
        {
            TenantTokenBroker broker = TenantTokenBroker.FromManagedCredential(credential);
            key.CopyApprovedTo(Path.Combine(_localRoot, "capture-v1", broker.QueueScope), broker.QueueScope,
                DeviceLinkProtocol.Map(binding, "enrollment"), DeviceLinkProtocol.Map(binding, "deviceState"));
            WriteProtected(StagedPath, new Dictionary<string, object>
            {
                ["schemaVersion"] = 1, ["credential"] = credential, ["scope"] = broker.QueueScope,
                ["tenantId"] = CaptureProtocol.Text(binding, "tenantId"), ["seatId"] = CaptureProtocol.Text(binding, "seatId"),
                ["linkId"] = CaptureProtocol.Text(binding, "linkId"), ["credentialReceiptId"] = credentialReceiptId,
                ["previousScope"] = previousScope, ["stagedUtc"] = DateTime.UtcNow
            });
            Problem = "";
        }

        /// <summary>The staged connection when it is not the running one.</summary>
        internal TenantTokenBroker PendingFor(TenantTokenBroker current)
        {
            var staged = Saved(StagedPath);
            return staged == null || CaptureProtocol.Text(staged, "scope") == current?.QueueScope ? null
                : TenantTokenBroker.FromManagedCredential(CaptureProtocol.Text(staged, "credential"));
        }

        /// <summary>After its token exchange, the pending broker names the company and seat that were approved.</summary>
        internal bool MatchesPendingIdentity(TenantTokenBroker pending)
        {
            var staged = Saved(StagedPath);
            return staged != null && pending != null && pending.QueueScope == CaptureProtocol.Text(staged, "scope") &&
                pending.TenantId == CaptureProtocol.Text(staged, "tenantId") && pending.SeatId == CaptureProtocol.Text(staged, "seatId");
        }

        internal bool IsRunning(string linkId, string currentScope)
        {
            var active = Saved(ActivePath);
            return active != null && currentScope != null && CaptureProtocol.Text(active, "linkId") == linkId && CaptureProtocol.Text(active, "scope") == currentScope;
        }

        /// <summary>The active managed connection, else the legacy tenant key the finder locates.</summary>
        internal TenantTokenBroker SelectAtStartup(Func<Tuple<TenantTokenBroker, string>> legacyFinder)
        {
            var active = Saved(ActivePath);
            if (active != null) return TenantTokenBroker.FromManagedCredential(CaptureProtocol.Text(active, "credential"));
            return legacyFinder?.Invoke()?.Item1;
        }

        /// <summary>Switches to the staged connection once nothing of the previous one waits for upload or recovery;
        /// otherwise keeps the current one and says why.</summary>
        internal TenantTokenBroker ActivateAfterSessionClosed(TenantTokenBroker current)
        {
            var staged = Saved(StagedPath);
            if (staged == null) return current;
            string backlog = ConnectionBacklog.Check(current?.QueueScope, _localRoot);
            if (backlog.Length > 0) { Problem = backlog; return current; }
            staged["activatedUtc"] = DateTime.UtcNow;
            WriteProtected(ActivePath, staged);
            File.Delete(StagedPath);
            Problem = "";
            return TenantTokenBroker.FromManagedCredential(CaptureProtocol.Text(staged, "credential"));
        }

        private Dictionary<string, object> Saved(string path)
        {
            try { return File.Exists(path) ? ReadProtected(path) : null; }
            catch (Exception ex)
            {
                Problem = "The saved company connection needs recovery. Connect in browser again; saved work is retained.";
                Logger.Warn(Problem, ex);
                return null;
            }
        }
    }
}
