/*
 * Builds the Home view state from host connection snapshots, stored reading headers, model
 * bindings and an optional chosen reading id, and formats the labels used to tell readings apart.
 * Compute first ranks the Navisworks contexts and picks one. From it comes the open reading, then
 * the reading to show. That shown reading then ranks the Revit contexts and decides the Revit row.
 * A single branch chain then writes headline, hint, tone and tray text, and two closing steps may
 * add to the hint. The helpers are stateless string and date functions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion
{
    /// <summary>
    /// What Home shows, decided in one place and decided plainly for a structural
    /// engineer: the file the person is actually working on, and whether it has been
    /// read. Summary first; the relationships (which model the clashes refer to) only
    /// where there is a choice to make.
    /// </summary>
    public sealed class HomeState
    {
        public string Headline;     // a sentence about the work
        public string Hint;         // one optional next step
        /// <summary>
        /// Overall tone of the headline. In the open-file branches it is assigned together with the
        /// Navisworks row's tone, so the two match.
        /// </summary>
        public Tone Tone;
        public StatusLine Navisworks;
        /// <summary>
        /// Compute always assigns this, so the closing hint step can read its Action without a null
        /// check.
        /// </summary>
        public StatusLine Revit;
        public string OpenPackageId; // which reading belongs to the open file, if any
        public string PackageId;     // the reading Home summarises and its actions apply to
        /// <summary>
        /// Built by Tray, so at most 63 characters.
        /// </summary>
        public string TrayText;

        /// <summary>
        /// Returns a fresh state on each call. A chosenPackageId that matches no header is ignored
        /// and the fallbacks decide.
        /// </summary>
        public static HomeState Compute(IList<HostContext> hosts,
                                        IList<CoordinationPackage> headers,
                                        IList<ModelBinding> bindings,
                                        string chosenPackageId)
        {
            // Replacing nulls with empty lists lets every later query run without null checks.
            hosts = hosts ?? new List<HostContext>();
            headers = headers ?? new List<CoordinationPackage>();
            bindings = bindings ?? new List<ModelBinding>();

            var state = new HomeState();

            // ------------------------------------------------------------ Navisworks
            var navis = hosts.Where(h => h.Host == "Navisworks").ToList();
            // A context is stored when its DocumentKey is the id of a known header. Only a stored
            // context sets OpenPackageId below.
            Func<HostContext, bool> stored = h =>
                !string.IsNullOrEmpty(h.DocumentKey) &&
                headers.Any(p => p.Id == h.DocumentKey);

            // Rank 0 is reading now, 1 is stored, 2 has some document open, 3 is anything else.
            // Ties go to the largest CapturedUtc string under ordinal comparison, and a missing
            // time counts as "", which sorts last. For example, two windows with unread open files
            // both rank 2, and the larger CapturedUtc string wins.
            var navisworks = navis
                .OrderBy(h => Reading(h, headers) ? 0 : stored(h) ? 1 : h.HasOpenDocument ? 2 : 3)
                .ThenByDescending(h => h.CapturedUtc ?? "", StringComparer.Ordinal)
                .FirstOrDefault();

            // OpenPackageId follows only the top-ranked context, so a stored reading in a
            // lower-ranked window is not reported as open.
            if (navisworks != null && stored(navisworks))
                state.OpenPackageId = navisworks.DocumentKey;

            // Null when chosenPackageId is null or matches no header.
            var selected = headers.FirstOrDefault(p => p.Id == chosenPackageId);

            // Clashes are read from what Navisworks has open. So the reading Home talks
            // about is the one for the open file; only ask the person to choose when the
            // open file has never been read.
            var earlier = state.OpenPackageId == null ? ReadEarlier(navisworks, headers) : null;
            // Precedence is the explicit choice, then the reading keyed to the open file, then the
            // newest reading whose FileName equals the open path, then the newest reading overall.
            // earlier is computed only when there is no key match, so it stays null whenever
            // OpenPackageId is set. The "read earlier" branch relies on that.
            var shown = selected
                ?? headers.FirstOrDefault(p => p.Id == state.OpenPackageId)
                ?? earlier
                ?? headers.OrderByDescending(Read).FirstOrDefault();
            // Null only when there are no headers, because the last fallback otherwise returns the
            // first of the sorted list.
            state.PackageId = shown == null ? null : shown.Id;

            // ------------------------------------------------------------ Revit
            var revits = hosts.Where(h => h.Host == "Revit").ToList();
            // A Revit context matches when some binding of the shown reading targets one of its
            // model keys. With no shown reading, nothing matches.
            Func<HostContext, bool> matchedHere = h =>
                shown != null && bindings.Any(b =>
                    b.PackageId == shown.Id && h.Models != null &&
                    h.Models.Any(m => m.Key == b.TargetModelKey));

            // Uses the same scheme as the Navisworks ranking. Rank 0 is matched to the shown
            // reading, 1 has a document key, 2 has any open document.
            var revit = revits
                .OrderBy(h => matchedHere(h) ? 0 : !string.IsNullOrEmpty(h.DocumentKey) ? 1 : h.HasOpenDocument ? 2 : 3)
                .ThenByDescending(h => h.CapturedUtc ?? "", StringComparer.Ordinal)
                .FirstOrDefault();

            if (revit == null)
            {
                state.Revit = new StatusLine
                {
                    Tone = Tone.Idle,
                    Text = "Revit · not connected",
                    Tip = "Open your Revit model. With FentaRel, the clashes appear in FentaRel Hub, Clash Detect."
                };
            }
            else
            {
                // A DocumentKey alone counts as having a document, even when HasOpenDocument is
                // false.
                bool haveDoc = revit.HasOpenDocument || !string.IsNullOrEmpty(revit.DocumentKey);
                state.Revit = new StatusLine
                {
                    ClientId = revit.ClientId,
                    Tip = revit.DocumentPath ?? revit.DocumentTitle
                };
                // The path wins over the title, and DisplayName is applied only to a path.
                string revitFile = string.IsNullOrWhiteSpace(revit.DocumentPath)
                    ? revit.DocumentTitle : LocalStore.DisplayName(revit.DocumentPath);

                // The branches run in order: no document, a document without a key, no reading to
                // match against, matched, not matched. Only the last sets the ChooseRevit action,
                // which the closing hint step checks.
                if (!haveDoc)
                {
                    state.Revit.Tone = Tone.Good;
                    state.Revit.Text = Dots(App(revit), "connected", "no model open");
                }
                else if (string.IsNullOrEmpty(revit.DocumentKey))
                {
                    state.Revit.Tone = Tone.Warn;
                    state.Revit.Text = Dots(App(revit), revitFile, "open a saved project model to match it");
                }
                else if (shown == null)
                {
                    state.Revit.Tone = Tone.Good;
                    state.Revit.Text = Dots(App(revit), revitFile, "connected");
                }
                else if (matchedHere(revit))
                {
                    state.Revit.Tone = Tone.Good;
                    state.Revit.Text = Dots(App(revit), revitFile, "matched");
                }
                else
                {
                    state.Revit.Tone = Tone.Warn;
                    state.Revit.Text = Dots(App(revit), revitFile, "not matched yet");
                    state.Revit.Action = "ChooseRevit";
                    state.Revit.ActionText = "Choose Revit model";
                }

                // The appended text starts with a line break. If Tip was null, the result is just
                // the appended text.
                if (revits.Count > 1)
                    state.Revit.Tip += "\r\n" + revits.Count + " Revit windows are connected.";
            }

            // ------------------------------------------------------------ the one headline
            if (navisworks == null)
            {
                state.Navisworks = new StatusLine
                {
                    Tone = Tone.Idle,
                    Text = "Navisworks · not connected",
                    Tip = "Open the coordinator's NWD in Navisworks Manage. Its Momentum connection starts by itself."
                };
                // Both cases without an open Navisworks file share the idle headline. Only the row
                // text differs.
                Nothing(state, shown);
            }
            else if (!navisworks.HasOpenDocument)
            {
                state.Navisworks = new StatusLine
                {
                    Tone = Tone.Good,
                    Text = Dots(App(navisworks), "connected", "no file open"),
                    ClientId = navisworks.ClientId
                };
                Nothing(state, shown);
            }
            else
            {
                string file = File(navisworks);
                // An empty AdapterVersion marks the connection as unsupported. It gates both the
                // Try again action and the older-connection branch.
                bool supported = !string.IsNullOrWhiteSpace(navisworks.AdapterVersion);

                state.Navisworks = new StatusLine
                {
                    ClientId = navisworks.ClientId,
                    Tip = (navisworks.DocumentPath ?? file)
                        + (navis.Count > 1 ? "\r\n" + navis.Count + " Navisworks windows are connected. This row shows the one with the coordinator's file." : "")
                };
                var line = state.Navisworks;

                // Null unless the open file's key is a stored reading.
                var matched = headers.FirstOrDefault(p => p.Id == state.OpenPackageId);
                string kind = (navisworks.DocumentKind ?? "").Trim();

                // Reading in progress is tested first, then an ineligible file, then already read,
                // then each AutoImportState outcome, then unsupported, then waiting with an
                // earlier reading. Because eligibility is tested before matched, a file that has a
                // stored reading but is not Ready still gets the warning.
                if (Reading(navisworks, headers))
                {
                    // Progress appears only with a positive total, and the count is capped at the
                    // total. A count of 1200 with a total of 1000 reads "1,000 of 1,000".
                    bool counted = navisworks.AutoImportState == "Reading" && navisworks.AutoImportTotal > 0;
                    string progress = counted
                        ? Number(Math.Min(navisworks.AutoImportCount, navisworks.AutoImportTotal)) + " of " + Number(navisworks.AutoImportTotal)
                        : null;
                    state.Tone = line.Tone = Tone.Reading;
                    state.Headline = "Reading the clashes from " + file;
                    state.Hint = counted ? progress + " so far. Navisworks stays free to use." : "This takes a moment. Navisworks stays free to use.";
                    line.Text = Dots(App(navisworks), file, "reading the clashes" + (counted ? ", " + progress : ""));
                    state.TrayText = Tray("reading the clashes");
                }
                else if (!string.IsNullOrEmpty(navisworks.ImportEligibility) && navisworks.ImportEligibility != "Ready")
                {
                    state.Tone = line.Tone = Tone.Warn;
                    if (navisworks.ImportEligibility == "Modified")
                    {
                        state.Headline = "Navisworks is using an older Momentum connection";
                        state.Hint = "Install the current Momentum Companion update to read the open model, including unsaved changes.";
                        line.Text = Dots(App(navisworks), file, "connection update needed");
                    }
                    else if (navisworks.ImportEligibility == "ReceivedNwdRequired")
                    {
                        // An empty or "Untitled" kind gives the unsaved sentence. Otherwise the
                        // article comes from the first letter, so kind "NWC" gives "This is an NWC
                        // file."
                        state.Headline = (kind.Length == 0 || kind == "Untitled"
                                ? "This file has not been saved."
                                : "This is " + (kind.StartsWith("N", StringComparison.OrdinalIgnoreCase) ? "an " : "a ") + kind + " file.")
                            + " Clashes are read from the NWD the coordinator sent.";
                        line.Text = Dots(App(navisworks), file, "not the coordinator's NWD");
                    }
                    else
                    {
                        // The host's own message is used, trimmed, whenever it has text.
                        state.Headline = Or(navisworks.ImportEligibilityMessage, "The file on disk was replaced after you opened it. Reopen it in Navisworks.");
                        line.Text = Dots(App(navisworks), file, "needs your attention");
                    }
                    // "Read earlier" must sound like something this computer has, because the
                    // package list below says exactly that. It is not the same as matching
                    // the open file to a reading.
                    if (shown != null)
                        state.Hint = (state.Hint == null ? "" : state.Hint + " ")
                            + "Below: " + LocalStore.DisplayName(shown.FileName) + ", read earlier.";
                    state.TrayText = Tray("Navisworks needs your attention");
                }
                else if (matched != null || (navisworks.AutoImportState == "Done"))
                {
                    // The stored header's IssueCount is preferred over the live AutoImportCount
                    // when both exist.
                    int count = matched != null ? matched.IssueCount : navisworks.AutoImportCount;
                    state.Tone = line.Tone = Tone.Good;
                    state.Headline = LocalStore.CountText(count) + " ready from " + file;
                    line.Text = Dots(App(navisworks), file, LocalStore.CountText(count) + " read");
                    state.TrayText = Tray(LocalStore.CountText(count) + " ready");
                }
                else if (navisworks.AutoImportState == "NothingToRead")
                {
                    state.Tone = line.Tone = Tone.Warn;
                    state.Headline = Or(navisworks.AutoImportMessage,
                        file + " has no clashes or saved viewpoints to read.");
                    state.Hint = "Ask the coordinator for the NWD with the clash tests saved in it.";
                    line.Text = Dots(App(navisworks), file, "no clashes in this file");
                    state.TrayText = Tray("no clashes in this file");
                }
                else if (navisworks.AutoImportState == "NeedsChoice")
                {
                    state.Tone = line.Tone = Tone.Warn;
                    state.Headline = Or(navisworks.AutoImportMessage,
                        file + " has more than 5,000 clashes. Choose what to read in Navisworks.");
                    line.Text = Dots(App(navisworks), file, "too many clashes to read at once");
                    line.Action = "Choose";
                    line.ActionText = "Choose what to read";
                    state.TrayText = Tray("choose what to read in Navisworks");
                }
                else if (navisworks.AutoImportState == "Failed")
                {
                    state.Tone = line.Tone = Tone.Warn;
                    state.Headline = Or(navisworks.AutoImportMessage, "The clashes could not be read from " + file + ". Try again.");
                    line.Text = Dots(App(navisworks), file, "could not be read");
                    // Try again is offered only when AdapterVersion is set.
                    if (supported) { line.Action = "Read"; line.ActionText = "Try again"; }
                    state.TrayText = Tray("the clashes could not be read");
                }
                else if (!supported)
                {
                    // This is checked after the outcome states, so a Failed or NothingToRead
                    // report still shows on an unsupported connection.
                    state.Tone = line.Tone = Tone.Warn;
                    state.Headline = "Navisworks is using an older Momentum connection";
                    state.Hint = "Save your work and close Navisworks, run the Momentum Companion setup again, then open Navisworks. Until then, use More, Choose what to read in Navisworks.";
                    line.Text = Dots(App(navisworks), file, "older connection");
                    state.TrayText = Tray("Navisworks needs the setup again");
                }
                else if (navisworks.AutoImportState == "Waiting" && earlier != null)
                {
                    // "Read earlier" needs an answer: earlier than when, than what?
                    state.Tone = line.Tone = Tone.Idle;
                    state.Headline = file + " is open in Navisworks";
                    // shown differs from earlier when another reading was chosen or keyed. The
                    // hint points to the list only when both are the same object.
                    state.Hint = ReferenceEquals(shown, earlier)
                        ? "Its clashes were read earlier and are listed below. Choose Read the clashes to check the file again."
                        : "Its clashes were read earlier. Choose Read the clashes to check the file again.";
                    line.Text = Dots(App(navisworks), file, "read earlier");
                    line.Action = "Read";
                    line.ActionText = "Read the clashes";
                    state.TrayText = Tray(file + " is open");
                }
                else
                {
                    // Covers any AutoImportState not handled above, including null.
                    state.Tone = line.Tone = Tone.Idle;
                    state.Headline = file + " is open in Navisworks";
                    state.Hint = "Reading by itself is turned off in Navisworks. Choose Read the clashes.";
                    line.Text = Dots(App(navisworks), file, "not read yet");
                    line.Action = "Read";
                    line.ActionText = "Read the clashes";
                    state.TrayText = Tray(file + " is open");
                }
            }

            // Only a Good headline with no hint of its own gets a Revit next step. It says show in
            // Revit when matched, choose the model when the Revit row asks for it, and otherwise
            // open a model.
            if (state.Tone == Tone.Good && state.Hint == null)
                state.Hint = revit != null && matchedHere(revit)
                    ? "Select a clash, then choose Show in Revit."
                    : state.Revit.Action == "ChooseRevit"
                        ? "Choose the Revit model for this file, then select a clash."
                        : "Open your Revit model to go from a clash to its elements.";

            // Readings keep their own time and notes: their own list group in History, and
            // the same named reading in the Reading picker. Say that once, where a second
            // reading of the open file is what the person is looking at.
            if (shown != null && ReadingLabels.HasHistory(shown, headers))
                state.Hint = (state.Hint == null ? "" : state.Hint + " ")
                    + "Earlier readings and their notes remain in the file list. Choose a reading by its date and time.";

            return state;
        }

        // --------------------------------------------------------------------- helpers

        public const string NothingOpen = "Open the coordinator's NWD in Navisworks. Momentum does the rest.";

        /// <summary>
        /// Blank parts are dropped, so Dots("Revit", "", "matched") gives "Revit · matched" with no
        /// doubled separator.
        /// </summary>
        private static string Dots(params string[] parts)
        {
            return string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        private static string App(HostContext h)
        {
            // A HostYear of zero or less leaves just the host name.
            return h.Host + (h.HostYear > 0 ? " " + h.HostYear.ToString(CultureInfo.InvariantCulture) : "");
        }

        private static string File(HostContext h)
        {
            // DisplayName receives the title only when the path is blank.
            return LocalStore.DisplayName(string.IsNullOrWhiteSpace(h.DocumentPath) ? h.DocumentTitle : h.DocumentPath);
        }

        private static bool Reading(HostContext h, IList<CoordinationPackage> headers)
        {
            // A context counts as reading when the host reports Reading, or when it is Waiting and
            // no earlier reading of its path exists. It also needs an open document, with
            // eligibility empty or Ready. Ranking and the first headline branch both use this
            // test, so they agree.
            return (h.AutoImportState == "Reading" ||
                    (h.AutoImportState == "Waiting" && ReadEarlier(h, headers) == null)) &&
                   h.HasOpenDocument &&
                   (string.IsNullOrEmpty(h.ImportEligibility) || h.ImportEligibility == "Ready");
        }

        // The earlier reading of the open file, ignoring whether it was explicit: a
        // file the session cannot prove the identity of may still have been read.
        private static CoordinationPackage ReadEarlier(HostContext h, IList<CoordinationPackage> headers)
        {
            // Needs an open document with a path. The header FileName is compared with the whole
            // DocumentPath, trimmed and case-insensitively, and the newest parsed ImportedUtc
            // wins.
            if (h == null || !h.HasOpenDocument || string.IsNullOrWhiteSpace(h.DocumentPath))
                return null;
            return headers.Where(p => string.Equals((p.FileName ?? "").Trim(), h.DocumentPath.Trim(), StringComparison.OrdinalIgnoreCase))
                          .OrderByDescending(Read).FirstOrDefault();
        }

        private static DateTime Read(CoordinationPackage p)
        {
            DateTime d;
            // A missing or unparseable ImportedUtc gives MinValue, which sorts last in every
            // descending order here. RoundtripKind keeps a Z or an offset so the UTC conversion is
            // exact, while a value without a kind is converted as if it were local.
            return DateTime.TryParse(p.ImportedUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out d) ? d.ToUniversalTime() : DateTime.MinValue;
        }

        private static string Number(int value)
        {
            // "N0" with the invariant culture gives comma grouping and no decimals, so 5000
            // becomes "5,000".
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        public static string Tray(string state)
        {
            string text = "Momentum Companion: " + state;
            // Longer text becomes its first 60 characters, with trailing spaces trimmed, plus
            // "...". A 70-character text therefore ends at 63 characters or fewer.
            return text.Length <= 63 ? text : text.Substring(0, 60).TrimEnd() + "...";
        }

        public static string ReadNotice(string file, int count)
        {
            // A blank name falls back to a generic phrase. A name longer than 120 characters
            // becomes 117 characters plus "...". A count of 1 takes "It is"; any other count takes
            // "They are".
            file = string.IsNullOrWhiteSpace(file) ? "the coordination model" : file.Trim();
            if (file.Length > 120) file = file.Substring(0, 117).TrimEnd() + "...";
            return LocalStore.CountText(count) + " read from " + file + ". "
                 + (count == 1 ? "It is" : "They are")
                 + " ready in Revit, FentaRel Hub, Clash Detect.";
        }

        private static string Or(string value, string fallback)
        {
            // A blank value falls back; any other value is returned trimmed.
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        private static void Nothing(HomeState state, CoordinationPackage shown)
        {
            state.Tone = Tone.Idle;
            state.Headline = NothingOpen;
            // With nothing open, the hint still points to the reading that would be shown, if
            // there is one.
            state.Hint = shown == null ? null : "Below: " + LocalStore.DisplayName(shown.FileName) + ", read earlier.";
            state.TrayText = Tray("open the coordinator's NWD in Navisworks");
        }
    }

    /// <summary>
    /// How a reading is told apart from the other readings of the same model. A reading
    /// is its own time.
    /// </summary>
    public static class ReadingLabels
    {
        private static string PathOf(CoordinationPackage p)
        {
            // Slashes become backslashes, so "a/b.nwd" and "A\B.NWD" compare equal under the
            // case-insensitive match in ReadingsOf. A null package or name gives "".
            return (p == null ? "" : p.FileName ?? "").Replace('/', '\\');
        }

        /// <summary>
        /// True when more than one reading of this package's file is on record, and so
        /// every reading of it is one of several. The clashes are the same record either
        /// way; the time and the note are not.
        /// </summary>
        public static bool HasHistory(CoordinationPackage p, IEnumerable<CoordinationPackage> all)
        {
            // Counts every entry in all with the same path, including p only if p is in all. A
            // list holding p alone therefore gives false.
            return p != null && ReadingsOf(p, all).Count() > 1;
        }

        private static IEnumerable<CoordinationPackage> ReadingsOf(CoordinationPackage p,
            IEnumerable<CoordinationPackage> all)
        {
            string path = PathOf(p);
            // Null entries are skipped, and a null list counts as empty.
            return (all ?? Enumerable.Empty<CoordinationPackage>()).Where(h => h != null &&
                string.Equals(PathOf(h), path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>"11 Jul 2026, 11:42:05 AM"; "date unavailable" for an unreadable time.</summary>
        public static string When(string utc)
        {
            DateTime at;
            if (!DateTime.TryParse(utc, CultureInfo.InvariantCulture,
                                   DateTimeStyles.RoundtripKind, out at))
                return "date unavailable";
            // The time is shown in local time using the current culture, so month names and the
            // AM/PM designator follow the user's settings while the pattern stays fixed.
            return at.ToLocalTime().ToString("d MMM yyyy, h:mm:ss tt", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The reading picker's text: which file, when, and what the reading holds.
        /// The time comes first so a second reading of one file is told from the first;
        /// a position follows only where readings of one file share the same shown time,
        /// and the reading already open in Navisworks is named last.
        /// </summary>
        public static string Choice(CoordinationPackage p, IEnumerable<CoordinationPackage> all,
            string openId = null)
        {
            if (p == null) return "Choose a reading";
            string file = LocalStore.DisplayName(p.FileName);
            string when = ReadingLabels.When(p.ImportedUtc);
            // Groups by display name rather than full path, and by the formatted local time, so
            // readings of one file within the same second share a group. Ordering by the raw
            // ImportedUtc string and then by Id gives each reading a stable position.
            var readings = (all ?? Enumerable.Empty<CoordinationPackage>())
                .Where(h => h != null &&
                            string.Equals(LocalStore.DisplayName(h.FileName), file, StringComparison.OrdinalIgnoreCase) &&
                            ReadingLabels.When(h.ImportedUtc) == when)
                .OrderBy(h => h.ImportedUtc ?? "", StringComparer.Ordinal)
                .ThenBy(h => h.Id ?? "", StringComparer.Ordinal).ToList();
            int position = readings.FindIndex(h => h.Id == p.Id);
            // The 1-based position is added only when the group holds more than one reading, so
            // the second of two same-second readings gets "· reading 2". A p that is not in all
            // gets index -1 and no position.
            string moment = "read " + when
                          + (readings.Count > 1 && position >= 0
                                ? " · reading " + (position + 1).ToString(CultureInfo.InvariantCulture) : "");
            // The suffixes mark a reading whose ImportMode is "Selected", and a reading whose id
            // equals openId.
            return file + " · " + moment + " · " + LocalStore.CountText(p.IssueCount)
                 + (p.ImportMode == "Selected" ? " · selected clashes" : "")
                 + (p.Id == openId ? " · open in Navisworks now" : "");
        }
    }
}
