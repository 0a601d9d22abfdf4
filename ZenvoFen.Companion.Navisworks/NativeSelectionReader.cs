/*
 * Captures the branches selected in the Navisworks Selection Tree and sends them back to the
 * companion session as a "selection-result" request. Launch runs on the host thread, holds a
 * model-work scope and fingerprints the document, then captures the branches and limits the
 * serialized result to 1 MiB. When saved geometry can be read, it hashes the saved file on a
 * worker thread under a four-minute limit and returns to the host thread to check the document
 * again. Failures after the result is created become an UnavailableReason with the branches
 * cleared, so a result is still sent, while cancellation of the lifetime token ends the work
 * without sending one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;

namespace ZenvoFen.Companion.Navisworks
{
    internal static class NativeSelectionReader
    {
        /// <summary>
        /// As an async void method it cannot be awaited, so every exception is caught inside it.
        /// </summary>
        public static async void Launch(ZenvoFen.Companion.Shared.HostActionRequest action,
            CancellationToken lifetime)
        {
            // These are declared outside the try blocks so the finally block can dispose the work
            // scope.
            IDisposable work = null; SourceStamp source = null;
            var result = new ZenvoFen.Companion.Shared.NavisSelectionSnapshot
            {
                RequestId = action == null ? null : action.Id, ClientId = CompanionSession.ClientId,
                NavisYear = NativeDocumentReader.HostYear, CapturedUtc = DateTime.UtcNow.ToString("o")
            };
            try
            {
                try
                {
                    // The linked source cancels when either the lifetime token cancels or four
                    // minutes pass.
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime))
                    {
                        timeout.CancelAfter(TimeSpan.FromMinutes(4));
                        try
                        {
                            // The capture must start on the host thread.
                            ZenvoFen.Companion.Shared.PilotBuild.EnsureValid(); HostThread.Verify();
                            work = CompanionSession.BeginModelWork("reading the selected branches");
                            source = await NativeDocumentReader.FingerprintAsync(timeout.Token, null);
                            source.Verify(); result.SourcePath = source.Path;
                            result.SourceGuid = source.SourceGuid; result.SourceFileVersion = source.SavedVersion;
                            result.SourceGeometryRevision = source.GeometryRevision;
                            result.SourceGeneration = source.Generation; result.IsModified = source.Document.IsModified;
                            // Branches are read here while still on the host thread, before any
                            // await that could leave it.
                            result.Branches = CaptureBranches(source);
                            if (result.Branches.Count == 0)
                                throw new InvalidOperationException("Select the branches to prepare in the Navisworks Selection Tree, then choose Use Navisworks selection again.");
                            // The result is serialized once to check that its UTF-8 size stays
                            // within 1,048,576 bytes.
                            if (Encoding.UTF8.GetByteCount(ZenvoFen.Companion.Shared.JsonCodec.Write(result)) > 1048576)
                                throw new InvalidOperationException("Choose fewer branches to prepare.");
                            result.CanReadSavedGeometry = LiveDocumentState.CanReadSavedGeometry(source);
                            if (!result.CanReadSavedGeometry)
                            {
                                // The reason depends on whether the document reports a saved file
                                // version at all.
                                result.UnavailableReason = !SelectionCapturePolicy.HasSavedVersion(source.SavedVersion)
                                    ? "The open NWD does not report a saved file version, so its selected geometry cannot be verified. The received clash list remains available."
                                    : "The open model has changes that the saved NWD may not contain. This optional geometry check needs a matching saved NWD. The received clash list can still be read without saving.";
                            }
                            else
                            {
                                // The worker task captures only the path string, not the source
                                // stamp.
                                var path = source.Path;
                                var hash = Task.Run(() => SelectionCapturePolicy.HashSavedFile(path, timeout.Token), timeout.Token);
                                // A Delay of -1 never finishes on its own and ends only when the
                                // token cancels, so WhenAny returns it on timeout or lifetime
                                // cancellation.
                                var limit = Task.Delay(-1, timeout.Token);
                                if (await Task.WhenAny(hash, limit) != hash)
                                {
                                    // The abandoned hash task keeps running, and this continuation
                                    // reads its exception so a later failure is observed.
                                    hash.ContinueWith(done => { var unused = done.Exception; },
                                        TaskContinuationOptions.OnlyOnFaulted);
                                    timeout.Token.ThrowIfCancellationRequested();
                                }
                                // Awaiting the finished task rethrows any hashing failure into the
                                // catch below.
                                result.SourceSha256 = await hash;
                                // Once complete, the result must not be discarded because of the cleanup timeout.
                                timeout.Cancel();
                                // Hashing ran off the host thread, so the stamp and readability
                                // are checked again in case the document changed meanwhile.
                                await HostThread.SwitchTo(); source.Verify();
                                if (!LiveDocumentState.CanReadSavedGeometry(source))
                                    throw new InvalidOperationException("The model changed while the selected branches were being checked. Choose Use Navisworks selection again.");
                            }
                        }
                        catch (Exception error)
                        {
                            // The catch returns to the host thread and turns the result into an
                            // unavailable one, dropping a source path longer than 2048 characters.
                            await HostThread.SwitchTo(); result.CanReadSavedGeometry = false;
                            result.SourceSha256 = null; result.Branches.Clear();
                            if ((result.SourcePath?.Length ?? 0) > 2048) result.SourcePath = null;
                            result.UnavailableReason = SelectionProblem(error);
                            AdapterDiagnostics.Record("selection", error.GetType().Name + ": "
                                + ImportPolicy.Limit(error.Message, 350));
                        }
                        // Lifetime cancellation is rethrown here and ends silently in the outer
                        // catch, while a timeout alone was already turned into a result above.
                        lifetime.ThrowIfCancellationRequested();
                        await CompanionSession.CheckInAsync(); await HostThread.SwitchTo();
                        if (result.CanReadSavedGeometry)
                        {
                            // After check-in the document may have changed, so a still-readable
                            // result is verified once more.
                            try { source.Verify(); }
                            catch (Exception verificationError)
                            {
                                result.CanReadSavedGeometry = false; result.SourceSha256 = null; result.Branches.Clear();
                                result.UnavailableReason = SelectionProblem(verificationError);
                            }
                        }
                        // Any failure sending the result is only recorded by the outer catch.
                        await CompanionSession.RequireAsync(new ZenvoFen.Companion.Shared.WireRequest
                        { Operation = "selection-result", Selection = result });
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception error)
                {
                    AdapterDiagnostics.Record("selection result", error.GetType().Name + ": "
                        + ImportPolicy.Limit(error.Message, 350));
                }
            }
            finally
            {
                // Cleanup runs on the host thread; its own failures are recorded and never thrown.
                try { await HostThread.SwitchTo(); if (work != null) work.Dispose();
                    CompanionSession.RequestHeartbeatSafe(); }
                catch (Exception error) { AdapterDiagnostics.Record("selection cleanup", error.GetType().Name + ": " + error.Message); }
            }
        }
        /// <summary>
        /// For each selected item, the index path must have between 1 and MaxDepth entries, and its
        /// owning model is found by walking up through AncestorsAndSelf.
        /// </summary>
        private static List<ZenvoFen.Companion.Shared.NavisSelectionBranch> CaptureBranches(SourceStamp source)
        {
            HostThread.Verify(); source.Verify();
            var items = source.Document.CurrentSelection.SelectedItems;
            if (items.Count > SelectionCapturePolicy.MaxBranches)
                throw new InvalidOperationException("Choose up to 256 branches in the Navisworks Selection Tree, or select their parent branches.");
            var branches = new List<ZenvoFen.Companion.Shared.NavisSelectionBranch>();
            foreach (ModelItem item in items)
            {
                var path = source.Document.Models.CreateIndexPath(item).ToArray();
                if (path.Length == 0 || path.Length > SelectionCapturePolicy.MaxDepth)
                    throw new InvalidOperationException("A selected branch is too deep in the model. Select a parent branch in the Selection Tree.");
                Model model = null; int hops = 0;
                foreach (ModelItem node in item.AncestorsAndSelf)
                {
                    // After 64 nodes the walk stops, leaving model null so the branch is rejected.
                    if (++hops > 64) break;
                    if (node.HasModel) { model = node.Model; break; }
                }
                if (model == null || model.RootItem == null)
                    throw new InvalidOperationException("A selected branch does not identify its source model. Select a branch inside a model in the Selection Tree.");
                branches.Add(new ZenvoFen.Companion.Shared.NavisSelectionBranch
                {
                    NativePath = path, InstanceGuid = item.InstanceGuid.ToString("D"),
                    ModelGuid = model.Guid.ToString("D"), ModelPath = source.Document.Models.CreateIndexPath(model.RootItem).ToArray(),
                    Name = ImportPolicy.Limit(item.DisplayName, 2000),
                    SourceFileName = ImportPolicy.Limit(model.SourceFileName ?? model.FileName, 2048)
                });
            }
            // The stamp is checked again after reading, so a change during capture throws instead
            // of returning stale branches.
            source.Verify();
            return SelectionCapturePolicy.Normalize(branches);
        }
        /// <summary>
        /// Cancellation maps to a timeout message and file access errors map to a file message; any
        /// other error uses its own message, cut to 2000 characters.
        /// </summary>
        private static string SelectionProblem(Exception error)
        {
            if (error is OperationCanceledException) return "Checking the saved NWD took too long. Choose fewer branches or wait for the file connection, then try again. The received clash list remains available.";
            if (error is IOException || error is UnauthorizedAccessException) return "Momentum could not read the saved NWD to check the selected geometry. Make sure its file location is available, then try again. The received clash list remains available.";
            return ImportPolicy.Limit(error.Message, 2000);
        }
    }
}
