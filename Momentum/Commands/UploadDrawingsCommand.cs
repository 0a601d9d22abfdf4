using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Momentum.Core;
using Momentum.UI;

namespace Momentum.Commands
{
    /// <summary>
    /// "Upload Drawings" — exports the model's printable sheets chosen by the user to PDF
    /// and uploads them to the Drawings of the Momentum project the model is linked to.
    ///
    /// The model must be linked to the project (the Sync/Link Project control on the Momentum
    /// ribbon). The server reports each sheet as either newly uploaded or replacing an
    /// existing drawing.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class UploadDrawingsCommand : IExternalCommand
    {
        const int PlansBatchMax = 100;          // plans per request
        const long PlanMaxBytes = 25L * 1024 * 1024;
        const long ChunkBase64Budget = 20L * 1024 * 1024;   // base64 payload budget per request

        public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
        {
            var app = TrackerApplication.Current;
            if (app == null)
            {
                TaskDialog.Show("Momentum", "Addin not initialized.");
                return Result.Failed;
            }
            if (app.Firebase == null)
            {
                TaskDialog.Show("Momentum", "Momentum isn't connected to your studio workspace (no tenant key found), so task tracking and drawing uploads aren't available on this PC.");
                return Result.Succeeded;
            }

            Document doc = data.Application.ActiveUIDocument?.Document;
            if (doc == null)
            {
                TaskDialog.Show("Momentum", "Open a model first, then run Upload Drawings.");
                return Result.Cancelled;
            }

            // The model must be linked to a project; re-read the document→project mapping in
            // case a link was just added in this same session.
            app.RefreshActiveProjectConnection(data.Application);
            string projectId = app.ActiveLinkedProjectId;
            if (string.IsNullOrEmpty(projectId))
            {
                TaskDialog.Show("Momentum",
                    "The open model isn't linked to a Momentum project yet.\n\n" +
                    "Open Sync / Link Project on the Momentum tab, confirm the project this model " +
                    "belongs to, then link the model before uploading drawings.");
                return Result.Cancelled;
            }

            // Printable sheets: not view templates, not placeholders, and printable.
            List<ViewSheet> allSheets;
            try
            {
                allSheets = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Where(vs => vs != null
                                 && !vs.IsTemplate
                                 && !vs.IsPlaceholder
                                 && vs.CanBePrinted)
                    .ToList();
            }
            catch (Exception ex)
            {
                Logger.Warn("UploadDrawings: sheet collection failed", ex);
                TaskDialog.Show("Momentum", "Couldn't read the model's sheets:\n" + ex.Message);
                return Result.Failed;
            }
            if (allSheets.Count == 0)
            {
                TaskDialog.Show("Momentum", "This model has no printable sheets to upload.");
                return Result.Succeeded;
            }

            string projectName = app.Projects?.NameOf(projectId);
            if (string.IsNullOrWhiteSpace(projectName)) projectName = "this project";

            int totalSheets = allSheets.Count;

            // Sorted by sheet number then name — the natural lookup order on a drawing set.
            allSheets = allSheets
                .OrderBy(s => s.SheetNumber ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();
            var choices = allSheets
                .Select(s => ((object)s.Id, s.SheetNumber ?? "", s.Name ?? ""))
                .ToList();

            var chosenIds = SheetPickerWindow.Pick(choices, projectName, data.Application.MainWindowHandle);
            if (chosenIds == null || chosenIds.Count == 0)
                return Result.Cancelled;     // user cancelled (or picked none) — nothing uploaded

            var pickedIds = new HashSet<ElementId>(chosenIds.Cast<ElementId>());
            allSheets = allSheets.Where(s => pickedIds.Contains(s.Id)).ToList();

            string by = !string.IsNullOrWhiteSpace(app.Log?.AutodeskUserName)
                ? app.Log.AutodeskUserName
                : (!string.IsNullOrWhiteSpace(app.Log?.UserName) ? app.Log.UserName : Environment.UserName);
            Logger.Info($"UploadDrawings: {allSheets.Count} of {totalSheets} sheet(s) from '{doc.Title}' → project {projectId} ({projectName})");

            int uploaded = 0, replaced = 0;
            var failed = new List<string>();

            string workDir = Path.Combine(Path.GetTempPath(), "Momentum", "upload-sheets", Guid.NewGuid().ToString("N"));
            var batch = new List<(string FileName, string SheetNumber, byte[] Pdf)>();
            long batchBase64 = 0;
            try
            {
                Directory.CreateDirectory(workDir);

                foreach (ViewSheet vs in allSheets)
                {
                    string dir = null;
                    try
                    {
                        // One sheet per PDF, in its own subfolder so the exported filename
                        // can't collide across sheets.
                        dir = Path.Combine(workDir, vs.Id.ToString());
                        Directory.CreateDirectory(dir);

                        var pdfOpts = new PDFExportOptions
                        {
                            Combine = false,
                            PaperFormat = ExportPaperFormat.Default,
                            ZoomType = ZoomType.FitToPage,
                            ZoomPercentage = 100,
                            PaperPlacement = PaperPlacementType.Center,
                            ColorDepth = ColorDepthType.Color,
                            RasterQuality = RasterQualityType.High,        // raster elements 300 dpi
                            HideCropBoundaries = true,
                            HideScopeBoxes = true,
                            HideReferencePlane = true,
                            HideUnreferencedViewTags = true,
                            MaskCoincidentLines = true,
                            StopOnError = false,
                        };

                        bool ok = doc.Export(dir,
                            new List<ElementId> { vs.Id },
                            pdfOpts);
                        string pdfFile = Directory.EnumerateFiles(dir, "*.pdf").FirstOrDefault();
                        if (!ok || pdfFile == null || !File.Exists(pdfFile))
                        {
                            failed.Add(SheetLabel(vs) + ": export produced no PDF");
                            continue;
                        }

                        byte[] pdf = File.ReadAllBytes(pdfFile);
                        if (pdf.Length > PlanMaxBytes)
                        {
                            failed.Add($"{SheetLabel(vs)}: PDF {pdf.Length / (1024 * 1024)} MB exceeds the 25 MB cap — skipped");
                            continue;
                        }

                        string fileName = SanitizeFileName(vs.SheetNumber + " - " + vs.Name) + ".pdf";
                        long b64 = 4L * ((pdf.Length + 2) / 3);

                        // Flush before adding if this sheet would overflow the current request
                        // (by plan count or by payload size).
                        if (batch.Count > 0 && (batch.Count >= PlansBatchMax || batchBase64 + b64 > ChunkBase64Budget))
                        {
                            FlushChunk(app.Firebase, projectId, by, batch, ref uploaded, ref replaced, failed);
                            batch = new List<(string FileName, string SheetNumber, byte[] Pdf)>();
                            batchBase64 = 0;
                        }

                        batch.Add((fileName, vs.SheetNumber ?? "", pdf));
                        batchBase64 += b64;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("UploadDrawings: sheet '" + SheetLabel(vs) + "' failed", ex);
                        failed.Add($"{SheetLabel(vs)}: {ex.GetType().Name}: {ex.Message}");
                    }
                    finally
                    {
                        // Free the per-sheet PDF as soon as it's been read into memory — large
                        // multi-sheet models would otherwise leave a trail of tens of MB.
                        try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, recursive: true); } catch { }
                    }
                }

                if (batch.Count > 0)
                    FlushChunk(app.Firebase, projectId, by, batch, ref uploaded, ref replaced, failed);
            }
            catch (Exception ex)
            {
                // Per-sheet failures are caught above; this is the whole-run net (temp dir,
                // network) so the user always gets a report instead of silence.
                Logger.Warn("UploadDrawings failed", ex);
                failed.Add("Upload aborted: " + ex.Message);
            }
            finally
            {
                try { if (Directory.Exists(workDir)) Directory.Delete(workDir, recursive: true); } catch { }
            }

            Logger.Info($"UploadDrawings done: uploaded={uploaded} replaced={replaced} failed={failed.Count}");

            var report = new StringBuilder();
            report.Append($"Uploaded {uploaded} new drawing{(uploaded == 1 ? "" : "s")}, " +
                          $"replaced {replaced} existing — {projectName}.");
            if (failed.Count > 0)
            {
                report.Append($"\n\n{failed.Count} sheet{(failed.Count == 1 ? "" : "s")} failed:");
                foreach (string f in failed.Take(5)) report.Append("\n  • ").Append(f);
                if (failed.Count > 5) report.Append($"\n  … and {failed.Count - 5} more (see the Momentum log).");
            }
            TaskDialog.Show("Momentum", report.ToString());
            return Result.Succeeded;
        }

