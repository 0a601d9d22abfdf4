/*
 * Gathers property evidence for one element level by level up its ancestors, paces long work into
 * short time slices, abandons awaited work on cancellation, orders text with numbers by value, and
 * tracks the open Navisworks document. LiveDocumentState subscribes to the document's events and
 * turns them into a LiveReadEpoch generation and a geometry revision string. Readers capture these
 * before reading and compare them afterwards with Matches and CanReadSavedGeometry. Changing
 * events open a named part and changed events close it, so Capture throws while any part is open,
 * and state changes end in Notice, which raises Invalidated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using ZenvoFen.Companion.Shared;
using WinForms = System.Windows.Forms;

namespace ZenvoFen.Companion.Navisworks
{
    /// <summary>
    /// Collects the wanted properties of one element while its caller walks from the element up
    /// through its ancestors; call BeginAncestor for each level before Add, then Finish once to
    /// write the kept properties and the chosen owner identity into the entry.
    /// </summary>
    sealed class ElementEvidence
    {
        readonly ElementReference entry;
        readonly EvidenceKeeper kept = new EvidenceKeeper();
        readonly List<ElementReference> owners = new List<ElementReference>();
        ElementReference owner;
        /// <summary>
        /// Starts at -1, so the first BeginAncestor gives depth 0.
        /// </summary>
        int depth = -1;
        bool finished;

        public ElementEvidence(ElementReference entry)
        {
            this.entry = entry ?? throw new ArgumentNullException(nameof(entry));
        }

        /// <summary>
        /// True once 64 levels have been started (depth 63); BeginAncestor does not check it.
        /// </summary>
        public bool Full => depth + 1 >= 64;
        public bool Incomplete { get; private set; }
        public bool Limited { get; private set; }
        public bool HasOwners => owners.Count > 0;
        public int Dropped => kept.Dropped;

        /// <summary>
        /// Closes the previous level first, keeping its owner only if that level produced a Revit
        /// id, then opens a new owner record at the next depth.
        /// </summary>
        public void BeginAncestor(string nativeKey)
        {
            if (finished) throw new InvalidOperationException("This element was already finished.");
            Close();
            depth++;
            owner = new ElementReference { IdentityOwnerDepth = depth, IdentityOwnerNativeKey = nativeKey };
        }

        /// <summary>
        /// The element-id flag alone is enough; otherwise the category and property names are
        /// combined and passed to ImportPolicy.RelevantProperty.
        /// </summary>
        public static bool Wants(string categoryName, string categoryDisplayName,
            string propertyName, string propertyDisplayName, bool revitElementId)
        {
            return revitElementId || ImportPolicy.RelevantProperty(categoryName + " " + categoryDisplayName,
                propertyName + " " + propertyDisplayName);
        }

        public void Add(
            string categoryName,
            string categoryDisplayName,
            string propertyName,
            string propertyDisplayName,
            string value,
            bool revitElementId)
        {
            // Ids are recorded on the open level, so there must be one.
            if (owner == null) throw new InvalidOperationException("Start a level first.");
            if (!Wants(categoryName, categoryDisplayName, propertyName, propertyDisplayName, revitElementId)) return;
            // Unwanted properties are skipped before the empty check; neither kind is kept as
            // evidence.
            if (string.IsNullOrEmpty(value)) return;
            string text = (propertyName + " " + propertyDisplayName).ToLowerInvariant();
            // An element id counts only when the caller flags it and the value is numeric; a
            // unique id needs one of three spellings in the property names plus a value that
            // passes IsUniqueId.
            bool revitId = revitElementId && ImportPolicy.IsNumericId(value);
            bool uniqueId = (text.Contains("uniqueid") || text.Contains("unique id") ||
                text.Contains("unique_id")) && ImportPolicy.IsUniqueId(value);
            int priority, rank;
            PropertyUse use = ImportPolicy.PropertyUseOf(categoryName, categoryDisplayName,
                propertyName, propertyDisplayName, revitId || uniqueId, out priority, out rank);
            // Display values are cut to 200 characters and other uses to 1024, while category and
            // property names are always cut to 200; use, priority and rank are passed along to the
            // keeper.
            kept.Add(new PropertyEvidence
            {
                Category = ImportPolicy.Limit(categoryName, 200),
                Property = ImportPolicy.Limit(propertyName, 200),
                Value = use == PropertyUse.Display ? ImportPolicy.Limit(value, 200) : ImportPolicy.Limit(value, 1024),
                AncestorDepth = depth
            }, use, priority, rank);

            if (revitId)
            {
                // A second, different id on the same level marks that level Ambiguous and keeps
                // the first value; repeating the same value changes nothing.
                if (owner.RevitElementId != null && owner.RevitElementId != value) owner.IdentityStatus = "Ambiguous";
                else owner.RevitElementId = value;
            }
            if (uniqueId)
            {
                if (owner.RevitUniqueId != null && owner.RevitUniqueId != value) owner.IdentityStatus = "Ambiguous";
                else owner.RevitUniqueId = value;
            }
            // Only the first wanted, non-empty property whose names mention "category" fills the
            // entry's category; the system name is filled the same way.
            if (entry.Category == null && text.Contains("category")) entry.Category = ImportPolicy.Limit(value, 200);
            if (entry.SystemName == null && (text.Contains("systemname") || text.Contains("system name")))
                entry.SystemName = ImportPolicy.Limit(value, 200);
        }

        void Close()
        {
            // Levels without any Revit id are dropped here, so they never reach
            // ChooseOwnerIdentity.
            if (owner != null && (owner.RevitElementId != null || owner.RevitUniqueId != null)) owners.Add(owner);
            owner = null;
        }

        public void Finish(bool tooDeep)
        {
            // A second Finish returns at once, so properties are not appended twice.
            if (finished) return;
            finished = true;
            Close();
            entry.Properties.AddRange(kept.Result());
            // tooDeep marks the result both incomplete and limited, whatever the keeper reported.
            Incomplete = tooDeep || kept.IdentityIncomplete;
            Limited = tooDeep || kept.Limited;
            ImportPolicy.ChooseOwnerIdentity(entry, owners, Incomplete);
        }
    }

    /// <summary>
    /// Measures time slices on a caller-supplied millisecond clock: ShouldYield turns true once the
    /// current slice has used its budget, and Resume starts a new slice.
    /// </summary>
    sealed class WorkPacer
    {
        readonly Func<long> clock;
        readonly long budget;
        readonly long diskInterval;
        long sliceStarted;
        long diskChecked;

        public WorkPacer(Func<long> clockMilliseconds, int budgetMilliseconds = 15, int diskCheckMilliseconds = 1000)
        {
            clock = clockMilliseconds ?? throw new ArgumentNullException(nameof(clockMilliseconds));
            budget = Math.Max(1, budgetMilliseconds);
            // Clamped so the budget is at least 1 ms and the disk interval is never shorter than
            // the budget: budget 0 becomes 1, and a disk interval of 5 with budget 15 becomes 15.
            diskInterval = Math.Max(budget, diskCheckMilliseconds);
            sliceStarted = clock();
            diskChecked = sliceStarted;
        }

        public bool ShouldYield => clock() - sliceStarted >= budget;

        /// <summary>
        /// Returns true at most once per disk interval. With the defaults and a start at t=0,
        /// Resume at t=500 returns false, at t=1000 true (the last check moves to 1000), and at
        /// t=1500 false again.
        /// </summary>
        public bool Resume()
        {
            sliceStarted = clock();
            if (sliceStarted - diskChecked < diskInterval) return false;
            diskChecked = sliceStarted;
            return true;
        }
    }

    /// <summary>
    /// Awaits a task but gives up when the token is canceled, throwing OperationCanceledException
    /// while the abandoned task keeps running.
    /// </summary>
    static class StopWait
    {
        public static async Task<T> For<T>(Task<T> work, CancellationToken token)
        {
            if (work == null) throw new ArgumentNullException(nameof(work));
            // Already canceled: the work is dropped without waiting, even if it has finished.
            if (token.IsCancellationRequested)
            {
                Drop(work);
                token.ThrowIfCancellationRequested();
            }
            if (!work.IsCompleted && token.CanBeCanceled)
            {
                // RunContinuationsAsynchronously keeps the awaiting code from resuming inline
                // inside the token's cancel callback.
                var stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The registration is disposed when the wait ends, so a later cancel no longer
                // reaches this call.
                using (token.Register(() => stopped.TrySetResult(true)))
                    if (await Task.WhenAny(work, stopped.Task) != work)
                    {
                        // Cancellation won the race: the work is left running and only its fault,
                        // if any, is observed.
                        Drop(work);
                        token.ThrowIfCancellationRequested();
                    }
            }
            // Reached when the work finished first or the token cannot be canceled; awaiting
            // returns its result or rethrows its exception.
            return await work;
        }

        /// <summary>
        /// The continuation runs only when the task faults and reads its Exception, so the fault
        /// counts as observed and does not surface as an unobserved task exception.
        /// </summary>
        static void Drop(Task work)
        {
            work.ContinueWith(t => { var ignored = t.Exception; },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Orders strings so digit runs compare by numeric value and other characters compare without
    /// case; for example "Level 9" sorts before "Level 10".
    /// </summary>
    sealed class NaturalText : IComparer<string>
    {
        public static readonly NaturalText Instance = new NaturalText();
        public int Compare(string x, string y) => CompareText(x, y);

        public static int CompareText(string x, string y)
        {
            // Null sorts as the empty string.
            x = x ?? ""; y = y ?? "";
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int a = i, b = j;
                    while (a < x.Length && char.IsDigit(x[a])) a++;
                    while (b < y.Length && char.IsDigit(y[b])) b++;
                    // Leading zeros are stripped and the runs compared by length, then ordinally,
                    // so no number is parsed and very long digit runs cannot overflow; "9" against
                    // "10" gives -1 on length alone.
                    var left = x.Substring(i, a - i).TrimStart('0'); var right = y.Substring(j, b - j).TrimStart('0');
                    if (left.Length != right.Length) return left.Length < right.Length ? -1 : 1;
                    int tie = string.CompareOrdinal(left, right); if (tie != 0) return tie < 0 ? -1 : 1;
                    i = a; j = b;
                    continue;
                }
                // Non-digits compare by their upper-case forms, so "a" and "A" tie here.
                int d = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                if (d != 0) return d < 0 ? -1 : 1;
                i++; j++;
            }
            // When one string is a prefix of the other, the shorter sorts first: "abc" before
            // "abcd".
            if (i < x.Length) return 1;
            if (j < y.Length) return -1;
            // Strings that tie above are split by a plain ordinal comparison, so "a007" sorts
            // before "a7" and "ABC" before "abc"; only identical strings give 0.
            return Math.Sign(string.CompareOrdinal(x, y));
        }
    }

    /// <summary>
    /// Static state for the one watched document. Watch swaps documents and resets everything
    /// derived from the old one; the event handlers then advance the epoch or renew the geometry
    /// revision, and Notice raises Invalidated.
    /// </summary>
    static class LiveDocumentState
    {
        static Document document;
        static readonly LiveReadEpoch epoch = new LiveReadEpoch();
        static readonly LiveTransactionPolicy transactions = new LiveTransactionPolicy();
        static readonly LiveNavigationScope navigation = new LiveNavigationScope();
        static readonly ReadDocumentLifetime documentLifetime = new ReadDocumentLifetime();
        static DocumentClashTests clashes;
        /// <summary>
        /// "saved:" plus the file version GUID while the document is unmodified, otherwise "live:"
        /// plus a fresh GUID, so two live revisions never compare equal.
        /// </summary>
        static string geometryRevision;
        /// <summary>
        /// The saved baseline: a file version and the revision it was observed with, both cleared
        /// whenever Geometry renews the revision.
        /// </summary>
        static string savedGeometryVersion;
        static string savedGeometryRevision;
        static DateTime nextMismatchLogUtc;
        static DateTime nextOriginSampleUtc;
        static string sampledOrigin;

        public static long DocumentLifetime => documentLifetime.Value;
        public static event Action Invalidated;

        /// <summary>
        /// Wraps a navigation handle so that ending navigation can turn an owned transaction that
        /// is still open into a visible change.
        /// </summary>
        sealed class NavigationScope : IDisposable
        {
            readonly IDisposable scope;
            bool ended;

            public NavigationScope(IDisposable scope)
            {
                this.scope = scope;
            }

            public void Dispose()
            {
                // Disposing twice does nothing.
                if (ended) return;
                ended = true;
                // The inner handle is released before the check, so with nested navigation the
                // outer scope is still active and nothing is turned into a change until it ends.
                scope.Dispose();
                // True only when an owned transaction is still open after the last navigation
                // scope ended; the epoch then shows "transaction" as pending until
                // TransactionEnded completes it.
                if (transactions.LeaveOwnedScope(navigation.IsActiveFor(document)))
                {
                    epoch.Begin("transaction");
                    Notice();
                }
            }
        }

        public static long Generation => epoch.Generation;
        public static bool IsChanging => epoch.IsChanging;
        public static string GeometryRevision => geometryRevision;
        public static string PendingChanges => epoch.PendingChanges;
        public static string LastChange => epoch.LastChange;
        public static string DiagnosticOrigin => sampledOrigin;

        public static void Watch(Document next)
        {
            HostThread.Verify();
            // Same document: only refresh the lifetime and retry the clash subscription, which may
            // not have been available earlier.
            if (ReferenceEquals(document, next))
            {
                ObserveLifetime();
                if (clashes == null) TryWatchClashes();
                return;
            }
            // Handlers come off the old document before the document and clash fields are
            // replaced, since Subscribe(false) reads both.
            if (document != null && !document.IsDisposed) Subscribe(false);
            document = next;
            clashes = null;
            // Reset advances the generation, so any generation captured for the old document no
            // longer matches.
            epoch.Reset();
            ObserveLifetime();
            transactions.Reset();
            geometryRevision = null;
            savedGeometryVersion = null;
            savedGeometryRevision = null;
            // A modified document gets a fresh live revision, an unmodified one its saved file
            // version, and a clear document none.
            if (document != null && !document.IsDisposed && !document.IsClear)
                geometryRevision = document.IsModified
                    ? "live:" + Guid.NewGuid().ToString("N")
                    : "saved:" + document.DocumentInfo.Value.FileVersionGuid.ToString("D");
            if (document != null && !document.IsDisposed) Subscribe(true);
            ObserveSavedBaseline();
            Notice();
        }

        /// <summary>
        /// Returns the generation to pass to Matches after reading; throws while any part of the
        /// model is still changing.
        /// </summary>
        public static long Capture(Document expected)
        {
            Watch(expected);
            // Covers a document that was clear when first watched and has since been filled, which
            // the same-document branch of Watch leaves without a revision.
            if (string.IsNullOrEmpty(geometryRevision) && document != null && !document.IsDisposed && !document.IsClear)
                geometryRevision = document.IsModified
                    ? "live:" + Guid.NewGuid().ToString("N")
                    : "saved:" + document.DocumentInfo.Value.FileVersionGuid.ToString("D");
            ObserveSavedBaseline();
            return epoch.Capture();
        }

        /// <summary>
        /// Records the baseline only in an idle, unmodified, non-clear state with a known revision;
        /// otherwise the previous baseline stays as it was.
        /// </summary>
        public static void ObserveSavedBaseline()
        {
            HostThread.Verify();
            if (document == null || document.IsDisposed || document.IsClear || epoch.IsChanging ||
                document.IsModified || string.IsNullOrEmpty(geometryRevision)) return;
            savedGeometryVersion = document.DocumentInfo.Value.FileVersionGuid.ToString("D");
            savedGeometryRevision = geometryRevision;
        }

        /// <summary>
        /// True only when the stamp carries a saved version and both it and the stamp's geometry
        /// revision equal the recorded baseline; any renewal through Geometry clears the baseline
        /// and makes this false.
        /// </summary>
        public static bool CanReadSavedGeometry(SourceStamp source)
        {
            source.Verify();
            return SelectionCapturePolicy.HasSavedVersion(source.SavedVersion) &&
                !string.IsNullOrEmpty(savedGeometryRevision) &&
                savedGeometryVersion == source.SavedVersion &&
                savedGeometryRevision == source.GeometryRevision;
        }

        /// <summary>
        /// Needs the same document object, an unchanged generation and no open part.
        /// </summary>
        public static bool Matches(Document expected, long generation)
        {
            return ReferenceEquals(document, expected) && epoch.Matches(generation);
        }

        /// <summary>
        /// Transactions that begin while this scope is active are treated as owned and do not mark
        /// a change.
        /// </summary>
        public static IDisposable Navigation()
        {
            HostThread.Verify();
            return new NavigationScope(navigation.Enter(document));
        }

        public static void RecordMismatch(long capturedGeneration, bool savedVersionChanged)
        {
            DateTime now = DateTime.UtcNow;
            // Writes at most one diagnostic record per 10 seconds; calls in between are dropped.
            if (now < nextMismatchLogUtc) return;
            nextMismatchLogUtc = now.AddSeconds(10);
            AdapterDiagnostics.Record("reading source",
                "stage=" + AutoImport.DiagnosticStage + "; captured=" + capturedGeneration +
                "; current=" + Generation + "; pending=" + PendingChanges +
                "; last=" + LastChange + "; saved version changed=" + savedVersionChanged +
                "; same-document interruptions=" + AutoImport.InterruptionCount +
                "; sampled origin=" + sampledOrigin);
        }

        static void Notice()
        {
            // The handler list is read once at the start, so it is fixed for this notice.
            var invalidated = Invalidated;
            ObserveLifetime();
            // At most every 10 seconds: up to 10 frames outside this class, named as type and
            // method, prefixed by the last change and cut to 800 characters; if the stack cannot
            // be read the origin becomes "unavailable".
            if (DateTime.UtcNow >= nextOriginSampleUtc)
            {
                nextOriginSampleUtc = DateTime.UtcNow.AddSeconds(10);
                try
                {
                    sampledOrigin = epoch.LastChange + ": " + string.Join(" > ", (new StackTrace(false).GetFrames() ?? new StackFrame[0])
                        .Select(f => f.GetMethod())
                        .Where(m => m != null && m.DeclaringType != typeof(LiveDocumentState))
                        .Take(10)
                        .Select(m => (m.DeclaringType?.FullName ?? "native") + "." + m.Name));
                    sampledOrigin = ImportPolicy.Limit(sampledOrigin, 800);
                }
                catch { sampledOrigin = "unavailable"; }
            }
            // A failing Invalidated handler is logged instead of thrown back into the document
            // event that led here.
            try { invalidated?.Invoke(); }
            catch (Exception error) { AdapterDiagnostics.Record("live model", error.GetType().Name + ": " + error.Message); }
        }

        static void ObserveLifetime()
        {
            // Stays null when reading the document's state throws; true needs an open, non-clear
            // document with a file name.
            bool? identity = null;
            try
            {
                identity = document != null && !document.IsDisposed && !document.IsClear &&
                    !string.IsNullOrEmpty(document.FileName);
            }
            catch { }
            documentLifetime.Observe(document, identity);
        }

        static void Begin(string part) { epoch.Begin(part); Notice(); }
        static void End(string part) { epoch.End(part); Notice(); }
        static void Changed(string reason) { epoch.Changed(reason); Notice(); }
        /// <summary>
        /// Gives the geometry a fresh live revision and drops the saved baseline until
        /// ObserveSavedBaseline records a new one.
        /// </summary>
        static void Geometry()
        {
            geometryRevision = "live:" + Guid.NewGuid().ToString("N");
            savedGeometryVersion = null;
            savedGeometryRevision = null;
        }

        static void GeometryChanged(string reason)
        {
            Geometry();
            Changed(reason);
        }

        static void FileNameChanged(object sender, EventArgs e) { Changed("file name changed"); }
        /// <summary>
        /// These three renew the geometry revision as well as advancing the generation; file name
        /// changes and saving advance only the generation.
        /// </summary>
        static void UnitsChanged(object sender, EventArgs e) { GeometryChanged("units changed"); }
        static void ItemPropertiesChanged(object sender, EventArgs e) { GeometryChanged("element properties changed"); }
        static void SceneLoaded(object sender, EventArgs e) { GeometryChanged("scene loaded"); }
        /// <summary>
        /// Both the changing and the changed event renew the revision, so a revision taken during
        /// the update never equals the one after it.
        /// </summary>
        static void ModelsChanging(object s, EventArgs e) { Geometry(); Begin("models"); }
        static void ModelsChanged(object s, EventArgs e) { Geometry(); End("models"); }
        /// <summary>
        /// Document info renews the revision only when its change completes; clashes and views
        /// never renew it.
        /// </summary>
        static void InfoChanging(object s, EventArgs e) { Begin("info"); }
        static void InfoChanged(object s, EventArgs e) { Geometry(); End("info"); }
        static void ClashesChanging(object s, EventArgs e) { Begin("clashes"); }
        static void ClashesChanged(object s, EventArgs e) { End("clashes"); }
        static void ViewsChanging(object s, EventArgs e) { Begin("views"); }
        static void ViewsChanged(object s, EventArgs e) { End("views"); }
        static void TransformChanging(object s, EventArgs e) { Geometry(); Begin("transforms"); }
        static void TransformChanged(object s, EventArgs e) { Geometry(); End("transforms"); }
        static void FilesUpdating(object s, EventArgs e) { Geometry(); Begin("files"); }
        static void FilesUpdated(object s, EventArgs e) { Geometry(); End("files"); }
        static void FileSaving(object s, EventArgs e) { Changed("file saving"); }

        static void FileSaved(object s, EventArgs e)
        {
            // After a save the revision names the saved file version; if that cannot be read, a
            // fresh live revision is used. The saved baseline is not set here.
            try { geometryRevision = "saved:" + document.DocumentInfo.Value.FileVersionGuid.ToString("D"); }
            catch { Geometry(); }
            Changed("file saved");
        }

        static void TransactionBeginning(object s, EventArgs e)
        {
            // Only the outermost transaction begun outside navigation marks the model as changing.
            if (!transactions.Begin(navigation.IsActiveFor(document))) return;
            epoch.Begin("transaction"); Notice();
        }

        static void TransactionEnded(object s, EventArgs e)
        {
            // Inner ends, and owned transactions that ended inside navigation with nothing
            // pending, return here without any change.
            if (!transactions.End(navigation.IsActiveFor(document), epoch.IsChanging)) return;
            Geometry();
            // Closes every open part except "files", whose count stays open.
            epoch.CompleteTransaction();
            Notice();
        }

        /// <summary>
        /// Clash test data may not exist yet; a failure undoes any partial subscription and leaves
        /// clashes null, so the next Watch of the same document tries again.
        /// </summary>
        static void TryWatchClashes()
        {
            if (clashes != null || document == null || document.IsDisposed || document.IsClear) return;
            DocumentClashTests tests = null;
            try
            {
                tests = document.GetClash()?.TestsData;
                if (tests == null) return;
                tests.Changing += ClashesChanging;
                tests.Changed += ClashesChanged;
                clashes = tests;
            }
            catch (Exception error)
            {
                if (tests != null)
                {
                    try { tests.Changing -= ClashesChanging; } catch { }
                    try { tests.Changed -= ClashesChanged; } catch { }
                }
                AdapterDiagnostics.Record("clash events", "Waiting for Clash Detective: " + error.GetType().Name + ": " + error.Message);
            }
        }

        /// <summary>
        /// Attaches or detaches the same set of handlers; detaching also removes the clash handlers
        /// when they were attached.
        /// </summary>
        static void Subscribe(bool add)
        {
            if (add)
            {
                document.FileNameChanged += FileNameChanged;
                document.TransactionBeginning += TransactionBeginning;
                document.TransactionEnded += TransactionEnded;
                document.FileSaving += FileSaving;
                document.FileSaved += FileSaved;
                document.FilesUpdating += FilesUpdating;
                document.FilesUpdated += FilesUpdated;
                document.UnitsChanged += UnitsChanged;
                document.Models.CollectionChanging += ModelsChanging;
                document.Models.CollectionChanged += ModelsChanged;
                document.Models.ModelItemPropertiesChanged += ItemPropertiesChanged;
                document.Models.ModelTransformChanging += TransformChanging;
                document.Models.ModelTransformChanged += TransformChanged;
                document.Models.SceneLoaded += SceneLoaded;
                document.DocumentInfo.Changing += InfoChanging;
                document.DocumentInfo.Changed += InfoChanged;
                document.SavedViewpoints.Changing += ViewsChanging;
                document.SavedViewpoints.Changed += ViewsChanged;
                TryWatchClashes();
            }
            else
            {
                document.FileNameChanged -= FileNameChanged;
                document.TransactionBeginning -= TransactionBeginning;
                document.TransactionEnded -= TransactionEnded;
                document.FileSaving -= FileSaving;
                document.FileSaved -= FileSaved;
                document.FilesUpdating -= FilesUpdating;
                document.FilesUpdated -= FilesUpdated;
                document.UnitsChanged -= UnitsChanged;
                document.Models.CollectionChanging -= ModelsChanging;
                document.Models.CollectionChanged -= ModelsChanged;
                document.Models.ModelItemPropertiesChanged -= ItemPropertiesChanged;
                document.Models.ModelTransformChanging -= TransformChanging;
                document.Models.ModelTransformChanged -= TransformChanged;
                document.Models.SceneLoaded -= SceneLoaded;
                document.DocumentInfo.Changing -= InfoChanging;
                document.DocumentInfo.Changed -= InfoChanged;
                document.SavedViewpoints.Changing -= ViewsChanging;
                document.SavedViewpoints.Changed -= ViewsChanged;
                if (clashes != null)
                {
                    clashes.Changing -= ClashesChanging;
                    clashes.Changed -= ClashesChanged;
                }
            }
        }
    }
}
