using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Momentum.Core
{
    /// <summary>
    /// Resolves a Revit model path to a Momentum projectId by name-matching against
    /// the canonical project list (see <see cref="FirebaseSync.QueryProjectsAsync"/>).
    /// </summary>
    public sealed class ProjectResolver
    {
        private readonly FirebaseSync _firebase;
        private int _fetchInFlight;
        /// <summary>
        /// The list is swapped by reference, never edited here, so NameOf and Get iterate whichever
        /// list was current when they started.
        /// </summary>
        private volatile List<MomentumProject> _cache = new List<MomentumProject>();
        /// <summary>
        /// MinValue means "never loaded". HasLoaded tests for it, and it makes the first
        /// GetProjectsCached call always stale.
        /// </summary>
        private DateTime _lastFetchUtc = DateTime.MinValue;

        public TimeSpan CacheTtl { get; set; } = TimeSpan.FromMinutes(20);

        public ProjectResolver(FirebaseSync firebase)
        {
            if (firebase == null) throw new ArgumentNullException(nameof(firebase));
            _firebase = firebase;
        }

        /// <summary>
        /// True after at least one successful <see cref="AcceptFreshProjects"/> or
        /// <see cref="FetchFresh"/> (or background refresh) populated the cache.
        /// </summary>
        public bool HasLoaded
        {
            get { return _lastFetchUtc != DateTime.MinValue; }
        }

        /// <summary>
        /// Replace the in-memory project cache using a fresh list already fetched
        /// elsewhere, so we don't pay for a second round trip.
        /// </summary>
        public void AcceptFreshProjects(List<MomentumProject> projects)
        {
            if (projects == null) throw new ArgumentNullException(nameof(projects));
            // Copied so that later edits to the caller's list do not change the cache.
            _cache = new List<MomentumProject>(projects);
            _lastFetchUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns cached projects, kicking a background refresh if the cache is stale.
        /// Never blocks on network.
        /// </summary>
        public IReadOnlyList<MomentumProject> GetProjectsCached()
        {
            // With the 20-minute TTL and a fetch 21 minutes ago this is stale. The refresh is
            // kicked, but the old (possibly empty) list is still returned now.
            bool stale = (DateTime.UtcNow - _lastFetchUtc) > CacheTtl;
            if (stale) KickRefresh();
            return _cache;
        }

        /// <summary>
        /// Cache lookup by document id. Returns the project's <see cref="MomentumProject.Name"/>
        /// or null if the id isn't currently in the cache.
        /// </summary>
        public string? NameOf(string projectId)
        {
            if (string.IsNullOrEmpty(projectId)) return null;
            foreach (var p in _cache)
                if (string.Equals(p.Id, projectId, StringComparison.Ordinal))
                    return p.Name;
            return null;
        }

        /// <summary>
        /// Cache lookup by document id. Returns the full <see cref="MomentumProject"/> record
        /// or null if the id isn't in cache.
        /// </summary>
        public MomentumProject? Get(string projectId)
        {
            if (string.IsNullOrEmpty(projectId)) return null;
            foreach (var p in _cache)
                if (string.Equals(p.Id, projectId, StringComparison.Ordinal))
                    return p;
            return null;
        }

        /// <summary>
        /// Fires a background canonical-projects refresh. The dedup gate
        /// <see cref="_fetchInFlight"/> is shared with the TTL path, so this is
        /// a no-op if a refresh is already in flight.
        /// </summary>
        public void KickRefresh()
        {
            // Only the caller that flips the gate from 0 to 1 queues work; every other caller
            // returns at once.
            if (Interlocked.CompareExchange(ref _fetchInFlight, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Awaited synchronously on the pool thread, so the gate stays held until the
                    // query finishes.
                    var fresh = _firebase.QueryProjectsAsync().GetAwaiter().GetResult();
                    // A null result keeps the old list and timestamp, so the next stale read
                    // retries.
                    if (fresh != null)
                    {
                        _cache = fresh;
                        _lastFetchUtc = DateTime.UtcNow;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("ProjectResolver refresh failed", ex);
                }
                finally
                {
                    // Reset in finally, so a failed query cannot leave the gate stuck at 1 and
                    // block every later refresh.
                    Interlocked.Exchange(ref _fetchInFlight, 0);
                }
            });
        }

        /// <summary>
        /// Synchronous force-fetch. Blocks on the network call, so the caller must run on a
        /// thread where blocking is safe. A successful fetch also writes the cache.
        /// </summary>
        /// <returns>
        /// Fresh list when the fetch succeeds and returns non-null; otherwise a snapshot copy
        /// of the current in-memory cache (possibly empty). Never returns null.
        /// </returns>
        public List<MomentumProject> FetchFresh()
        {
            try
            {
                var fresh = _firebase.QueryProjectsAsync().GetAwaiter().GetResult();
                if (fresh != null)
                {
                    _cache = fresh;
                    _lastFetchUtc = DateTime.UtcNow;
                    return fresh;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("ProjectResolver.FetchFresh failed", ex);
            }
            // A copy, so the caller cannot change the shared cache through the returned list.
            return new List<MomentumProject>(_cache);
        }

        // ---------------------------------------------------------------
        // Document title / path normalization and project match terms.
        // ---------------------------------------------------------------

        private static readonly Regex MatchPathPrefixRx = new Regex(@"^.*[\\/]", RegexOptions.Compiled);
        private static readonly Regex MatchRvtExtRx = new Regex(@"\.rvt$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex MatchTrailParenRx = new Regex(@"\s*\([^)]*\)\s*$", RegexOptions.Compiled);
        private static readonly Regex MatchDashRunsRx = new Regex(@"[_\-–—]+", RegexOptions.Compiled);
        private static readonly Regex MatchSpaceRunsRx = new Regex(@"\s+", RegexOptions.Compiled);
        private static readonly Regex MatchTradeSuffixRx = new Regex(
            @"\s+[\-–—]\s+(mechanical|ductwork|plumbing|piping|hvac|electrical|fire protection|architectural|structural|civil|coordination).*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Order matters: the extension goes before the trailing parenthetical because both
        /// patterns anchor at the end. For example, "C:\Jobs\Harbor_View (Detached).rvt" becomes
        /// "harbor view".
        /// </summary>
        public static string NormalizeProjectMatchText(string? value)
        {
            if (value == null) return "";
            var s = MatchPathPrefixRx.Replace(value, "");
            s = MatchRvtExtRx.Replace(s, "");
            s = MatchTrailParenRx.Replace(s, "");
            s = MatchDashRunsRx.Replace(s, " ");
            s = MatchSpaceRunsRx.Replace(s, " ");
            return s.Trim().ToLowerInvariant();
        }

        private static void AddProjectMatchTerm(List<string> terms, string? value)
        {
            var n = NormalizeProjectMatchText(value);
            // Terms under three characters are dropped, since containment on very short text would
            // hit most titles. Duplicate terms are skipped.
            if (n.Length >= 3 && !terms.Contains(n))
                terms.Add(n);
        }

        private static void AddProjectMatchTerms(List<string> terms, List<string>? values)
        {
            if (values == null) return;
            foreach (var v in values)
                AddProjectMatchTerm(terms, v);
        }

        /// <summary>
        /// Normalized Momentum project name (+ optional project number + declared aliases) for
        /// case-insensitive containment matching against a Revit doc title, path segment, or link
        /// name. Terms shorter than three characters are dropped.
        /// </summary>
        public static List<string> BuildProjectMatchTerms(MomentumProject project)
        {
            var terms = new List<string>();
            if (project == null) return terms;
            AddProjectMatchTerm(terms, project.Name);
            AddProjectMatchTerm(terms, project.ProjectNumber);
            var fullName = project.Name ?? "";
            // Stripped from the raw name, because normalizing first turns " - " into a space that
            // the pattern needs. For example, "Harbor View - Mechanical" also adds "harbor view".
            var stripped = MatchTradeSuffixRx.Replace(fullName, "");
            if (!string.Equals(stripped, fullName, StringComparison.Ordinal))
                AddProjectMatchTerm(terms, stripped);
            AddProjectMatchTerms(terms, project.MatchTerms);
            AddProjectMatchTerms(terms, project.DocumentMatchTerms);
            AddProjectMatchTerms(terms, project.Aliases);
            return terms;
        }

        /// <summary>
        /// Matches a Revit doc title, path segment, or link name against canonical project names.
        /// Returns the Momentum project id when exactly one project matches (unambiguous);
        /// null when no match or ambiguous. Term matching wins over the modeler fallback when
        /// multiple projects share a modeler but have different names.
        /// </summary>
        public static string? MatchDocToProject(string? docTitleOrPath, IReadOnlyList<MomentumProject> projects,
                                                 string? myUserId)
        {
            if (projects == null || projects.Count == 0) return null;
            var s = NormalizeProjectMatchText(docTitleOrPath);
            if (s.Length == 0) return null;

            // Pass 1: match terms.
            string? matched = null;
            bool ambiguous = false;
            foreach (var p in projects)
            {
                if (p == null || string.IsNullOrEmpty(p.Id)) continue;
                var terms = BuildProjectMatchTerms(p);
                bool hit = false;
                for (int i = 0; i < terms.Count && !hit; i++)
                    hit = s.IndexOf(terms[i], StringComparison.Ordinal) >= 0;
                if (!hit) continue;
                // A second hit with the same id is not ambiguous; only a different id is.
                if (matched == null) matched = p.Id;
                else if (!string.Equals(matched, p.Id, StringComparison.Ordinal)) ambiguous = true;
            }
            // Any term hit ends the search, including an ambiguous one. The modeler fallback runs
            // only when no project matched by term.
            if (matched != null)
                return ambiguous ? null : matched;

            // Pass 2: modeler fallback (unique project assigned to current user).
            if (string.IsNullOrEmpty(myUserId)) return null;
            string? uniqueMine = null;
            int foundMine = 0;
            foreach (var p in projects)
            {
                if (p == null || string.IsNullOrEmpty(p.Id)) continue;
                if (p.AssignedModelerIds == null) continue;
                if (!p.AssignedModelerIds.Contains(myUserId)) continue;
                foundMine++;
                uniqueMine = p.Id;
                // Stops at the second assigned project, since more than one means no fallback.
                if (foundMine > 1) break;
            }
            if (foundMine != 1) return null;
            return uniqueMine;
        }

        /// <summary>
        /// Word-boundary, case-insensitive, order-preserving fuzzy match between a Revit
        /// document title and a list of Momentum projects.
        ///
        /// <para>
        /// <strong>Algorithm:</strong> tokenize both sides on non-alphanumeric. Each canonical
        /// project scores as <c>matchedTokens / totalTokens</c>. A perfect score is given when
        /// the joined project tokens appear as a contiguous run starting and ending at token
        /// boundaries inside the joined title tokens (<em>"Harbor View"</em> ⊂
        /// <em>"Harbor View Phase2"</em>, but <em>"North Hall"</em> ⊄ <em>"NorthHallway"</em>).
        /// </para>
        ///
        /// <para>
        /// <strong>Threshold + ambiguity:</strong> below <c>MinScore = 0.6</c> the match is
        /// rejected as too weak. If two projects tie at the same score the candidate set is
        /// ambiguous; the function returns null and the caller decides.
        /// </para>
        /// </summary>
        /// <param name="docTitle">Revit document title (or path-derived label).</param>
        /// <param name="projects">Canonical projects.</param>
        /// <returns>Best matching project, or null if no project clears the threshold or the match is ambiguous.</returns>
        public static MomentumProject? FuzzyMatch(string? docTitle, IReadOnlyList<MomentumProject> projects)
        {
            if (string.IsNullOrWhiteSpace(docTitle) || projects == null || projects.Count == 0) return null;

            var titleNorm = CleanDocTitle(docTitle);
            var titleTokens = Tokens(titleNorm);
            if (titleTokens.Count == 0) return null;
            var titleTokenSet = new HashSet<string>(titleTokens, StringComparer.Ordinal);

            MomentumProject? best = null;
            double bestScore = 0;
            bool tie = false;

            foreach (var p in projects)
            {
                if (p == null || string.IsNullOrWhiteSpace(p.Name)) continue;
                var nameTokens = Tokens(p.Name);
                if (nameTokens.Count == 0) continue;

                // Case A: full-name flat-substring (joined tokens appear as token-aligned contiguous run).
                var nameFlat = string.Concat(nameTokens);
                double score;
                // Names of fewer than four joined characters skip the aligned-substring test and
                // are scored by token coverage.
                if (nameFlat.Length >= 4 && FlatContainsAligned(titleTokens, nameFlat))
                {
                    score = 1.0;
                }
                else
                {
                    // Case B: token-set coverage.
                    int hit = 0, denom = 0;
                    foreach (var t in nameTokens)
                    {
                        // Single-character tokens count in neither hit nor denom. For example,
                        // "Harbor View B" against "harbor view phase2" scores 2/2 = 1.0.
                        if (t.Length < 2) continue; // skip single-character tokens
                        denom++;
                        if (titleTokenSet.Contains(t)) hit++;
                    }
                    // A name made only of single-character tokens cannot be scored, so the project
                    // is skipped.
                    if (denom == 0) continue;
                    score = (double)hit / denom;
                }

                // For example, 2 of 3 tokens (0.667) passes, while 1 of 2 (0.5) is rejected.
                if (score < 0.6) continue;
                // 0.0001 absorbs floating-point error. A strictly higher score clears any earlier
                // tie, and two distinct objects sharing an id still tie.
                if (score > bestScore + 0.0001) { best = p; bestScore = score; tie = false; }
                else if (Math.Abs(score - bestScore) <= 0.0001 && best != null && !ReferenceEquals(best, p)) { tie = true; }
            }

            return tie ? null : best;
        }

        /// <summary>
        /// Find <paramref name="nameFlat"/> in <paramref name="titleTokens"/> concatenated,
        /// AND require that both ends of the match fall on token boundaries. <c>titleTokens</c>
        /// is in original order (preserved by <see cref="Tokens"/>), so cumulative-length
        /// positions are exact offsets in the concatenated string.
        /// </summary>
        private static bool FlatContainsAligned(List<string> titleTokens, string nameFlat)
        {
            // For tokens ["north","hallway"]: starts are {0,5} and ends are {5,12}. "northhall" is
            // found at 0 but ends at 9, so it is rejected.
            var startSet = new HashSet<int>();
            var endSet = new HashSet<int>();
            int cum = 0;
            foreach (var t in titleTokens)
            {
                startSet.Add(cum);
                cum += t.Length;
                endSet.Add(cum);
            }
            var titleFlat = string.Concat(titleTokens);
            int idx = titleFlat.IndexOf(nameFlat, StringComparison.Ordinal);
            while (idx >= 0)
            {
                if (startSet.Contains(idx) && endSet.Contains(idx + nameFlat.Length))
                    return true;
                // Advances one character so that overlapping occurrences are tried. It stops once
                // the remaining text is shorter than the name.
                idx = idx + 1 <= titleFlat.Length - nameFlat.Length
                    ? titleFlat.IndexOf(nameFlat, idx + 1, StringComparison.Ordinal)
                    : -1;
            }
            return false;
        }

        /// <summary>
        /// Strip the conventional <c>.rvt</c> extension and everything from a
        /// <c>_detached</c> suffix onward. Leading and trailing whitespace is trimmed first.
        /// </summary>
        private static string CleanDocTitle(string title)
        {
            var t = title.Trim();
            if (t.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                t = t.Substring(0, t.Length - ".rvt".Length);
            // The lowercased copy is used only to find the index, so the cut applies to the
            // original casing.
            int detachedIdx = t.ToLowerInvariant().IndexOf("_detached", StringComparison.Ordinal);
            // The index must be greater than 0, so a title that starts with "_detached" is not cut
            // to empty.
            if (detachedIdx > 0) t = t.Substring(0, detachedIdx);
            return t;
        }

        /// <summary>
        /// Lowercase alphanumeric token split. Produces tokens like <c>harbor</c>,
        /// <c>1</c>, <c>view</c>, <c>ph2</c> from inputs like <c>Harbor 1 View Ph2</c>
        /// or <c>Harbor-View_R24</c>.
        /// </summary>
        private static List<string> Tokens(string s)
        {
            var res = new List<string>();
            if (string.IsNullOrEmpty(s)) return res;
            var sb = new StringBuilder();
            var str = s.ToLowerInvariant();
            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                // Any non-letter, non-digit character ends a token. Runs of separators never
                // produce empty tokens, so "Harbor-View_R24" gives harbor, view, r24.
                if (char.IsLetterOrDigit(c)) sb.Append(c);
                else if (sb.Length > 0) { res.Add(sb.ToString()); sb.Clear(); }
            }
            if (sb.Length > 0) res.Add(sb.ToString());
            return res;
        }
    }
}
