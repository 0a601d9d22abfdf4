/*
 * Decides how the panel buckets, orders, filters and labels clashes, apart from any form. Groups
 * buckets issues by GroupOf and ranks named tests first, then Other clashes, then Saved
 * viewpoints. It sorts groups and their items with the Natural comparer, breaking equal titles by
 * Id. Matches, When, Person and Word supply search and display text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion
{
    // How the panel arranges, names, and finds clashes. Kept out of the forms so the arrangement can be reasoned about
    // without a Navisworks window under it.
    public static class ClashOrder
    {
        public const string Viewpoints = "Saved viewpoints";
        public const string Other = "Other clashes";

        public static readonly string[] Statuses = new[] { "Open", "In progress", "Ready for review", "Reopened" };

        // C1-2 < C1-10, and C3 is not lost at the end the way plain alphabetical order would put it.
        public static int Natural(string a, string b)
        {
            // Nulls compare as empty strings, so null and "" are equal and sort before any
            // non-empty string.
            a = a ?? "";
            b = b ?? "";
            var ia = 0;
            var ib = 0;
            while (ia < a.Length && ib < b.Length)
            {
                // Digit runs compare as numbers without parsing. Leading zeros are stripped, a
                // shorter run is smaller, and equal lengths compare digit by digit, so runs of any
                // length never overflow.
                if (char.IsDigit(a[ia]) && char.IsDigit(b[ib]))
                {
                    var ja = ia;
                    var jb = ib;
                    while (ia < a.Length && char.IsDigit(a[ia])) ia++;
                    while (ib < b.Length && char.IsDigit(b[ib])) ib++;
                    var na = a.Substring(ja, ia - ja).TrimStart('0');
                    var nb = b.Substring(jb, ib - jb).TrimStart('0');
                    // For "C1-10" against "C1-2", the runs "10" and "2" have lengths 2 and 1, so
                    // the result is 1.
                    if (na.Length != nb.Length) return na.Length < nb.Length ? -1 : 1;
                    var c0 = string.CompareOrdinal(na, nb);
                    if (c0 != 0) return c0 < 0 ? -1 : 1;
                    // Equal values such as "007" and "7" continue past both runs, and their
                    // spelling difference is left to the final tie-break.
                    continue;
                }
                // Other characters compare by their upper-invariant code, so "a" and "A" tie at
                // this step.
                var c = char.ToUpperInvariant(a[ia]).CompareTo(char.ToUpperInvariant(b[ib]));
                if (c != 0) return c < 0 ? -1 : 1;
                ia++;
                ib++;
            }
            // If one string runs out first, that string sorts earlier.
            if (ia < a.Length) return 1;
            if (ib < b.Length) return -1;
            // Strings equal under the rules above, like "c1" and "C1" or "07" and "7", are split
            // by ordinal order, so only identical strings return 0.
            return Math.Sign(string.CompareOrdinal(a, b));
        }

        public static string GroupOf(CoordinationIssue issue)
        {
            if (issue.Kind == "Viewpoint") return Viewpoints;
            return string.IsNullOrWhiteSpace(issue.TestName) ? Other : issue.TestName.Trim();
        }

        public sealed class Group { public string Name; public List<CoordinationIssue> Items = new List<CoordinationIssue>(); }

        // Named clash tests come first, then other clashes; saved viewpoints, which are the coordination record rather
        // than work queued against a model, come last.
        public static List<Group> Groups(IEnumerable<CoordinationIssue> rows)
        {
            // Case-insensitive keys put "Level 2" and "level 2" into one group, named by whichever
            // spelling arrived first.
            var byName = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                var name = GroupOf(row);
                Group g;
                if (!byName.TryGetValue(name, out g)) { g = new Group { Name = name }; byName[name] = g; }
                g.Items.Add(row);
            }
            // Rank 0 is a named test, 1 is Other and 2 is Viewpoints, and groups within a rank
            // sort naturally by name.
            Func<Group, int> rank = g => g.Name == Viewpoints ? 2 : g.Name == Other ? 1 : 0;
            var result = byName.Values.ToList();
            result.Sort((x, y) => rank(x) == rank(y) ? Natural(x.Name, y.Name) : rank(x).CompareTo(rank(y)));
            foreach (var g in result)
                g.Items.Sort((x, y) =>
                {
                    var c = Natural(x.Title, y.Title);
                    // Equal titles fall back to ordinal Id so the item order is deterministic.
                    return c != 0 ? c : string.CompareOrdinal(x.Id, y.Id);
                });
            return result;
        }

        public static bool Matches(CoordinationIssue issue, string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return true;
            // Null fields concatenate as empty. The trimmed query is a case-insensitive substring
            // test on the joined text, so a query containing a space can match across two fields.
            var hay = issue.Title + " " + issue.TestName + " " + issue.Assignee + " " + issue.GroupPath + " " + issue.Status;
            return hay.IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string When(string utc)
        {
            DateTime at;
            // Null or unparsable input gives "". RoundtripKind keeps a trailing Z as UTC, so
            // ToLocalTime shifts it to the machine's zone.
            if (!DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out at)) return "";
            return at.ToLocalTime().ToString("d MMM yyyy, h:mm tt", CultureInfo.CurrentCulture);
        }

        public static string Person(string author)
        {
            var p = (author ?? "").Replace(" (local pilot)", "").Trim();
            var i = p.LastIndexOf('\\');
            if (i >= 0 && i < p.Length - 1) p = p.Substring(i + 1);
            return p.Length == 0 ? "Someone" : p;
        }

        public static string Word(string kind)
        {
            // Any kind other than Viewpoint or Group, including null, reads as "clash".
            return kind == "Viewpoint" ? "viewpoint" : kind == "Group" ? "group" : "clash";
        }
    }
}
