/*
 * Turns one coordination issue into an ordered list of styled lines for a details view: title,
 * test and group, coordinator status, elements, our notes and coordinator notes. ClashOrder
 * supplies the kind word, note timestamps and author names. The identifiers flag adds Revit
 * identities and the clash reference, and sets whether the closing link reads Details or Hide
 * details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion
{
    // One line of a clash's details, with the style it is drawn in.
    public sealed class DetailLine
    {
        public LineStyle Style;
        public string Text;
    }

    // The words behind the "Details".
    public static class ClashDetails
    {
        public const string Prompt = "Select a clash to see its elements and notes.";
        public const string More = "Details";
        public const string Less = "Hide details";

        /// <summary>
        /// Lines are appended in display order through the local add helper, and a null issue
        /// yields only the muted prompt line.
        /// </summary>
        public static List<DetailLine> Describe(CoordinationIssue issue, bool identifiers)
        {
            var lines = new List<DetailLine>();
            Action<LineStyle, string> add = (style, text) => lines.Add(new DetailLine { Style = style, Text = text });
            if (issue == null) { add(LineStyle.Muted, Prompt); return lines; }
            // A blank title falls back to the kind word, so Kind "Group" gives "Unnamed group" and
            // any unrecognised kind gives "Unnamed clash".
            add(LineStyle.Title, string.IsNullOrWhiteSpace(issue.Title) ? "Unnamed " + ClashOrder.Word(issue.Kind) : issue.Title.Trim());

            var test = (issue.TestName ?? "").Trim();
            var group = (issue.GroupPath ?? "").Trim();
            // Empty parts become null and are filtered out, so a test with no group gives only
            // "Clash test: …" with no stray separator.
            if (test.Length > 0 || group.Length > 0)
                add(LineStyle.Text, string.Join(" · ", new[] {
                    test.Length > 0 ? "Clash test: " + test : null,
                    group.Length > 0 ? "Group: " + group : null }.Where(p => p != null)));

            var coordinatorStatus = (issue.OriginalStatus ?? "").Trim();
            var assigned = (issue.SourceAssignee ?? "").Trim();
            // A status takes the line, with any assignee appended. An assignee alone gets its own
            // wording, and when both are blank no line is added.
            if (coordinatorStatus.Length > 0)
                add(LineStyle.Text, "Coordinator status: " + coordinatorStatus + (assigned.Length > 0 ? " · assigned to " + assigned : ""));
            else if (assigned.Length > 0)
                add(LineStyle.Text, "Coordinator assigned to: " + assigned);

            add(LineStyle.Heading, "Elements");
            var participants = issue.Participants ?? new List<ElementReference>();
            // A null or empty participant list still gets one explanatory line chosen by kind, so
            // the Elements heading never stands bare.
            if (participants.Count == 0)
                add(LineStyle.Text, issue.Kind == "Viewpoint"
                    ? "This is a saved viewpoint: a camera and comments, no elements. Use Show in Navisworks."
                    : issue.Kind == "Group"
                        ? "This is a clash group. Its elements are on the clashes inside it. Use Show in Navisworks, or select one of its clashes."
                        : "No elements came with this clash. Use Show in Navisworks.");
            foreach (var p in participants)
            {
                // The name prefers DisplayName, then Category, then "Element". The category is
                // appended in brackets only when it differs ignoring case, so "Door" with category
                // "Doors" gives "Door (Doors)", while category "Doors" alone stays "Doors".
                var name = !string.IsNullOrWhiteSpace(p.DisplayName) ? p.DisplayName.Trim() : !string.IsNullOrWhiteSpace(p.Category) ? p.Category.Trim() : "Element";
                if (!string.IsNullOrWhiteSpace(p.Category) && !string.Equals(p.Category.Trim(), name, System.StringComparison.OrdinalIgnoreCase)) name = name + " (" + p.Category.Trim() + ")";
                add(LineStyle.Text, name + (string.IsNullOrWhiteSpace(p.SourceModelName) ? "" : " in " + p.SourceModelName.Trim()));
                // With identifiers on, each element gets exactly one indented line: the unique id
                // if present, else the element number, else a note that neither came.
                if (identifiers)
                    add(LineStyle.Indented, !string.IsNullOrWhiteSpace(p.RevitUniqueId) ? "Revit identity: " + p.RevitUniqueId
                        : !string.IsNullOrWhiteSpace(p.RevitElementId) ? "Element number: " + p.RevitElementId
                        : "No Revit identity came with this element.");
            }

            add(LineStyle.Heading, "Our notes");
            // AsEnumerable makes this the LINQ Reverse, which yields a reversed copy. List's own
            // Reverse would reorder the issue's stored notes in place.
            var notes = (issue.Notes ?? new List<ReviewNote>()).AsEnumerable().Reverse().ToList();
            if (notes.Count == 0) add(LineStyle.Muted, "No notes yet.");
            foreach (var n in notes)
            {
                // Only non-blank parts are joined, so an unparsable timestamp (When returns "") or
                // a missing status drops out rather than leaving an empty segment.
                add(LineStyle.Muted, string.Join(" · ", new[] { ClashOrder.When(n.CreatedUtc), ClashOrder.Person(n.Author), n.Status }.Where(p => !string.IsNullOrWhiteSpace(p))));
                add(LineStyle.Text, string.IsNullOrWhiteSpace(n.Text) ? "Status saved without a note." : n.Text.Trim());
            }

            // The raw clash identifier is a support detail, not something a coordinator needs to read every row for.
            add(LineStyle.Heading, "Coordinator notes");
            add(LineStyle.Text, string.IsNullOrWhiteSpace(issue.OriginalNotes) ? "None." : issue.OriginalNotes.Trim());
            if (identifiers) add(LineStyle.Indented, "Clash reference: " + issue.Id);

            // The toggle appears only when there is something to reveal or hide: elements are
            // present, or identifiers are already shown, in which case it reads Hide details.
            if (participants.Count > 0 || identifiers) add(LineStyle.Link, identifiers ? Less : More);
            return lines;
        }
    }
}
