/*
 * Reads the active Navisworks NWD on the host thread and turns its clash tests, clash results and
 * groups, and saved viewpoints into coordination data. FingerprintAsync first captures a
 * SourceStamp of the open file. PreviewAsync then walks the file into a counted ImportNode tree
 * that a user can pick from. ExtractAsync reads only the picked keys, plus everything beneath
 * them, into one complete package. BatchHeader and ReadBatchesAsync instead read everything and
 * hand successive batches to a caller callback. Every walk shares a WorkPacer that periodically
 * yields to input and re-verifies the stamp, so a document change partway through stops the
 * reading. A NativeReadCache memoizes models, participants and ancestor property evidence, and its
 * timing metrics are written to AdapterDiagnostics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenvoFen.Companion.Shared;
using Autodesk.Navisworks.Api.Clash;
using NW = Autodesk.Navisworks.Api;
using Clash = Autodesk.Navisworks.Api.Clash;

namespace ZenvoFen.Companion.Navisworks
{
  internal static class NativeDocumentReader
  {
    /// <summary>
    /// Copied into the HostYear field of every package and batch header this class builds.
    /// </summary>
    public const int HostYear = 2026;

    /// <summary>
    /// Mutable state shared by all recursive ScanAsync calls of one preview. Scanned counts every
    /// item visited. Visible counts only clash results, viewpoints and group items. Listed receives
    /// Visible at each pause.
    /// </summary>
    sealed class ScanContext
    {
      public SourceStamp Source;
      public CancellationToken Cancel;
      public WorkPacer Pacer;
      public Action<int> Listed;
      public int Scanned;
      public int Visible;
    }

    /// <summary>
    /// Each walk gets its own pacer, so its timing starts when the walk is created. The pacer reads
    /// the elapsed milliseconds of a stopwatch started here, and 15 and 1000 are passed to it as
    /// its settings.
    /// </summary>
    static WorkPacer NewPacer()
    {
      var watch = Stopwatch.StartNew();
      return new WorkPacer(() => watch.ElapsedMilliseconds, 15, 1000);
    }

    /// <summary>
    /// Completes synchronously. It rejects a missing, disposed, cleared, unsaved or non-.nwd
    /// document with a single message, and reports progress as the single step (1, 1).
    /// </summary>
    public static Task<SourceStamp> FingerprintAsync(CancellationToken cancel, Action<long, long> hashed = null)
    {
      PilotBuild.EnsureValid();
      HostThread.Verify();
      var document = NW.Application.ActiveDocument;
      if (document == null || document.IsDisposed || document.IsClear || string.IsNullOrEmpty(document.FileName) || !string.Equals(Path.GetExtension(document.FileName), ".nwd", StringComparison.OrdinalIgnoreCase))
        throw new InvalidOperationException("Open the coordinator's NWD in Navisworks first.");
      // Cancellation is checked only after the document checks, so a missing document reports the
      // document error even when cancellation was requested.
      cancel.ThrowIfCancellationRequested();
      var version = document.DocumentInfo.Value.FileVersionGuid.ToString("D");
      // The stamp records the saved file-version guid, the live generation, the geometry revision,
      // the source guid and the units. Later Verify calls compare the live document against these
      // values.
      var generation = LiveDocumentState.Capture(document);
      var source = new SourceStamp
      {
        Document = document,
        Path = document.FileName,
        SavedVersion = version,
        Generation = generation,
        GeometryRevision = LiveDocumentState.GeometryRevision,
        SourceGuid = document.DocumentInfo.Value.SourceGuid.ToString("D"),
        Units = document.Units.ToString()
      };
      source.Verify();
      if (hashed != null) hashed(1, 1);
      return Task.FromResult(source);
    }

    // The publisher and author recorded in the NWD's publish properties.
    public static void ReadPublishLabels(NW.Document document, out string publisher, out string author)
    {
      // Both outputs are set to null before anything is read. A missing document, zero models,
      // absent publish properties or a thrown exception therefore all leave them null. Only the
      // first model's publish properties are consulted, and exceptions are recorded under "labels"
      // rather than rethrown.
      HostThread.Verify();
      publisher = null;
      author = null;
      try
      {
        if (document == null || document.IsDisposed || document.Models.Count == 0) return;
        var properties = document.Models[0].PublishProperties;
        if (properties == null) return;
        publisher = properties.Publisher;
        author = properties.Author;
      }
      catch (Exception e)
      {
        AdapterDiagnostics.Record("labels", e.GetType().Name + ": " + e.Message);
      }
    }

    /// <summary>
    /// Fingerprints the document, then scans each clash test and then each saved viewpoint at depth
    /// 0. One ScanContext spans both sets, so the item limits and counters cover the whole file.
    /// Items for which ScanAsync returns null are left out of the tree.
    /// </summary>
    public static async Task<PreviewData> PreviewAsync(CancellationToken cancel, Action<long, long> hashed = null, Action<int> listed = null)
    {
      var source = await FingerprintAsync(cancel, hashed);
      var preview = new PreviewData { Source = source };
      var walk = new ScanContext { Source = source, Cancel = cancel, Pacer = NewPacer(), Listed = listed };
      foreach (NW.SavedItem test in source.Document.GetClash().TestsData.Tests)
      {
        ImportNode node = await ScanAsync(test, walk, 0);
        if (node != null) preview.Nodes.Add(node);
      }
      foreach (NW.SavedItem view in source.Document.SavedViewpoints.Value)
      {
        ImportNode node = await ScanAsync(view, walk, 0);
        if (node != null) preview.Nodes.Add(node);
      }
      // The preview total is the sum of the top-level node counts, each of which already includes
      // its descendants.
      preview.Count = preview.Nodes.Sum(n => n.Count);
      // Checked again after the walk, so a preview is only returned if it still matches the
      // stamped file.
      source.Verify();
      return preview;
    }

    /// <summary>
    /// Yields to input first, then honours cancellation and confirms the code is back on the host
    /// thread. The value returned by pacer.Resume chooses between a full stamp Verify and the
    /// document-only VerifyDocument check.
    /// </summary>
    static async Task PauseAsync(WorkPacer pacer, SourceStamp source, CancellationToken cancel)
    {
      await HostThread.YieldToInputAsync();
      cancel.ThrowIfCancellationRequested();
      HostThread.Verify();
      if (pacer.Resume()) source.Verify();
      else source.VerifyDocument();
    }

    /// <summary>
    /// Returns null for anything that is not a clash result, viewpoint or group item. Clashes and
    /// viewpoints count 1, and tests and folders count the sum of their children. Example: a test
    /// holding one result group of two clashes plus one loose clash gives the group 1+2=3 and the
    /// test 3+1=4.
    /// </summary>
    static async Task<ImportNode> ScanAsync(NW.SavedItem item, ScanContext walk, int depth)
    {
      HostThread.Verify();
      walk.Cancel.ThrowIfCancellationRequested();
      if (depth > 64) // an impossible shape, not a size limit; nothing is counted toward elements or size
        throw new InvalidOperationException("The clash folders in this file are nested deeper than Momentum can read (64 levels).");
      // Every visited item counts here, including those that return null, so a large number of
      // ignored items can also trip the 100000 limit.
      if (++walk.Scanned > 100000)
        throw new InvalidOperationException("This model is too large for the optional selection tree. Return to clashes and choose Read now or Try again to read it automatically in batches.");
      // Before pausing, the pacer's listener is told how many visible items have been found so
      // far.
      if (walk.Pacer.ShouldYield)
      {
        // Give with the schedule, stay in step with Navisworks, and prove we are reading the same file.
        if (walk.Listed != null) walk.Listed(walk.Visible);
        await PauseAsync(walk.Pacer, walk.Source, walk.Cancel);
      }
      // Only item kinds that become tree nodes count toward the 25000 visible limit.
      if (item is Clash.ClashResult || item is NW.SavedViewpoint || item is NW.GroupItem)
        if (++walk.Visible > 25000)
          throw new InvalidOperationException("This model is too large for the optional selection tree. Return to clashes and choose Read now or Try again to read it automatically in batches.");
      if (item is Clash.ClashResult)
        return new ImportNode { Key = Key(item), Kind = "Clash", Name = ImportPolicy.Limit(item.DisplayName, 1024), Count = 1 };
      if (item is NW.SavedViewpoint)
        return new ImportNode { Key = Key(item), Kind = "Viewpoint", Name = ImportPolicy.Limit(item.DisplayName, 1024), Count = 1 };
      if (item is NW.GroupItem group)
      {
        // ClashTest is tested before ClashResultGroup, and any other group item becomes a Folder.
        var kind = item is Clash.ClashTest ? "Test" : item is Clash.ClashResultGroup ? "Group" : "Folder";
        var node = new ImportNode { Key = Key(item), Kind = kind, Name = ImportPolicy.Limit(item.DisplayName, 1024) };
        // Only result groups count themselves, because the extraction walks emit an issue row of
        // kind Group for each of them. Tests and folders emit no row.
        if (item is Clash.ClashResultGroup) node.Count = 1;
        foreach (NW.SavedItem child in group.Children)
        {
          ImportNode childNode = await ScanAsync(child, walk, depth + 1);
          if (childNode == null) continue;
          node.Count += childNode.Count;
          node.Children.Add(childNode);
        }
        return node;
      }
      return null;
    }

    /// <summary>
    /// Builds a kind prefix and the guid in "D" format, for example "clash:" followed by the
    /// hyphenated guid. Group items that are neither tests nor result groups get "folder". These
    /// keys are what the preview's selected set holds and what batch reading uses to reject
    /// duplicates.
    /// </summary>
    public static string Key(NW.SavedItem item)
    {
      var kind = item is Clash.ClashTest ? "test" : item is Clash.ClashResultGroup ? "group" :
        item is Clash.ClashResult ? "clash" : item is NW.SavedViewpoint ? "view" : "folder";
      // An empty guid throws, because every item without an identity would otherwise share the
      // same key.
      if (item.Guid == Guid.Empty) throw new InvalidOperationException("A clash in this file has no identity, so it cannot be read safely.");
      return kind + ":" + item.Guid.ToString("D");
    }

    /// <summary>
    /// Builds the header that every batch copies. It is marked incomplete and Automatic, and
    /// project and supplier are limited to 200 characters.
    /// </summary>
    public static CoordinationPackage BatchHeader(SourceStamp source, string project, string supplier)
    {
      HostThread.Verify(); source.Verify();
      var header = new CoordinationPackage
      { FileName = source.Path, SourceKind = "NavisworksLive", CaptureProfile = "ClashListV2",
        SourceGuid = source.SourceGuid, SourceFileVersion = source.SavedVersion,
        SourceGeometryRevision = source.GeometryRevision, SourceUnits = source.Units,
        HostYear = HostYear, ImportedUtc = DateTime.UtcNow.ToString("o"),
        ProjectName = ImportPolicy.Limit(project, 200), SupplierName = ImportPolicy.Limit(supplier, 200),
        Complete = false, ImportMode = "Automatic" };
      foreach (NW.Model model in source.Document.Models)
      {
        // The count is checked before each add, so the 257th model throws.
        if (header.Models.Count >= 256) throw new InvalidOperationException("This file has more than 256 source models, more than Momentum can identify in one reading.");
        header.Models.Add(ReadModel(model, source.Document));
      }
      source.Verify();
      return header;
    }

    /// <summary>
    /// Walks tests and then viewpoints into chunks built from copies of the header. Each chunk is
    /// flushed to accept when full, and once more at the end. The cache is seeded with the header's
    /// models. The finally block logs the metrics as complete or interrupted whether the walk
    /// succeeds or throws.
    /// </summary>
    public static async Task<BatchReadSummary> ReadBatchesAsync(SourceStamp source, CoordinationPackage header,
      Func<CoordinationPackage, int, Task> accept, CancellationToken cancellation, Action<int, int> progress)
    {
      HostThread.Verify(); source.Verify();
      var walk = new BatchWalk { Source = source, Header = header, Accept = accept, Cancel = cancellation, Progress = progress, Cache = new NativeReadCache(header.Models) };
      // Must run before the walk, because ReadBatchItemAsync writes into walk.Chunk.
      walk.NewChunk();
      var complete = false;
      try
      {
        foreach (NW.SavedItem test in source.Document.GetClash().TestsData.Tests)
          await ReadBatchItemAsync(test, null, null, "", walk, 0);
        foreach (NW.SavedItem view in source.Document.SavedViewpoints.Value)
          await ReadBatchItemAsync(view, null, null, "", walk, 0);
        await FlushBatchAsync(walk);
        source.Verify();
        // A reading that finished under an outstanding cancellation is an unknown state, so it is not
        // reported as read.
        cancellation.ThrowIfCancellationRequested();
        // The final progress report carries the totals after the last flush.
        progress?.Invoke(walk.Summary.Total, walk.Summary.BatchCount);
        complete = true;
        return walk.Summary;
      }
      finally { AdapterDiagnostics.Record("read performance", walk.Cache.Metrics.Summary(complete ? "native walk complete" : "interrupted")); }
    }

    /// <summary>
    /// Recursive reader for batch mode. The test parameter tracks the nearest enclosing ClashTest,
    /// parentId is the key of the calling item, and groupPath holds the enclosing result-group
    /// names, reset at each test.
    /// </summary>
    static async Task ReadBatchItemAsync(NW.SavedItem item, Clash.ClashTest test, string parentId, string groupPath, BatchWalk walk, int depth)
    {
      HostThread.Verify(); walk.Cancel.ThrowIfCancellationRequested();
      if (depth > 64) throw new InvalidOperationException("The clash folders in this file are nested deeper than Momentum can identify safely (64 levels). No records were cut short.");
      if (walk.Pacer.ShouldYield)
      {
        // The reading proves it is still the same file while it is walking, so a change partway
        // through never produces a mixture of two versions of a model.
        if (walk.Cache.Metrics.ElapsedSeconds >= walk.NextTimingLog)
        {
          walk.NextTimingLog = walk.Cache.Metrics.ElapsedSeconds + 30;
          AdapterDiagnostics.Record("read performance", walk.Cache.Metrics.Summary("in progress"));
        }
        walk.Progress?.Invoke(walk.Summary.Total, walk.Summary.BatchCount);
        await PauseAsync(walk.Pacer, walk.Source, walk.Cancel);
      }
      // Other item kinds are skipped before Key is called, so their identity is never required.
      if (!(item is NW.GroupItem) && !(item is Clash.IClashResult) && !(item is NW.SavedViewpoint)) return;
      var key = Key(item);
      if (item is Clash.ClashTest clashTest) { test = clashTest; groupPath = ""; }
      if (item is Clash.IClashResult || item is NW.SavedViewpoint)
      {
        // SourceIds lives on the summary, not the chunk, so a duplicate is caught across the whole
        // reading even when the two copies land in different batches.
        if (!walk.Summary.SourceIds.Add(key))
          throw new InvalidOperationException("Two clashes or viewpoints in this NWD share the same identity. Momentum stopped without replacing the previous complete reading.");
        var issue = ReadMeasuredIssue(item, test, parentId, groupPath, walk.Chunk);
        walk.Chunk.Package.Issues.Add(issue);
        if (issue.Kind == "Viewpoint")
          walk.Chunk.Warn("Saved viewpoints carry a camera and comments only. They have no clash location or elements.");
        // The issue is added before the limit test, so the issue that reaches
        // BatchLimits.MaxIssues or the 2097152 running lower bound goes into the chunk being
        // flushed.
        walk.Chunk.LowerBound += ImportPolicy.LowerBound(issue);
        walk.Summary.Total++;
        if (walk.Chunk.Package.Issues.Count >= BatchLimits.MaxIssues || walk.Chunk.LowerBound >= 2097152L)
          await FlushBatchAsync(walk);
      }
      // A result group's own row is emitted above before its children are read, so the group row
      // precedes its clashes. The children receive this item's key as parentId.
      if (item is NW.GroupItem group)
      {
        // Only result groups extend the path. Example: group "A" containing group "B" gives B's
        // children the path "A / B", while tests and folders pass the path through unchanged.
        var childPath = item is Clash.ClashResultGroup ? (string.IsNullOrEmpty(groupPath) ? item.DisplayName : groupPath + " / " + item.DisplayName) : groupPath;
        foreach (NW.SavedItem child in group.Children) await ReadBatchItemAsync(child, test, key, childPath, walk, depth + 1);
      }
    }

    // Packaging a batch, checking the file, and sending each batch alternate with the walk rather than
    // waiting until everything is done. A finished batch never crosses into the next one.
    static async Task FlushBatchAsync(BatchWalk walk)
    {
      // An empty chunk is a no-op, so the final flush after a flush triggered by a limit sends
      // nothing.
      if (walk.Chunk.Package.Issues.Count == 0) return;
      walk.Source.Verify(); walk.Cancel.ThrowIfCancellationRequested();
      var candidate = walk.Chunk.Package;
      var serializeStarted = NativeReadMetrics.Now;
      List<CoordinationPackage> batches;
      // Batch preparation runs on the thread pool. The finally block records serialization time
      // and switches back to the host thread even on failure, before the Verify calls that need
      // it.
      try { batches = await Task.Run(() => ImportPolicy.PrepareBatches(candidate), walk.Cancel); }
      finally { walk.Cache.Metrics.SerializationTicks += NativeReadMetrics.Now - serializeStarted; await HostThread.SwitchTo(); }
      walk.Source.Verify(); walk.Cancel.ThrowIfCancellationRequested();
      // PrepareBatches may return several batches. Each one is passed with the current BatchCount
      // as its index, and the count rises only after accept returns and the file is re-verified,
      // so on failure it equals the batches fully accepted.
      foreach (var batch in batches)
      {
        var transferStarted = NativeReadMetrics.Now;
        try { await walk.Accept(batch, walk.Summary.BatchCount); }
        finally { walk.Cache.Metrics.TransferTicks += NativeReadMetrics.Now - transferStarted; }
        await HostThread.SwitchTo(); walk.Source.Verify(); walk.Cancel.ThrowIfCancellationRequested();
        walk.Summary.BatchCount++;
        walk.Progress?.Invoke(walk.Summary.Total, walk.Summary.BatchCount);
      }
      // A fresh chunk is started only after every batch is sent, so no issue is carried into the
      // next batch.
      walk.NewChunk();
    }

    /// <summary>
    /// State of one batched reading. Cache, Pacer and Summary outlive individual chunks, so models
    /// and participants found for one batch are reused in the next. NewChunk gives each chunk a
    /// fresh BatchCopy of the header and a zero lower bound.
    /// </summary>
    sealed class BatchWalk
    {
      public SourceStamp Source; public CoordinationPackage Header; public ExtractionContext Chunk;
      public NativeReadCache Cache;
      public Func<CoordinationPackage, int, Task> Accept; public Action<int, int> Progress;
      public CancellationToken Cancel;
      public double NextTimingLog = 30d;
      public readonly WorkPacer Pacer = NewPacer();
      public readonly BatchReadSummary Summary = new BatchReadSummary();
      public void NewChunk() { Chunk = new ExtractionContext(Source, ImportPolicy.BatchCopy(Header), Cache) { Pacer = Pacer }; }
    }

    /// <summary>
    /// The package being filled, plus the running sum of ImportPolicy.LowerBound for its issues.
    /// Without an explicit cache, the context builds one seeded with the package's current models.
    /// </summary>
    sealed class ExtractionContext
    {
      public SourceStamp Source;
      public CoordinationPackage Package;
      public readonly NativeReadCache Cache;
      public WorkPacer Pacer;
      public long LowerBound;
      public ExtractionContext(SourceStamp source, CoordinationPackage package, NativeReadCache cache = null) { Source = source; Package = package; Cache = cache ?? new NativeReadCache(package.Models); }
      /// <summary>
      /// Warnings are de-duplicated by exact text and capped at 100 distinct entries; later ones
      /// are dropped.
      /// </summary>
      public void Warn(string warning)
      {
        if (Package.Warnings.Count < 100 && !Package.Warnings.Contains(warning)) Package.Warnings.Add(warning);
      }
    }

    /// <summary>
    /// Reads the items whose keys are in selected, and everything below them, into one package
    /// marked Complete. ImportMode records whether the caller ran it automatically. Project and
    /// supplier must be non-blank and are trimmed before being limited.
    /// </summary>
    public static async Task<CoordinationPackage> ExtractAsync(PreviewData preview, HashSet<string> selected,
      string project, string supplier, CancellationToken cancel, Action<int> progress, bool automatic = false)
    {
      if (string.IsNullOrWhiteSpace(project) || string.IsNullOrWhiteSpace(supplier)) throw new InvalidOperationException("Enter the project and the source firm first.");
      SourceStamp source = preview.Source;
      source.Verify();
      var package = new CoordinationPackage
      {
        FileName = source.Path, SourceKind = "NavisworksLive", CaptureProfile = "ClashListV2", SourceGuid = source.SourceGuid,
        SourceFileVersion = source.SavedVersion, SourceGeometryRevision = source.GeometryRevision, SourceUnits = source.Units,
        HostYear = HostYear, ImportedUtc = DateTime.UtcNow.ToString("o"),
        ProjectName = ImportPolicy.Limit(project.Trim(), 200), SupplierName = ImportPolicy.Limit(supplier.Trim(), 200),
        Complete = true, ImportMode = automatic ? "Automatic" : "Selected"
      };
      var context = new ExtractionContext(source, package) { Pacer = NewPacer() };
      // Models are read before any item so that package.Models starts with every model in the
      // file, each capped at 256.
      foreach (NW.Model model in source.Document.Models)
      {
        if (package.Models.Count >= 256) throw new InvalidOperationException("This file has more than 256 models, more than Momentum can read.");
        package.Models.Add(ReadModel(model, source.Document));
      }
      // The publisher's model identities are known to the cache before a single item is read, so a
      // shared model is mapped once, keyed by its identity plus where it sits in the hierarchy, and never
      // re-examined as the walk meets each of its items.
      foreach (var known in package.Models) context.Cache.AddModel(known);
      // Models registered up front are counted as reads, so later participant lookups that hit
      // them show up as ModelHits.
      context.Cache.Metrics.ModelReads = context.Cache.Models.Count;
      // Tests come before viewpoints, matching the order used by the preview and batch walks.
      IEnumerable<NW.SavedItem> sequence = source.Document.GetClash().TestsData.Tests.Cast<NW.SavedItem>().Concat(source.Document.SavedViewpoints.Value.Cast<NW.SavedItem>());
      foreach (NW.SavedItem item in sequence)
        await ExtractItemAsync(item, false, null, null, "", context, selected, cancel, progress, 0);
      progress?.Invoke(package.Issues.Count);
      source.Verify();
      // The viewpoint warning is added once after the walk rather than per viewpoint.
      if (package.Issues.Any(i => i.Kind == "Viewpoint"))
        package.Warnings.Add("Saved viewpoints carry a camera and comments only. They have no clash location or elements.");
      // Finalize and ValidateImport run on the thread pool. The finally block returns to the host
      // thread even if either throws.
      try { await Task.Run(() => { LiveSnapshotIdentity.Finalize(package); ImportPolicy.ValidateImport(package); }, cancel); }
      finally { await HostThread.SwitchTo(); }
      source.Verify();
      // The package Id, SourceVersion and issue ids are copied onto the stamp only after
      // finalizing and validation have succeeded and the file has been verified once more.
      source.Hash = package.Id; source.Version = package.SourceVersion;
      source.IssueIds = new HashSet<string>(package.Issues.Select(issue => issue.Id), StringComparer.Ordinal);
      AdapterDiagnostics.Record("read performance", context.Cache.Metrics.Summary("selected walk complete"));
      return package;
    }

    /// <summary>
    /// inherited becomes true below a selected item, so selecting a test or group includes
    /// everything beneath it. Unselected groups are still walked so that selected descendants are
    /// found.
    /// </summary>
    static async Task ExtractItemAsync(NW.SavedItem item, bool inherited, Clash.ClashTest test, string parentId, string groupPath,
      ExtractionContext context, HashSet<string> selected, CancellationToken cancel, Action<int> progress, int depth)
    {
      HostThread.Verify(); cancel.ThrowIfCancellationRequested();
      if (depth > 64) // an impossible shape, not a size limit; nothing is counted toward elements or size
        throw new InvalidOperationException("The clash folders in this file are nested deeper than Momentum can read (64 levels).");
      if (!(item is NW.GroupItem) && !(item is Clash.IClashResult) && !(item is NW.SavedViewpoint)) return;
      var key = Key(item);
      var include = inherited || selected.Contains(key);
      if (item is Clash.ClashTest clashTest) { test = clashTest; groupPath = ""; }
      if (context.Pacer.ShouldYield)
      {
        progress?.Invoke(context.Package.Issues.Count);
        await PauseAsync(context.Pacer, context.Source, cancel);
      }
      // The 5000 issue limit is checked before adding, so the 5001st chosen issue throws. The size
      // limit is checked after adding and raises ImportTooLargeException once the running lower
      // bound exceeds 25096192.
      if (include && (item is Clash.IClashResult || item is NW.SavedViewpoint))
      {
        if (context.Package.Issues.Count >= 5000)
          throw new InvalidOperationException("More than 5,000 clashes were chosen. Choose fewer tests, groups or viewpoints.");
        var issue = ReadMeasuredIssue(item, test, parentId, groupPath, context);
        context.Package.Issues.Add(issue);
        context.LowerBound += ImportPolicy.LowerBound(issue);
        if (context.LowerBound > 25096192L)
          throw new ImportTooLargeException();
      }
      if (item is NW.GroupItem group)
      {
        var childPath = item is Clash.ClashResultGroup ? (string.IsNullOrEmpty(groupPath) ? item.DisplayName : groupPath + " / " + item.DisplayName) : groupPath;
        foreach (NW.SavedItem child in group.Children)
          await ExtractItemAsync(child, include, test, key, childPath, context, selected, cancel, progress, depth + 1);
      }
    }

    /// <summary>
    /// Rows counts only reads that succeed. The elapsed time is added in the finally block, so
    /// failed reads are still timed.
    /// </summary>
    static CoordinationIssue ReadMeasuredIssue(NW.SavedItem item, Clash.ClashTest test, string parentId, string groupPath, ExtractionContext context)
    {
      var started = NativeReadMetrics.Now;
      try
      {
        var issue = ReadIssue(item, test, parentId, groupPath, context);
        context.Cache.Metrics.Rows++;
        return issue;
      }
      finally { context.Cache.Metrics.NativeTicks += NativeReadMetrics.Now - started; }
    }

    /// <summary>
    /// SourceId and NativeKey both hold the item key. Kind becomes Group for result groups and
    /// Clash for clash results, and anything else reaching here is a viewpoint. Comments are read
    /// for every kind.
    /// </summary>
    static CoordinationIssue ReadIssue(NW.SavedItem item, Clash.ClashTest test, string parentId, string groupPath, ExtractionContext context)
    {
      var key = Key(item);
      var issue = new CoordinationIssue
      {
        Id = new string('0', 64), PackageId = new string('0', 64), SourceId = key, NativeKey = key,
        Title = ImportPolicy.Limit(item.DisplayName, 1024), TestName = ImportPolicy.Limit(test?.DisplayName, 1024),
        SourceTestId = test == null ? null : Key(test), SourceParentId = parentId, GroupPath = ImportPolicy.Limit(groupPath, 2048),
        Kind = item is Clash.ClashResultGroup ? "Group" : (item is Clash.ClashResult ? "Clash" : "Viewpoint"),
        OriginalNotes = ReadComments(item.Comments)
      };
      // Clash results and result groups both take status, assignee and center location. The
      // assignee falls back to an empty string when none is set.
      if (item is Clash.IClashResult result)
      {
        issue.OriginalStatus = result.Status.ToString();
        issue.SourceAssignee = result.AssignedTo == null ? "" : ImportPolicy.Limit(result.AssignedTo.DisplayName, 1024);
        issue.SourceAssigneeId = result.AssignedTo == null ? "" : ImportPolicy.Limit(result.AssignedTo.InternalId, 1024);
        issue.Location = ReadPoint(result.Center, context.Source.Units);
        // The camera for a clash is not read here; it is deferred.
        issue.CameraDeferred = true;
        // Only individual clashes have two elements. A group gets a warning instead of
        // participants.
        if (item is Clash.ClashResult clash)
        {
          AddParticipant(issue, clash.Item1, context);
          AddParticipant(issue, clash.Item2, context);
        }
        else context.Warn("Clash groups carry their name and comments. The elements are on the clashes inside each group.");
      }
      else if (item is NW.SavedViewpoint view)
      {
        // Viewpoints have no status, so a fixed text is recorded, and their camera is read
        // immediately.
        issue.OriginalStatus = "Not supplied";
        issue.Camera = ReadCamera(view.Viewpoint, context.Source.Units);
        context.Cache.Metrics.SavedViewCameras++;
      }
      return issue;
    }

    /// <summary>
    /// A null element means it is no longer in the file. It is warned about and skipped, so a clash
    /// can carry zero, one or two participants.
    /// </summary>
    static void AddParticipant(CoordinationIssue issue, NW.ModelItem item, ExtractionContext context)
    { if (item == null) context.Warn("Some clash elements are no longer in this NWD."); else issue.Participants.Add(ReadParticipant(item, context)); }

    // A shared element is identified once and then reused, rather than being examined again for every
    // row. Warnings travel with the cached result, so a warning is preserved whether an element was
    // reached fresh or out of the cache.
    static ElementReference ReadParticipant(NW.ModelItem item, ExtractionContext context)
    {
      // The cache key is the element's index path in the model tree, joined with dots. An index
      // path of 0, 3, 7 gives "path:0.3.7", so identity follows position rather than instance
      // guid.
      var path = "path:" + string.Join(".", context.Source.Document.Models.CreateIndexPath(item));
      if (context.Cache.Participants.TryGet(path, out NativeParticipantEvidence cached))
      {
        context.Cache.Metrics.ParticipantHits++;
        foreach (var warning in cached.Warnings) context.Warn(warning);
        // On a hit the element's model is also re-added to this package. In batch mode the cache
        // outlives the chunk, so a new chunk's package may not yet list that model.
        if (cached.Element.SourceModelId != null && context.Cache.Models.TryGetValue(cached.Element.SourceModelId, out var known)) EnsureModel(context.Package, known);
        return cached.Element;
      }
      context.Cache.Metrics.ParticipantReads++;
      var started = NativeReadMetrics.Now;
      try { return ReadParticipantEvidence(item, path, context); }
      finally { context.Cache.Metrics.EvidenceTicks += NativeReadMetrics.Now - started; }
    }

    /// <summary>
    /// Walks AncestorsAndSelf from the element upward, feeding each ancestor's properties into
    /// ElementEvidence until it reports Full. The model is taken from the first ancestor that has
    /// one. Each warning goes both onto the retained cache entry and into the package, so a later
    /// cache hit replays it.
    /// </summary>
    static ElementReference ReadParticipantEvidence(NW.ModelItem item, string path, ExtractionContext context)
    {
      var element = new ElementReference
      {
        NativeKey = path,
        NativeInstanceGuid = item.InstanceGuid == Guid.Empty ? null : item.InstanceGuid.ToString("D"),
        DisplayName = ImportPolicy.Limit(item.DisplayName, 1024)
      };
      var retained = new NativeParticipantEvidence { Element = element };
      Action<string> warn = message => { retained.Warnings.Add(message); context.Warn(message); };

      NW.Model model = null;
      var seenFullAncestor = false;
      var evidence = new ElementEvidence(element);
      foreach (NW.ModelItem current in item.AncestorsAndSelf)
      {
        // Stopping here, before the next ancestor is read, is what seenFullAncestor tells Finish.
        if (evidence.Full) { seenFullAncestor = true; break; }
        if (model == null && current.HasModel) model = current.Model;
        var ancestorPath = "path:" + string.Join(".", context.Source.Document.Models.CreateIndexPath(current));
        evidence.BeginAncestor(ancestorPath);
        ReadAncestorEvidence(current, ancestorPath, evidence, context.Cache);
      }
      evidence.Finish(seenFullAncestor);
      var incomplete = evidence.Incomplete;
      var limited = evidence.Limited;
      // At most one of these two warnings is raised. The depth warning takes precedence over the
      // ambiguity warning.
      if (incomplete && evidence.HasOwners) warn("Some elements sit deeper in the NWD than Momentum reads. They stay unmatched; nothing is guessed.");
      else if (element.IdentityStatus == "Ambiguous") warn("Some elements carry conflicting Revit identities in the NWD. They stay unmatched; nothing is guessed.");

      if (model != null)
      {
        // The model id uses the same guid-plus-hierarchy hash as the models registered up front,
        // so those entries are found rather than read again.
        SourceModel source = ReadModelCached(model, context);
        element.SourceModelId = source.Id;
        element.SourceModelName = source.DisplayName;
        EnsureModel(context.Package, source);
      }
      if (limited && !incomplete) warn("Some elements have more properties than Momentum keeps. Their Revit identity is kept.");
      if (element.SourceModelId == null) warn("Some elements do not say which model they belong to, so they stay unmatched in Revit.");
      // The entry is stored after all warnings are collected, so a cache hit replays the full set.
      // Its byte estimate is passed to the cache.
      context.Cache.Participants.Put(path, retained, retained.Bytes);
      return element;
    }

    /// <summary>
    /// Per-ancestor property evidence, keyed by the ancestor's index path. A hit replays the cached
    /// values into the evidence. A miss reads every wanted property, applies it and remembers it.
    /// </summary>
    static void ReadAncestorEvidence(NW.ModelItem ancestor, string path, ElementEvidence evidence, NativeReadCache cache)
    {
      if (cache.Ancestors.TryGet(path, out NativeAncestorEvidence cached))
      {
        cache.Metrics.AncestorHits++;
        cached.Apply(evidence);
        return;
      }
      cache.Metrics.AncestorReads++;
      var started = NativeReadMetrics.Now;
      cached = new NativeAncestorEvidence();
      try
      {
        foreach (NW.PropertyCategory category in ancestor.PropertyCategories)
        {
          var categoryName = category.Name; var categoryDisplay = category.DisplayName;
          // revit is true only for the element-id value property inside the RevitElementId
          // category.
          var revitCategory = categoryName == NW.PropertyCategoryNames.RevitElementId;
          foreach (NW.DataProperty property in category.Properties)
          {
            var propertyName = property.Name; var propertyDisplay = property.DisplayName;
            var revit = revitCategory && propertyName == NW.DataPropertyNames.RevitElementIdValue;
            if (!ElementEvidence.Wants(categoryName, categoryDisplay, propertyName, propertyDisplay, revit)) continue;
            // ReadValue returns null for unsupported value types, and that null is still passed on
            // as the value.
            var value = new NativePropertyValue(categoryName, categoryDisplay, propertyName, propertyDisplay, ReadValue(property.Value), revit);
            value.Apply(evidence);
            cached.Remember(value);
          }
        }
        // Only complete results are cached, so an ancestor whose evidence was incomplete is read
        // again the next time it is reached.
        if (cached.Complete) cache.Ancestors.Put(path, cached, cached.Bytes);
      }
      finally { cache.Metrics.PropertyTicks += NativeReadMetrics.Now - started; }
    }

    /// <summary>
    /// Uses the same id formula as the public ReadModel, so models registered before the walk
    /// produce hits. A model's guid and hierarchy path "0" hash "guid|0".
    /// </summary>
    static SourceModel ReadModelCached(NW.Model model, ExtractionContext context)
    {
      var guid = model.Guid.ToString("D");
      var hierarchy = string.Join(".", context.Source.Document.Models.CreateIndexPath(model.RootItem));
      // The model's identity AND where it sits in the hierarchy both locate it, so the cache is never
      // wrong about which node a model referenced and the same model referenced twice is still one model.
      var id = "model:" + ImportPolicy.Hash(guid + "|" + hierarchy);
      if (context.Cache.Models.TryGetValue(id, out SourceModel cached)) { context.Cache.Metrics.ModelHits++; return cached; }
      var source = ReadModel(model, guid, id);
      context.Cache.AddModel(source);
      context.Cache.Metrics.ModelReads++;
      return source;
    }

    /// <summary>
    /// A linear scan by Id prevents duplicates. The 256-model limit is checked only when a new
    /// model would be added.
    /// </summary>
    static void EnsureModel(CoordinationPackage package, SourceModel source)
    {
      if (package.Models.Any(m => m.Id == source.Id)) return;
      if (package.Models.Count >= 256) throw new InvalidOperationException("This file has more than 256 models, more than Momentum can read.");
      package.Models.Add(source);
    }

    /// <summary>
    /// Computes the hierarchy path and guid-based id, then delegates to the overload that fills in
    /// the fields.
    /// </summary>
    public static SourceModel ReadModel(NW.Model model, NW.Document document)
    {
      var hierarchy = string.Join(".", document.Models.CreateIndexPath(model.RootItem));
      var guid = model.Guid.ToString("D");
      return ReadModel(model, guid, "model:" + ImportPolicy.Hash(guid + "|" + hierarchy));
    }

    /// <summary>
    /// DisplayName falls back from the root item's name, to the file name of SourceFileName, to the
    /// file name of model.FileName.
    /// </summary>
    static SourceModel ReadModel(NW.Model model, string guid, string id)
    {
      var sourceName = model.SourceFileName;
      var rootName = model.RootItem == null ? null : model.RootItem.DisplayName;
      var source = new SourceModel
      {
        Id = id,
        ModelGuid = guid,
        FileName = ImportPolicy.Limit(model.FileName, 2048),
        SourceFileName = ImportPolicy.Limit(sourceName, 2048),
        DisplayName = ImportPolicy.Limit(rootName ?? Path.GetFileName(sourceName ?? model.FileName), 1024),
        Units = model.Units.ToString()
      };
      NW.Transform3D transform = model.Transform;
      // Stored as a row-major 3x4 matrix: each row holds three linear entries followed by that
      // row's translation component.
      source.Transform = new[]
      {
        transform.Linear.Get(0,0), transform.Linear.Get(0,1), transform.Linear.Get(0,2), transform.Translation.X,
        transform.Linear.Get(1,0), transform.Linear.Get(1,1), transform.Linear.Get(1,2), transform.Translation.Y,
        transform.Linear.Get(2,0), transform.Linear.Get(2,1), transform.Linear.Get(2,2), transform.Translation.Z
      };
      return source;
    }

    /// <summary>
    /// Each comment becomes one line with a UTC ISO-8601 timestamp, author, status, numeric id and
    /// body, and the lines are joined by newlines. An empty collection gives an empty string.
    /// </summary>
    static string ReadComments(NW.CommentCollection comments)
    {
      var values = new List<string>();
      var total = 0;
      foreach (NW.Comment comment in comments)
      {
        var author = comment.Author;
        var note = "[" + comment.CreationDate.ToUniversalTime().ToString("o") + "] " + author + " (" + comment.Status + ", source comment " + comment.Id.ToString(CultureInfo.InvariantCulture) + "): " + comment.Body;
        total += note.Length;
        // The running total counts note characters only, not separators. Exceeding 32768 throws
        // rather than truncating any note.
        if (total > 32768) throw new InvalidOperationException("A clash has more than 32 KiB of coordinator comments, more than Momentum can read. Nothing was cut short.");
        values.Add(note);
      }
      return string.Join(Environment.NewLine, values);
    }

    /// <summary>
    /// The first matching type wins, with identifier strings preferred over display strings.
    /// Integers use the invariant culture. Every other value type returns null.
    /// </summary>
    static string ReadValue(NW.VariantData value)
    {
      if (value.IsIdentifierString) return value.ToIdentifierString();
      if (value.IsDisplayString) return value.ToDisplayString();
      if (value.IsInt64) return value.ToInt64().ToString(CultureInfo.InvariantCulture);
      if (value.IsInt32) return value.ToInt32().ToString(CultureInfo.InvariantCulture);
      if (value.IsNamedConstant) return value.ToNamedConstant().Name;
      return null;
    }

    internal static PointData ReadPoint(NW.Point3D point, string units)
    {
      if (point == null) return null;
      // Units come from the stamp passed in, not from the model, and the transform-verified flag
      // is always false here.
      return new PointData { X = point.X, Y = point.Y, Z = point.Z, Units = units, RevitTransformVerified = false };
    }

    /// <summary>
    /// Returns null when there is no viewpoint. Position is copied as three coordinates and
    /// rotation as its four components A to D, in the given units.
    /// </summary>
    internal static CameraData ReadCamera(NW.Viewpoint view, string units)
    {
      if (view == null) return null;
      NW.Rotation3D rotation = view.Rotation;
      return new CameraData
      {
        Projection = view.Projection.ToString(),
        Position = new[] { view.Position.X, view.Position.Y, view.Position.Z },
        Rotation = new[] { rotation.A, rotation.B, rotation.C, rotation.D },
        HeightField = view.HeightField,
        AspectRatio = view.AspectRatio,
        Units = units
      };
    }
  }
}