        /// Uploads one size-budgeted batch; appends per-sheet failure messages to the list.
        private static void FlushChunk(FirebaseSync fb, string projectId, string by,
            List<(string FileName, string SheetNumber, byte[] Pdf)> batch,
            ref int uploaded, ref int replaced, List<string> failed)
        {
            FirebaseSync.UploadDrawingsResult res;
            res = Task.Run(() => fb.UploadProjectDrawingsAsync(projectId, by, batch)).GetAwaiter().GetResult();
            if (res.Error != null)
            {
                // Whole-batch failure — report each file so the user sees what
                // they expected instead of a silent partial.
                Logger.Warn($"UploadDrawings: batch of {batch.Count} failed: {res.Error}", null);
                foreach (var p in batch) failed.Add(p.FileName + ": " + res.Error);
                return;
            }
            uploaded += res.Uploaded;
            replaced += res.Replaced;
            if (res.Errors != null) failed.AddRange(res.Errors);
            Logger.Info($"UploadDrawings: batch of {batch.Count} → uploaded {res.Uploaded}, replaced {res.Replaced}, errors {res.Errors?.Count ?? 0}");
        }

        private static string SheetLabel(ViewSheet vs)
        {
            try { return (vs.SheetNumber + " " + vs.Name).Trim(); }
            catch { return "(sheet)"; }
        }

        /// Filesystem-safe: replaces illegal filename characters with '_' and trims
        /// surrounding whitespace and trailing dots.
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Sheet";
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            var clean = sb.ToString().Trim().TrimEnd('.');
            return clean.Length == 0 ? "Sheet" : clean;
        }
    }
}
