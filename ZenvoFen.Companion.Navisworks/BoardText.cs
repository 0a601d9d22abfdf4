/*
 * Turns the state of the companion connection, the open file and the automatic reading into the
 * words, tone and single action that the Navisworks board shows, and formats clash rows and their
 * details column. Compose is the entry point for the status strip: it checks the connection first,
 * then the document, then its eligibility, then the reading state, and it returns at the first
 * case that applies. Count texts are built from Number, Clashes and ReadCount, so they share one
 * invariant-culture number style. Notes parsing relies on the NoteStart pattern and on
 * FriendlyTime and FriendlyAuthor for each heading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion.Navisworks
{
    // Every word the Navisworks board shows.
    internal static class BoardText
    {
        /// <summary>
        /// Fixed sentences reused by Compose and RevitAnswer; several state the 5,000 limit that
        /// ReadCount, TooMany and ChoiceTooMany also hard-code.
        /// </summary>
        public const string NoFile = "Open the coordinator's NWD to begin";
        public const string Unsaved = "Momentum reads the current clashes from the open model. Saving is not required.";
        public const string Starting = "Starting Momentum Companion";
        public const string NotRunning = "Momentum Companion is not running. Open it from the Start menu.";
        public const string Replaced = "The file on disk was replaced after you opened it. Reopen it in Navisworks.";
        public const string DifferentFile = "A different file is open now.";
        public const string StillWorking = "Momentum is still reading the clashes. Try again in a moment.";
        public const string TooLarge = "This file holds more than Momentum can read in one go. Choose what to read.";
        public const string NotReadAgain = "Momentum did not read this file again by itself. Choose Try again to list its clashes.";
        public const string RepeatedChanges = "Navisworks keeps reporting changes before Momentum can finish reading. Automatic retries are paused. Choose Try again for another attempt.";
        public const string NotOnDisk = "Momentum cannot find this file on disk. Save the coordinator's NWD on this computer and open it from there.";
        public const string PerFileLimit = "Momentum reads up to 5,000 clashes at a time.";
        public const string NotReadYet = "This clash has not been read yet. Choose what to read to add its test.";
        public const string NotMatched = "This file is not matched to the open Revit model yet. Open Momentum Companion (in More) and choose the Revit model.";
        public const string NoRevit = "Open the Revit model first. Then Show in Revit goes to the clash.";

        /// <summary>
        /// "N0" with the invariant culture gives comma thousands separators and no decimals
        /// whatever the user's locale, so 5000 becomes "5,000".
        /// </summary>
        public static string Number(int value) { return value.ToString("N0", CultureInfo.InvariantCulture); }

        /// <summary>
        /// One-based and inclusive, with offset and total clamped at zero: offset 20, count 10,
        /// total 95 gives "21–30 of 95".
        /// </summary>
        public static string PageRange(int offset, int count, int total)
        {
            // An empty page shows only the total, such as "0 of 95", and never a range like "1–0".
            if (count <= 0) return "0 of " + Number(Math.Max(0, total));
            return Number(Math.Max(0, offset) + 1) + "–" + Number(Math.Max(0, offset) + count) + " of " + Number(Math.Max(0, total));
        }

        /// <summary>
        /// Only exactly one takes the singular; 0 gives "0 clashes".
        /// </summary>
        public static string Clashes(int count) { return count == 1 ? "1 clash" : Number(count) + " clashes"; }

        public static string NotAnNwd(string kind)
        {
            // The kind is trimmed and upper-cased before the check, so " rvt" is treated as "RVT"
            // and an empty or null kind is treated like "UNTITLED".
            kind = (kind ?? "").Trim().ToUpperInvariant();
            if (kind.Length == 0 || kind == "UNTITLED")
                return "This model is not saved as an NWD. Clashes are read from the NWD the coordinator sent.";
            // For example, "nwc" gives "This is an NWC file." Article reads the first character,
            // which exists because the empty case returned above.
            return "This is " + Article(kind) + " " + kind + " file. Clashes are read from the NWD the coordinator sent.";
        }

        // "an RVT" and "an NWD", but "a DWF" and "a DWG".
        private static string Article(string kind)
        {
            // The letters are those whose spoken names begin with a vowel sound, so the choice
            // follows how the abbreviation is read aloud: 'N' gives "an", 'D' gives "a".
            return "AEFHILMNORSX".IndexOf(kind[0]) >= 0 ? "an" : "a";
        }

        // The document title is the bare model name. Strip an extension exactly once.
        public static string RevitName(string title)
        {
            title = (title ?? "").Trim();
            // Only one extension can end the title, so the first match returns at once:
            // "Tower.RVT" becomes "Tower", and "a.rvt.rvt" becomes "a.rvt".
            foreach (string ext in new[] { ".rvt", ".rfa", ".rte" })
                if (title.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                    return title.Substring(0, title.Length - ext.Length).Trim();
            return title;
        }

        public static string ReadingProgress(int count, int total)
        {
            // The count is clamped to the range 0 to total, so 120 of 100 reads "100 of 100". A
            // total of zero or less drops the numbers entirely.
            return total > 0
                ? "Reading the clashes: " + Number(Math.Min(Math.Max(count, 0), total)) + " of " + Number(total)
                : "Reading the clashes";
        }

        public static string TooMany(int total) { return "This file has " + Clashes(total) + ". Choose what to read, up to " + Number(5000) + " clashes at a time."; }

        /// <summary>
        /// The partial wording applies only when the count is non-negative and below the total.
        /// That is the same test CanChooseMore makes, so the text and the Choose action agree.
        /// </summary>
        public static string ReadCount(int count, int total)
        {
            // When everything was read, or the count is negative, only the count shows: (300, 300)
            // gives "300 clashes read."
            if (total <= count || count < 0) return Clashes(count) + " read.";
            string text = Number(count) + " of " + Clashes(total) + " read";
            // 300 of 1200 gives "300 of 1,200 clashes read." and 5000 of 8000 adds the note that
            // the reading hit its limit.
            return text + (count >= 5000
                ? ", the limit for this reading. Choose a different set to see other clashes."
                : ".");
        }

        public static bool CanChooseMore(int count, int total) { return count >= 0 && total > count; }

        public static string ChoiceTooMany(int stored)
        {
            // Room is what is left of the per-file 5,000: with 4,200 stored, room is 800. A
            // negative stored value counts as zero here but is still printed as given.
            int room = 5000 - Math.Max(0, stored);
            // 5,000 or more already stored leaves no room, so the message says nothing can be
            // added instead of asking the user to untick down to zero or below.
            if (room <= 0)
                return "Momentum already holds " + Clashes(stored) + " of this file, the most it keeps for one file. Nothing more can be added.";
            return "Momentum already holds " + Clashes(stored) + " of this file and keeps up to " + Number(5000) + " for one file. Untick tests or groups until no more than " + Number(room) + " new clashes are ticked.";
        }

        public static string RevitAnswer(string error, bool automatic, bool revitConnected, out bool problem)
        {
            // Checks run in a set order and the first one that matches decides the text. The
            // problem flag starts true, so only the matches below can clear it.
            string text = (error ?? "").Trim();
            problem = true;
            if (text.Length == 0) return "Revit did not go to the clash.";
            // A "not matched" answer is replaced by advice that depends on whether Revit is
            // connected. It is a problem only when the user asked directly, not on an automatic
            // pass.
            if (text.IndexOf("not matched", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                problem = !automatic;
                return revitConnected ? NotMatched : NoRevit;
            }
            // This exact text, compared without case, means no clash was read yet. It is never
            // shown as a problem.
            if (string.Equals(text, "Select a clash first.", StringComparison.OrdinalIgnoreCase))
            {
                problem = false;
                return NotReadYet;
            }
            // On an automatic pass, a Revit that is busy, a moment behind or
            // reconnecting is not reported as a problem.
            if (automatic &&
                (text.IndexOf("busy or not connected", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 text.IndexOf("moment behind", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 text.IndexOf("Reconnecting", StringComparison.OrdinalIgnoreCase) >= 0))
                problem = false;
            // Unknown texts pass through as they are, cut to 350 characters so one long error
            // cannot flood the board.
            return text.Length > 350 ? text.Substring(0, 350) : text;
        }

        public static string ReadResult(int count, bool revitConnected, string revitTitle)
        {
            // Passing the count as the total makes ReadCount take its "all read" branch, for
            // example "12 clashes read."
            return ReadResult(count, count, revitConnected, revitTitle);
        }

        public static string ReadResult(int count, int total, bool revitConnected, string revitTitle)
        {
            string counted = ReadCount(count, total);
            string name = RevitName(revitTitle);
            // The Revit name comes from RevitName, so a title of "Tower.rvt" shows as "Revit is
            // connected: Tower". A connected Revit with a blank title falls through to the plain
            // sentence.
            if (revitConnected && name.Length > 0) return counted + " Revit is connected: " + name;
            return counted + (revitConnected ? " Revit is connected." : " Open the Revit model to go to a clash.");
        }

        public static BoardStatus Compose(BoardInput input)
        {
            // A null input gets default values, which fall through to the "Connecting to Momentum
            // Companion" state below.
            input = input ?? new BoardInput();
            var status = new BoardStatus
            {
                FileName = input.HasDocument ? (string.IsNullOrWhiteSpace(input.DocumentTitle) ? "Untitled model" : input.DocumentTitle.Trim()) : "No file open",
                Tone = BoardTone.Muted,
                Action = BoardAction.None
            };
            // The checks return in order of precedence: the connection state wins over anything
            // about the file, and file eligibility wins over the reading state.
            if (input.Connection == "Starting") { status.Text = Starting; status.Tone = BoardTone.Accent; status.EmptyHint = "Momentum Companion is starting. The clashes appear here by themselves."; return status; }
            if (input.Connection == "NotRunning")
            {
                status.Text = string.IsNullOrWhiteSpace(input.ConnectionMessage) ? NotRunning : input.ConnectionMessage.Trim();
                status.Tone = BoardTone.Warn;
                // The Open Momentum Companion action is offered only when the companion is
                // installed; otherwise the hint asks for installation.
                if (!input.CompanionMissing) { status.Action = BoardAction.OpenCompanion; status.ActionLabel = "Open Momentum Companion"; }
                status.EmptyHint = input.CompanionMissing ? "The clashes appear here once Momentum Companion is installed." : "The clashes appear here when Momentum Companion is running.";
                return status;
            }
            if (input.Connection == "Problem") { status.Text = string.IsNullOrWhiteSpace(input.ConnectionMessage) ? "Momentum Companion did not answer. Trying again." : input.ConnectionMessage.Trim(); status.Tone = BoardTone.Warn; status.EmptyHint = "The clashes appear here when Momentum Companion answers."; return status; }
            // Any connection value other than the three above and "Connected", including null, is
            // shown as still connecting.
            if (input.Connection != "Connected") { status.Text = "Connecting to Momentum Companion"; status.EmptyHint = "The clashes appear here by themselves."; return status; }
            if (!input.HasDocument) { status.Text = NoFile; status.EmptyHint = "Open the coordinator's NWD in Navisworks. Momentum reads its clashes by itself."; return status; }
            if (input.Eligibility == "ReceivedNwdRequired") { status.Text = NotAnNwd(input.DocumentKind); status.Tone = BoardTone.Warn; status.EmptyHint = "Open the NWD the coordinator sent. Momentum reads its clashes by itself."; return status; }
            // A modified model is not a stop: the hint disappears once clashes are already listed.
            if (input.Eligibility == "Modified") { status.Text = Unsaved; status.Tone = BoardTone.Muted; status.EmptyHint = input.ClashCount > 0 ? null : "The clashes appear here after the open model is read."; return status; }
            if (input.Eligibility == "SourceChanged") { status.Text = string.IsNullOrWhiteSpace(input.EligibilityMessage) ? Replaced : input.EligibilityMessage.Trim(); status.Tone = BoardTone.Warn; status.EmptyHint = "Momentum reads the latest clashes when the model is ready."; return status; }
            // The updating notice gives way when automatic reading has failed or is off, so Try
            // again and Read the clashes stay reachable during an update.
            if (input.Eligibility == "Updating" && input.AutoState != "Failed" && input.AutoState != "Off")
            { status.Text = "Navisworks is updating the model. Momentum will read the clashes when it finishes."; status.Tone = BoardTone.Muted; status.EmptyHint = "Waiting for the current model update to finish."; return status; }
            // Each reading state sets text, tone, action and hint. An unknown or null state falls
            // to the default branch.
            switch (input.AutoState)
            {
                case "Reading":
                    status.Text = input.AutoTotal > 0 ? ReadingProgress(input.AutoCount, input.AutoTotal) : (string.IsNullOrWhiteSpace(input.AutoMessage) ? "Checking the file" : input.AutoMessage.Trim());
                    status.Tone = BoardTone.Accent;
                    status.Action = BoardAction.Stop;
                    status.ActionLabel = "Stop";
                    status.ShowProgress = true;
                    status.Fraction = Math.Max(0, Math.Min(1, input.AutoFraction));
                    status.EmptyHint = "The clashes appear here when reading finishes.";
                    break;
                case "Done":
                    // AutoCount is preferred; a count of zero or less falls back to the total.
                    int read = input.AutoCount > 0 ? input.AutoCount : input.AutoTotal;
                    // The number shown never drops below what the board already lists. With
                    // AutoCount 5000, AutoTotal 8000 and ClashCount 3000, the board shows 5,000.
                    int shown = Math.Max(input.ClashCount, read);
                    // The reading is partial only when some clashes were counted and fewer than
                    // the total are shown. In that example it is partial; with ClashCount 8000 it
                    // is not, and the text becomes "8,000 clashes read."
                    bool partial = input.AutoCount > 0 && input.AutoTotal > input.AutoCount && shown < input.AutoTotal;
                    status.Text = partial ? ReadResult(shown, input.AutoTotal, input.RevitConnected, input.RevitTitle) : ReadResult(shown, input.RevitConnected, input.RevitTitle);
                    status.Tone = BoardTone.Success;
                    status.EmptyHint = "The clashes are being listed.";
                    // Choose what to read is offered only after a partial reading; a complete
                    // reading ends with no action.
                    if (partial && CanChooseMore(shown, input.AutoTotal))
                    {
                        status.Action = BoardAction.Choose;
                        status.ActionLabel = "Choose what to read";
                    }
                    break;
                case "NothingToRead":
                    status.Text = "This file has no clashes or saved viewpoints.";
                    status.EmptyHint = "Nothing to show for this file.";
                    break;
                case "NeedsChoice":
                    status.Text = string.IsNullOrWhiteSpace(input.AutoMessage) ? TooMany(input.AutoTotal) : input.AutoMessage.Trim();
                    status.Tone = BoardTone.Warn;
                    status.Action = BoardAction.Choose;
                    status.ActionLabel = "Choose what to read";
                    status.EmptyHint = input.ClashCount > 0 ? null : "Choose the clash tests you work on. They appear here.";
                    break;
                case "Failed":
                    status.Text = string.IsNullOrWhiteSpace(input.AutoMessage) ? "The clashes could not be read." : input.AutoMessage.Trim();
                    status.Tone = BoardTone.Warn;
                    status.Action = BoardAction.TryAgain;
                    status.ActionLabel = "Try again";
                    status.EmptyHint = input.ClashCount > 0 ? null : "Choose Try again to read the clashes.";
                    break;
                case "Off":
                    // With clashes already listed, turning reading off still reports them and
                    // offers no action. With none, the board offers Read the clashes.
                    status.Text = input.ClashCount > 0 ? ReadResult(input.ClashCount, input.RevitConnected, input.RevitTitle) : "Automatic reading is off. Choose Read the clashes when you are ready.";
                    status.Tone = input.ClashCount > 0 ? BoardTone.Success : BoardTone.Muted;
                    status.Action = input.ClashCount > 0 ? BoardAction.None : BoardAction.ReadClashes;
                    status.ActionLabel = input.ClashCount > 0 ? null : "Read the clashes";
                    status.EmptyHint = "Choose Read the clashes, or turn on automatic reading below.";
                    break;
                // This also covers a null state before any reading starts; the reader's own
                // message is shown when it has one.
                default:
                    status.Text = string.IsNullOrWhiteSpace(input.AutoMessage) ? "Getting ready to read the clashes" : input.AutoMessage.Trim();
                    status.Tone = BoardTone.Accent;
                    status.EmptyHint = "The clashes appear here by themselves.";
                    break;
            }
            return status;
        }

        public static string CoordinatorStatus(string original)
        {
            original = (original ?? "").Trim();
            // Blank or "Not supplied", compared without case, counts as no coordinator status.
            // RowFacts and Details both use a null result to skip the line.
            if (original.Length == 0 || string.Equals(original, "Not supplied", StringComparison.OrdinalIgnoreCase)) return null;
            return "coordinator: " + original;
        }

        // The small facts under a row's title. Status is left out, the chips
        // and the details column show it already.
        public static List<string> RowFacts(CoordinationIssue issue)
        {
            var facts = new List<string>();
            if (issue == null) return facts;
            // The test name takes the first slot; a viewpoint without one shows "Saved viewpoint"
            // instead. After that come the group marker, the group path and the coordinator
            // status, in that order.
            if (!string.IsNullOrWhiteSpace(issue.TestName)) facts.Add(issue.TestName.Trim());
            else if (issue.Kind == "Viewpoint") facts.Add("Saved viewpoint");
            if (issue.Kind == "Group") facts.Add("Clash group");
            if (!string.IsNullOrWhiteSpace(issue.GroupPath)) facts.Add(issue.GroupPath.Trim());
            string coordinator = CoordinatorStatus(issue.OriginalStatus);
            if (coordinator != null) facts.Add(coordinator);
            return facts;
        }

        public static string ElementLine(ElementReference element)
        {
            if (element == null) return "";
            // Falls back from display name to category to "Element", then adds ", source model"
            // when the model name is known.
            string item = (element.DisplayName ?? "").Trim();
            if (item.Length == 0) item = (element.Category ?? "").Trim();
            if (item.Length == 0) item = "Element";
            string source = (element.SourceModelName ?? "").Trim();
            return source.Length == 0 ? item : item + ", " + source;
        }

        // Navisworks comment lines open "[yyyy-MM-dd HH:mm:ss.ffffff] Name
        // (Status, source comment id): ", matched one per line, because a note
        // can carry its own brackets mid line.
        private static readonly Regex NoteStart = new Regex(
            @"^\[(?<time>[^\]\r\n]{10,40})\] (?<author>[^\r\n]*?) \((?<status>[^,()\r\n]*), source comment (?<id>\d+)\): ",
            RegexOptions.CultureInvariant | RegexOptions.Multiline);

        // Trims a trailing "(...)" and the machine an account signed in from,
        // leaving the account name alone.
        public static string FriendlyAuthor(string author)
        {
            // "CORP\reviewer (WS01)" first loses " (WS01)", then everything up to the last
            // backslash, leaving "reviewer".
            author = (author ?? "").Trim();
            // The index must be above zero, so a name that begins with " (" keeps its brackets and
            // cannot become empty.
            int signedIn = author.IndexOf(" (", StringComparison.Ordinal);
            if (signedIn > 0 && author.EndsWith(")", StringComparison.Ordinal))
                author = author.Substring(0, signedIn).Trim();
            // A trailing backslash is left in place, so the result is never cut to nothing at this
            // step.
            int computer = author.LastIndexOf('\\');
            if (computer >= 0 && computer < author.Length - 1) author = author.Substring(computer + 1);
            // An empty author, whether blank from the start or after trimming, is shown as
            // "Someone".
            return author.Length == 0 ? "Someone" : author;
        }

        // A note's time converted to the local clock, reading
        // "Jul 1, 2026 4:41 PM". An unreadable one comes back empty.
        public static string FriendlyTime(string utc, TimeZoneInfo zone = null)
        {
            DateTime parsed;
            // RoundtripKind keeps any offset or "Z" in the text. A time with no offset parses as
            // Unspecified, which ToUniversalTime treats as local time.
            if (!DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)) return "";
            // The zone parameter lets a caller choose the clock; null uses the machine's local
            // zone. The output uses invariant month names and AM/PM.
            return TimeZoneInfo.ConvertTimeFromUtc(parsed.ToUniversalTime(), zone ?? TimeZoneInfo.Local)
                               .ToString("MMM d, yyyy h:mm tt", CultureInfo.InvariantCulture);
        }

        // The coordinator's note broken into one entry per note, each with a
        // readable "who, when", split on Navisworks' own "[time] Name (Status,
        // source comment N): " markers rather than on line breaks, because a
        // typed note can itself continue across several lines. A note that
        // does not open with that marker comes back whole with no heading.
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> CoordinatorNotes(string original, TimeZoneInfo zone = null)
        {
            var notes = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            original = original ?? "";
            // Blank or null notes give an empty list, so Details adds no coordinator heading.
            if (original.Trim().Length == 0) return notes;
            // Multiline mode lets ^ match at each line start, so a marker counts only at the start
            // of a line.
            MatchCollection matches = NoteStart.Matches(original);
            // If the text does not open with a marker, it is kept whole under an empty heading.
            // Text before a later marker is then not split off.
            if (matches.Count == 0 || matches[0].Index != 0)
            {
                notes.Add(new System.Collections.Generic.KeyValuePair<string, string>("", original.Trim()));
                return notes;
            }
            // Each note's text runs from the end of its marker to the start of the next marker, or
            // to the end of the string for the last one.
            for (int i = 0; i < matches.Count; i++)
            {
                Match opening = matches[i];
                int begins = opening.Index + opening.Length;
                int ends = i + 1 < matches.Count ? matches[i + 1].Index : original.Length;
                string text = original.Substring(begins, ends - begins).Trim();
                string who = opening.Groups["author"].Value.Trim();
                string when = FriendlyTime(opening.Groups["time"].Value, zone);
                // The heading joins author and time with a comma. Either one alone is used when
                // the other is empty, and both empty give an empty heading.
                string heading = who.Length == 0 ? when : (when.Length == 0 ? who : who + ", " + when);
                notes.Add(new System.Collections.Generic.KeyValuePair<string, string>(heading, text));
            }
            return notes;
        }

        // The details column of the review board.
        public static List<DetailLine> Details(CoordinationIssue issue, TimeZoneInfo zone = null)
        {
            // Each line pairs a style name ("Title", "Muted", "Heading", "Body") with its text,
            // top to bottom.
            var lines = new List<DetailLine>();
            // With no selection, the column holds this one hint line.
            if (issue == null) { lines.Add(new DetailLine("Muted", "Select a clash to see its details.")); return lines; }
            lines.Add(new DetailLine("Title", string.IsNullOrWhiteSpace(issue.Title) ? "Clash" : issue.Title.Trim()));

            // Status is shown as stored, with no normalising to the four board states; only a
            // blank status reads "Open".
            var status = new List<string> { "Status: " + (string.IsNullOrWhiteSpace(issue.Status) ? "Open" : issue.Status) };
            if (CoordinatorStatus(issue.OriginalStatus) != null) status.Add("Coordinator: " + issue.OriginalStatus.Trim());
            if (!string.IsNullOrWhiteSpace(issue.SourceAssignee)) status.Add("Assigned by the coordinator to " + issue.SourceAssignee.Trim());
            // The parts are joined as sentences, for example "Status: Open. Coordinator: Active."
            lines.Add(new DetailLine("Muted", string.Join(". ", status) + "."));

            if (issue.Kind == "Viewpoint") lines.Add(new DetailLine("Body", "This is a saved viewpoint. It has a camera and comments, no elements."));
            else if (issue.Kind == "Group") lines.Add(new DetailLine("Body", "This is a clash group. Its elements are on the clashes inside it."));
            else
            {
                lines.Add(new DetailLine("Heading", "Elements"));
                // Null participants are skipped before formatting, so an empty or all-null list
                // gives the "does not name the elements" line.
                var elements = (issue.Participants ?? new List<ElementReference>()).Where(p => p != null).Select(ElementLine).ToList();
                if (elements.Count == 0) lines.Add(new DetailLine("Muted", "The NWD does not name the elements of this clash."));
                else foreach (string line in elements) lines.Add(new DetailLine("Body", line));
            }
            // The same zone is passed through so coordinator times and review-note times use one
            // clock.
            List<KeyValuePair<string, string>> coordinatorNotes = CoordinatorNotes(issue.OriginalNotes, zone);
            if (coordinatorNotes.Count > 0)
            {
                lines.Add(new DetailLine("Heading", "Coordinator notes"));
                foreach (KeyValuePair<string, string> note in coordinatorNotes)
                {
                    // A note with no heading, from unmarked text, shows only its body; an empty
                    // body adds no line.
                    if (note.Key.Length > 0) lines.Add(new DetailLine("Muted", note.Key));
                    if (note.Value.Length > 0) lines.Add(new DetailLine("Body", note.Value));
                }
            }
            // Newest first.
            var notes = (issue.Notes ?? new List<ReviewNote>()).Where(n => n != null).ToList();
            if (notes.Count > 0)
            {
                lines.Add(new DetailLine("Heading", "Our notes"));
                // The list is walked from its last entry to its first.
                for (int i = notes.Count - 1; i >= 0; i--)
                {
                    ReviewNote note = notes[i];
                    string when = FriendlyTime(note.CreatedUtc, zone);
                    string who = FriendlyAuthor(note.Author);
                    lines.Add(new DetailLine("Muted", when.Length == 0 ? who : who + ", " + when));
                    string body = (note.Text ?? "").Trim();
                    // A note with no text is read as a status change and states the status, with
                    // blank shown as "Open".
                    lines.Add(new DetailLine("Body", body.Length > 0 ? body : "Status set to " + (string.IsNullOrWhiteSpace(note.Status) ? "Open" : note.Status) + "."));
                }
            }
            return lines;
        }
    }
}
