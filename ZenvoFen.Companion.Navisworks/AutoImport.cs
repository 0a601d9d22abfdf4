/*
 * Drives the automatic reading of the open model's clashes and viewpoints into the companion, and
 * publishes progress as a state string plus counts. Consider is the host-thread entry: it keys the
 * document, replays any remembered outcome for that key and, when the gate allows, starts RunAsync
 * through Launch. RunAsync captures the document, opens a transfer, sends acknowledged batches,
 * commits, checks the returned package against the capture and registers it, aborting the transfer
 * on any other exit. State is static and changed on the host thread; background progress returns
 * through ReportFromAnyThread, where a phase counter discards stale reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion.Navisworks
{
    internal static class AutoImport
    {
        /// <summary>
        /// Decides per document key whether an automatic read may start or is capped, is told when
        /// a read starts and finishes, and forgets a key on Forget.
        /// </summary>
        private static readonly AutoReadGate gate = new AutoReadGate();
        /// <summary>
        /// Tracks reads cut short by document changes; once IsBlocked is true, automatic reads stop
        /// until a forced retry or a successful read.
        /// </summary>
        private static readonly ReadInterruptionGate interruptions = new ReadInterruptionGate();
        private static readonly HashSet<string> tooLarge = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last non-Reading result per document key, written by Step; Consider replays it when the
        /// same key comes back, so a finished or declined file does not fall back to Waiting.
        /// </summary>
        private static readonly Dictionary<string, Outcome> outcomes = new Dictionary<string, Outcome>(StringComparer.Ordinal);
        private static CancellationTokenSource cancellation;
        private static bool running;
        private static string stateKey;
        /// <summary>
        /// Stopwatch timestamp of the last accepted progress report, used to throttle reports to
        /// eight per second.
        /// </summary>
        private static long lastReport;
        /// <summary>
        /// Bumped by every Step and by Interrupted; a progress report captured under an older value
        /// is dropped, so it cannot overwrite a later state.
        /// </summary>
        private static int phase;
        private static bool paneOffered;

        // Operator-readable for diagnostics only, never for control flow.
        private static void Stage(string value) { DiagnosticStage = value; }

        public static string State { get; private set; } = "Waiting";
        public static string Message { get; private set; } = "";
        public static int Count { get; private set; }
        public static int Total { get; private set; }
        public static double Fraction { get; private set; }
        public static string DiagnosticStage { get; private set; } = "waiting";
        public static bool IsRunning { get { return running; } }
        public static int InterruptionCount { get { return interruptions.Count; } }
        public static PreviewData PendingChoice { get; private set; }
        public static event Action Changed;

        private sealed class Outcome
        {
            public string State;
            public string Message;
            public int Count;
            public int Total;
        }

        /// <summary>
        /// Changes the public status and notifies listeners only when something visible changed; a
        /// fraction change under 0.0005 is ignored, so tiny progress moves do not refire Changed. A
        /// listener exception is logged rather than rethrown.
        /// </summary>
        private static void Set(string state, string message, int count, int total, double fraction, bool heartbeat)
        {
            if (State == state && Message == (message ?? "") && Count == count && Total == total && Math.Abs(Fraction - fraction) < 0.0005) return;
            State = state;
            Message = message ?? "";
            Count = count;
            Total = total;
            Fraction = fraction;
            try { if (Changed != null) Changed(); }
            catch (Exception error) { AdapterDiagnostics.Record("reading", "listener: " + error.Message); }
            if (heartbeat) CompanionSession.RequestHeartbeatSafe();
        }

        /// <summary>
        /// Copies the current status into the outgoing host context; the message is the display
        /// text from StatusMessage, not the raw Message.
        /// </summary>
        public static void Publish(HostContext context)
        {
            context.AdapterVersion = "0.1.12";
            context.AutoImportState = State;
            context.AutoImportMessage = StatusMessage();
            context.AutoImportCount = Count;
            context.AutoImportTotal = Total;
        }

        private static string StatusMessage()
        {
            switch (State)
            {
                // Example: Reading with Total 0 shows the raw message, such as the batch progress
                // text, while a known total shows Count of Total.
                case "Reading": return Total > 0 ? BoardText.ReadingProgress(Count, Total) : Message;
                case "Done": return BoardText.ReadCount(Count, Total);
                case "NothingToRead": return "This file has no clashes or saved viewpoints.";
                case "NeedsChoice": return string.IsNullOrEmpty(Message) ? BoardText.TooMany(Total) : Message;
                case "Off": return "Automatic reading is off.";
                default: return Message;
            }
        }

        /// <summary>
        /// Returns to an idle status when no readable document is ready, unless a read is running,
        /// in which case the running read keeps ownership of the status. A blocked interruption
        /// shows as Failed only while automatic reading is on.
        /// </summary>
        public static void NotReady()
        {
            ObserveDocument();
            if (running) return;
            gate.Forget();
            stateKey = null;
            PendingChoice = null;
            bool enabled = CompanionSession.Settings.AutoRead;
            Set(!enabled ? "Off" : interruptions.IsBlocked ? "Failed" : "Waiting",
                enabled && interruptions.IsBlocked
                    ? "Navisworks keeps reporting changes before Momentum can finish reading. Automatic retries are paused. Choose Try again for another attempt."
                    : "", 0, 0, 0, false);
        }

        public static void Invalidate()
        {
            ObserveDocument();
            PendingChoice = null;
            if (!running) NotReady();
        }

        /// <summary>
        /// Host-thread check that may start an automatic read; it does nothing while a read is
        /// running or without a context.
        /// </summary>
        public static void Consider(HostContext context)
        {
            HostThread.Verify();
            if (running || context == null) return;
            ObserveDocument();
            if (!CompanionSession.Settings.AutoRead)
            {
                gate.Forget();
                Set("Off", "", 0, 0, 0, true);
                return;
            }
            if (interruptions.IsBlocked)
            {
                gate.Forget();
                Set("Failed", "Navisworks keeps reporting changes before Momentum can finish reading. Automatic retries are paused. Choose Try again for another attempt.", 0, 0, 0, true);
                return;
            }
            var current = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // Reads only when the active document is settled and is the one the context reports;
            // anything else clears the gate's record, so a later match starts fresh.
            if (current == null || current.IsDisposed || current.IsClear || LiveDocumentState.IsChanging || string.IsNullOrEmpty(current.FileName) ||
                !string.Equals(current.FileName, context.DocumentPath, StringComparison.OrdinalIgnoreCase))
            {
                gate.Forget();
                return;
            }
            NavisSettings settings = CompanionSession.Settings;
            string key = CurrentKey();
            // A null key means the document is changing or its identity could not be read, so
            // nothing is decided on this check.
            if (key == null) return;
            Outcome known;
            // A read counts as a replacement when the session already holds a package or this key
            // last ended in NeedsChoice or NothingToRead; the gate weighs such reads differently
            // in IsCapped and ShouldStart.
            bool replacement = CompanionSession.CurrentPackageId != null || (outcomes.TryGetValue(key, out known) && (known.State == "NeedsChoice" || known.State == "NothingToRead"));
            bool looping = settings.AutoRead && gate.IsCapped(key, replacement);
            // Status is re-derived only when the key changed or the status is idle, so an existing
            // Done or Failed for the same key survives repeated checks.
            if (stateKey != key || State == "Waiting" || State == "Off")
            {
                if (stateKey != key) PendingChoice = null;
                stateKey = key;
                Outcome remembered;
                // A remembered result is replayed when it is a replacement or a failure; a
                // replayed failure shows zero fraction and any other state shows full.
                if (outcomes.TryGetValue(key, out remembered) && (replacement || remembered.State == "Failed")) Set(remembered.State, remembered.Message, remembered.Count, remembered.Total, remembered.State == "Failed" ? 0 : 1, true);
                else Set(looping ? "Failed" : (settings.AutoRead ? "Waiting" : "Off"),
                    looping ? "Momentum did not read this file again by itself. Choose Try again to list its clashes."
                    : "",
                    0, 0, 0, true);
            }
            // Starts only when reading is on, the key is not capped and the gate agrees at this
            // moment; Launch(false) marks the attempt as automatic.
            if (!settings.AutoRead || looping || !gate.ShouldStart(key, DateTime.UtcNow, replacement)) return;
            Launch(false);
        }

        /// <summary>
        /// Fire-and-forget entry for host callers; every exception from RunAsync is caught and
        /// logged here, because one escaping an async void method would be raised on the
        /// synchronization context.
        /// </summary>
        public static async void Launch(bool force)
        {
            try { await RunAsync(force); }
            catch (Exception error) { AdapterDiagnostics.Record("reading", error.GetType().Name + ": " + error.Message); }
        }

        /// <summary>
        /// Signals the running read's token; ObjectDisposedException is ignored because RunAsync
        /// disposes the source when it ends, possibly just after the field was copied here.
        /// </summary>
        public static void Cancel()
        {
            try { var source = cancellation; if (source != null) source.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        public static void Shutdown()
        {
            Cancel();
            // Drops every Changed subscriber, so a read still finishing after shutdown notifies no
            // one.
            Changed = null;
        }

        // The dialog read the clashes for the operator; recording that here means they are not read
        // twice when the pane next checks. Keyed on the file as it is now, so a change in between
        // does not publish a result for a file that is not the one that was read.
        public static void ChoiceRead(int count, int total)
        {
            HostThread.Verify();
            if (running || count <= 0) return;
            string key = CurrentKey();
            if (key == null) return;
            stateKey = key;
            interruptions.Succeeded();
            gate.Finished(key, true);
            // Total is raised to at least count, so the Done line never claims more was read than
            // the total.
            Step("Done", "", count, Math.Max(count, total), 1);
        }

        private static void TooLarge(PreviewData preview, int stored)
        {
            tooLarge.Add(stateKey);
            PendingChoice = preview;
            if (stored > 0) Step("Done", "", stored, Math.Max(stored, preview.Count), 1);
            else Step("NeedsChoice", "This file holds more than Momentum can read in one go. Choose what to read.", 0, preview.Count, 1);
        }

        // Opened by itself at most once per session.
        private static void OfferPane()
        {
            if (paneOffered) return;
            paneOffered = true;
            try
            {
                // Queued through HostThread.Post rather than shown inline; a failure to queue or
                // to open the pane is only logged.
                HostThread.Post(delegate()
                {
                    try { MomentumCommands.ShowPaneOnce(); }
                    catch (Exception error) { AdapterDiagnostics.Record("pane", "open by itself: " + error.GetType().Name + ": " + error.Message); }
                });
            }
            catch (Exception error) { AdapterDiagnostics.Record("pane", "open by itself: " + error.Message); }
        }

        /// <summary>
        /// True when the read had a key and the current key differs, including when CurrentKey now
        /// returns null; this separates an interruption from a plain failure.
        /// </summary>
        private static bool OtherFileNow(string key)
        {
            return key != null && !string.Equals(CurrentKey(), key, StringComparison.Ordinal);
        }

        // The increment is what stops a stale per-batch report overwriting the value set here.
        private static void Interrupted(string key, string documentKey)
        {
            gate.Forget(key);
            stateKey = null;
            PendingChoice = null;
            Interlocked.Increment(ref phase);
            string sampledKey;
            // documentKey is the lifetime key from when the read began and sampledKey the one now;
            // the interruption gate compares them and reports whether retries are now blocked.
            bool readable = TryDocumentKey(out sampledKey);
            bool blocked = interruptions.Interrupted(documentKey, sampledKey, readable);
            if (blocked) AdapterDiagnostics.Record("reading paused", "Repeated same-document changes; stage=" + DiagnosticStage + "; last=" + LiveDocumentState.LastChange + "; pending=" + LiveDocumentState.PendingChanges + "; sampled origin=" + LiveDocumentState.DiagnosticOrigin);
            bool enabled = CompanionSession.Settings.AutoRead;
            Set(!enabled ? "Off" : blocked ? "Failed" : "Waiting",
                !enabled ? "" : blocked
                    ? "Navisworks keeps reporting changes before Momentum can finish reading. Automatic retries are paused. Choose Try again for another attempt."
                    : "The model changed during reading. Waiting for the update to finish.", 0, 0, 0, true);
        }

        /// <summary>
        /// Feeds the current lifetime key to the interruption gate on each check, with readable
        /// false when the document could not be queried.
        /// </summary>
        private static void ObserveDocument()
        {
            string key;
            bool readable = TryDocumentKey(out key);
            interruptions.Observe(key, readable);
        }

        /// <summary>
        /// Returns false only when querying the document threw; a closed or empty document is still
        /// readable and gives a null key. Unlike CurrentKey it uses DocumentLifetime with no
        /// file-version GUID, and neither watches the document nor checks IsChanging.
        /// </summary>
        private static bool TryDocumentKey(out string key)
        {
            key = null;
            try
            {
                Document current = Autodesk.Navisworks.Api.Application.ActiveDocument;
                if (current == null || current.IsDisposed || current.IsClear || string.IsNullOrEmpty(current.FileName)) return true;
                key = ImportPolicy.ChangeKey(current.FileName, LiveDocumentState.DocumentLifetime, 0, "open document");
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Key for the readable document state: file name, change Generation and saved file-version
        /// GUID, so a save or a live change gives a new key. Watch is registered before IsChanging
        /// is checked, and any query failure gives null, the same as a changing document.
        /// </summary>
        private static string CurrentKey()
        {
            Document current = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (current == null || current.IsDisposed || current.IsClear || string.IsNullOrEmpty(current.FileName)) return null;
            try
            {
                LiveDocumentState.Watch(current);
                if (LiveDocumentState.IsChanging) return null;
                return ImportPolicy.ChangeKey(current.FileName, LiveDocumentState.Generation, 0, current.DocumentInfo.Value.FileVersionGuid.ToString("D"));
            }
            catch { return null; }
        }

        /// <summary>
        /// Throttles progress to one report per eighth of a second; for example, with a Stopwatch
        /// frequency of 10,000,000, reports less than 1,250,000 ticks apart are dropped. The
        /// compare-exchange lets only one racing caller claim a slot, and the update then runs on
        /// the host thread only while the read runs and phase still matches.
        /// </summary>
        private static void ReportFromAnyThread(Action update)
        {
            // Captured first, so a Step or an interruption that happens while the post is queued
            // makes this report stale.
            int observedPhase = Volatile.Read(ref phase);
            long now = Stopwatch.GetTimestamp();
            long previous = Interlocked.Read(ref lastReport);
            if (now - previous < Stopwatch.Frequency / 8) return;
            if (Interlocked.CompareExchange(ref lastReport, now, previous) != previous) return;

            if (HostThread.IsHostThread)
            {
                if (running && observedPhase == phase) update();
                return;
            }
            try
            {
                HostThread.Post(delegate()
                {
                    try { if (running && observedPhase == Volatile.Read(ref phase)) update(); }
                    catch (Exception error) { AdapterDiagnostics.Record("reading", error.Message); }
                });
            }
            catch { }
        }

        /// <summary>
        /// Unlike Set, bumps phase so queued progress reports are discarded, always asks for a
        /// heartbeat, and remembers each non-Reading state for the current key in outcomes.
        /// </summary>
        private static void Step(string state, string message, int count, int total, double fraction)
        {
            Interlocked.Increment(ref phase);
            Set(state, message, count, total, fraction, true);
            if (state != "Reading" && stateKey != null) outcomes[stateKey] = new Outcome { State = state, Message = message ?? "", Count = count, Total = total };
        }

        private static async Task RunAsync(bool force)
        {
            HostThread.Verify();
            if (running) return;
            IDisposable work;
            // Model work is exclusive within the session; if it cannot begin, an automatic attempt
            // returns silently while a forced one shows the reason as Failed.
            try { work = CompanionSession.BeginModelWork("reading the clashes"); }
            catch (InvalidOperationException error)
            {
                if (force) Step("Failed", error.Message, 0, 0, 0);
                return;
            }
            // Set only after work was acquired, so every path past here reaches the finally that
            // clears it and releases work.
            running = true;
            bool succeeded = false;
            bool interrupted = false;
            bool committed = false;
            string key = null;
            string transfer = null;
            string documentKey = null;
            SourceStamp reading = null;
            var source = new CancellationTokenSource();
            cancellation = source;
            CancellationToken token = source.Token;
            try
            {
                PilotBuild.EnsureValid();
                bool sampled = TryDocumentKey(out documentKey);
                // "Try again" lets the operator read after Momentum stopped on its own. Without clearing
                // the per-document block here, one more repeated change would immediately block an
                // explicitly requested retry.
                if (force) interruptions.Retry(documentKey);
                else interruptions.Observe(documentKey, sampled);
                // A forced retry skips this check because Retry has just cleared the block.
                if (!force && interruptions.IsBlocked)
                {
                    Step("Failed", "Navisworks keeps reporting changes before Momentum can finish reading. Automatic retries are paused. Choose Try again for another attempt.", 0, 0, 0);
                    return;
                }
                // Taken before the capture, so that if capture fails OtherFileNow can still
                // compare against the file that was open.
                key = CurrentKey();
                stateKey = key;
                PendingChoice = null;
                string sampledKey;
                if (TryDocumentKey(out sampledKey)) documentKey = sampledKey;
                Step("Reading", "Reading the open model", 0, 0, 0);
                Stage("publisher metadata");
                string publisher;
                string author;
                NativeDocumentReader.ReadPublishLabels(Autodesk.Navisworks.Api.Application.ActiveDocument, out publisher, out author);
                Stage("source capture");
                // After each await the code returns to the host thread, repeats reading.Verify and
                // checks the token, so a stale capture or a cancel stops the read before the next
                // step.
                reading = await NativeDocumentReader.FingerprintAsync(token, null);
                await HostThread.SwitchTo();
                token.ThrowIfCancellationRequested();
                reading.Verify();

                // Taken again after capture, so the gate and outcomes are recorded against the
                // document state actually read; Started gets !force to mark an automatic attempt.
                key = CurrentKey();
                stateKey = key;
                gate.Started(key, !force);
                reading.Verify();

                Stage("source model metadata");
                CoordinationPackage header = NativeDocumentReader.BatchHeader(reading, ImportPolicy.DefaultProject(reading.Path),
                    ImportPolicy.DefaultSupplier(publisher, author));
                Stage("connection before reading");
                await CompanionSession.CheckInAsync();
                reading.Verify();
                token.ThrowIfCancellationRequested();
                Stage("beginning reading");
                WireResponse begin = await CompanionSession.RequireAsync(new WireRequest { Operation = "reading-begin", Package = header, SourceGeneration = reading.Generation });
                await HostThread.SwitchTo();
                transfer = begin.TransferId;
                // An empty transfer id is treated as a companion too old for batched reading.
                if (string.IsNullOrEmpty(transfer)) throw new InvalidOperationException("Update Momentum Companion to read this model in batches.");
                reading.Verify();
                token.ThrowIfCancellationRequested();

                // Running total of issues the companion has confirmed so far.
                int acknowledged = 0;
                Step("Reading", "Reading clashes in batches", 0, 0, 0);
                Stage("native clashes and viewpoints");
                BatchReadSummary summary = await NativeDocumentReader.ReadBatchesAsync(reading, header, async delegate (CoordinationPackage batch, int index)
                {
                    reading.Verify();
                    token.ThrowIfCancellationRequested();
                    Stage("connection before batch " + (index + 1));
                    await CompanionSession.CheckInAsync();
                    reading.Verify();
                    token.ThrowIfCancellationRequested();
                    Stage("sending batch " + (index + 1));
                    WireResponse ack = await SendReadingAsync(new WireRequest { Operation = "reading-append", TransferId = transfer, BatchIndex = index, Package = batch, SourceGeneration = reading.Generation }, reading, token);
                    // Each acknowledgement must advance the batch index by exactly one and the
                    // total by this batch's issue count. For example, after 500 confirmed issues,
                    // a 200-issue batch 2 must return NextBatchIndex 3 and Total 700, or the read
                    // fails.
                    if (ack.NextBatchIndex != index + 1 || ack.Total != acknowledged + batch.Issues.Count)
                        throw new InvalidOperationException("Momentum could not confirm every clash in this batch. The previous complete reading is unchanged.");
                    acknowledged = ack.Total;
                    Stage("native clashes and viewpoints");
                }, token, delegate (int count, int batches)
                {
                    // This callback may run on any thread, so it goes through the throttled,
                    // phase-checked path and uses Set with no heartbeat; Total stays 0 while the
                    // full count is unknown.
                    ReportFromAnyThread(delegate { Set("Reading", "Read " + BoardText.Number(count) + " clashes and viewpoints in " + BoardText.Number(batches) + " batches", count, 0, 0, false); });
                });
                await HostThread.SwitchTo();
                reading.Verify();
                token.ThrowIfCancellationRequested();

                // A model with nothing to read ends here as a success; the transfer stays
                // uncommitted, so the finally aborts it.
                if (summary.Total == 0)
                {
                    Step("NothingToRead", "", 0, 0, 1);
                    succeeded = true;
                    return;
                }
                // .98 keeps the bar just short of full while the commit is pending.
                Step("Reading", "Finishing the complete reading", summary.Total, 0, .98);
                Stage("connection before completion");
                await CompanionSession.CheckInAsync();
                reading.Verify();
                token.ThrowIfCancellationRequested();
                Stage("completing reading");
                WireResponse commit = await SendReadingAsync(new WireRequest { Operation = "reading-commit", TransferId = transfer, BatchIndex = summary.BatchCount, TotalIssues = summary.Total, SourceGeneration = reading.Generation }, reading, token);
                CoordinationPackage package = commit.Package;
                // The commit is accepted only if the package is complete and live and uses one
                // 64-character lowercase hex value as id, source hash and version. It must also
                // hold exactly the issue count sent and match the capture's path, GUID, geometry
                // revision, saved version and units.
                if (package == null || !package.Complete || !LiveSnapshotIdentity.IsLive(package) || package.Id != package.SourceHash || package.SourceVersion != package.Id || !IsDigest(package.Id) ||
                    package.IssueCount != summary.Total || commit.Total != summary.Total || !string.Equals(package.FileName, reading.Path, StringComparison.OrdinalIgnoreCase) ||
                    package.SourceGuid != reading.SourceGuid || package.SourceGeometryRevision != reading.GeometryRevision || package.SourceFileVersion != reading.SavedVersion || package.SourceUnits != reading.Units)
                    throw new InvalidOperationException("Momentum did not confirm the complete model reading. Earlier readings remain available.");
                // From here the transfer counts as committed, so the finally sends no abort even
                // if registration later fails.
                committed = true;
                reading.Verify();
                token.ThrowIfCancellationRequested();
                reading.Hash = package.Id;
                reading.Version = package.SourceVersion;
                // Issue ids are derived from the committed digest together with each source id
                // that was read.
                reading.IssueIds = new HashSet<string>(System.Linq.Enumerable.Select(summary.SourceIds, delegate (string sourceId) { return ImportPolicy.IssueId(package.Id, sourceId); }), StringComparer.Ordinal);
                Stage("adopting complete reading");
                await CompanionSession.RegisterAsync(reading);
                await HostThread.SwitchTo();
                reading.Verify();
                token.ThrowIfCancellationRequested();
                Step("Done", "", summary.Total, summary.Total, 1);
                succeeded = true;
            }
            catch (OperationCanceledException)
            {
                await HostThread.SwitchTo();
                // A cancel or failure after the open document changed is handled as an
                // interruption: the gate is not told the read finished, and status goes back to
                // Waiting unless repeated changes now block retries.
                if (OtherFileNow(key))
                {
                    interrupted = true;
                    Interrupted(key, documentKey);
                    return;
                }
                // A cancel on the same document ends this attempt as Failed, and reading again
                // needs Try again.
                Step("Failed", "Reading was stopped. Nothing in the NWD was changed. Choose Try again to read the clashes.", 0, 0, 0);
            }
            catch (Exception error)
            {
                await HostThread.SwitchTo();
                AdapterDiagnostics.Record("reading", error.GetType().Name + ": " + error.Message);
                if (OtherFileNow(key))
                {
                    interrupted = true;
                    Interrupted(key, documentKey);
                    return;
                }
                // The message is cut to 350 characters for display; the full text was logged just
                // above.
                Step("Failed", ImportPolicy.Limit(error.Message, 350), 0, 0, 0);
            }
            finally
            {
                await HostThread.SwitchTo();
                // A transfer that was opened but not committed is aborted on every exit path; an
                // abort failure is only logged, so the rest of the cleanup still runs.
                if (transfer != null && !committed)
                {
                    try { await CompanionSession.RequireAsync(new WireRequest { Operation = "reading-abort", TransferId = transfer }); }
                    catch (Exception error) { AdapterDiagnostics.Record("reading cleanup", ImportPolicy.Limit(error.Message, 350)); }
                    await HostThread.SwitchTo();
                }
                // Cleared before Changed fires, so listeners and the heartbeat that follows see
                // the read as ended.
                running = false;
                // Interrupted has already called gate.Forget, so Finished is skipped for that
                // path.
                if (!interrupted) gate.Finished(key, succeeded);
                if (succeeded) interruptions.Succeeded();
                // The field is cleared only if it still holds this read's source; Cancel tolerates
                // the source being disposed afterwards.
                if (cancellation == source) cancellation = null;
                source.Dispose();
                work.Dispose();
                try { if (Changed != null) Changed(); }
                catch (Exception error) { AdapterDiagnostics.Record("reading", "listener: " + error.Message); }
                CompanionSession.RequestHeartbeatSafe();
                // Only an automatic read that was not interrupted offers the pane.
                if (!force && !interrupted && (State == "Done" || State == "NeedsChoice" || State == "Failed")) OfferPane();
            }
        }

        /// <summary>
        /// True only for exactly 64 lowercase hex characters, the text form of a 256-bit value;
        /// uppercase letters are rejected.
        /// </summary>
        private static bool IsDigest(string value)
        {
            return value != null && value.Length == 64 && System.Linq.Enumerable.All(value, delegate (char c) { return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'); });
        }

        /// <summary>
        /// Wraps one append or commit request in source and cancellation checks on the host thread,
        /// both before and after the request; a second TimeoutException, or any other error,
        /// propagates to RunAsync.
        /// </summary>
        private static async Task<WireResponse> SendReadingAsync(WireRequest request, SourceStamp source, CancellationToken token)
        {
            source.Verify();
            token.ThrowIfCancellationRequested();
            WireResponse response;
            try { response = await AwaitReadingAsync(request, token); }
            catch (System.TimeoutException)
            {
                // One retry with the same request, after checking the source stamp again.
                await HostThread.SwitchTo();
                source.Verify();
                token.ThrowIfCancellationRequested();
                response = await AwaitReadingAsync(request, token);
            }
            await HostThread.SwitchTo();
            source.Verify();
            token.ThrowIfCancellationRequested();
            return response;
        }

        // StopWait owns the request task: if it loses to cancellation the request must still run to its
        // own conclusion.
        private static Task<WireResponse> AwaitReadingAsync(WireRequest request, CancellationToken token)
        {
            return StopWait.For(CompanionSession.RequireAsync(request), token);
        }
    }
}
