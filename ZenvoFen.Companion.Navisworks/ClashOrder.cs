using System;
using System.Collections.Generic;
using System.Linq;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion.Navisworks
{
    // Arranges what the file holds for the board. Kept apart from the Autodesk Navisworks API.
    internal static class ClashOrder
    {
        public const string All = "All";
        public const string Viewpoints = "Saved viewpoints";

        // The states a row can be changed to.
        public static readonly string[] Statuses = new[] { "Open", "In progress", "Ready for review", "Reopened" };

        // A state outside those four, or none, reads as Open.
        public static string StatusOf(CoordinationIssue issue)
        {
            return issue != null && !string.IsNullOrWhiteSpace(issue.Status) && Array.IndexOf(Statuses, issue.Status) >= 0 ? issue.Status : "Open";
        }

        // A viewpoint has no clash test and says so in the header instead.
        public static string GroupName(CoordinationIssue issue)
        {
            if (issue == null) return "Clashes";
            if (issue.Kind == "Viewpoint") return Viewpoints;
            return string.IsNullOrWhiteSpace(issue.TestName) ? "Clashes" : issue.TestName.Trim();
        }

        // Every word typed filters on its own, so two words need not appear side by side.
        public static bool Matches(CoordinationIssue issue, string search)
        {
            if (issue == null) return false;
            if (string.IsNullOrWhiteSpace(search)) return true;
            string fields = string.Join(" ", new[]
            {
                issue.Title, issue.TestName, issue.GroupPath, issue.Status,
                issue.OriginalStatus, issue.SourceAssignee, issue.Assignee
            });
            foreach (string word in search.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (fields.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0) return false;
            }
            return true;
        }

        // The chips shown above the list: a count for every status plus All, over what the search found.
        public static Dictionary<string, int> Counts(IEnumerable<CoordinationIssue> issues, string search)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal) { { All, 0 } };
            foreach (string status in Statuses) counts[status] = 0;
            foreach (CoordinationIssue issue in issues ?? Enumerable.Empty<CoordinationIssue>())
            {
                if (!Matches(issue, search)) continue;
                counts[All]++;
                counts[StatusOf(issue)]++;
            }
            return counts;
        }

        // Where a clash sits, as one sortable string.
        // A group is listed under its own name as well, so it heads the clashes inside it.
        private static string Folder(CoordinationIssue issue)
        {
            string path = (issue.GroupPath ?? "").Trim();
            if (issue.Kind != "Group") return path;
            string name = (issue.Title ?? "").Trim();
            return path.Length == 0 ? name : path + " / " + name;
        }

        // The rows as the Navisworks board draws them: the tests stay in natural
        // order, saved viewpoints come last, and every list reads from its top.
        public static List<BoardRow> Build(IEnumerable<CoordinationIssue> issues, string status, string search)
        {
            string wanted = string.IsNullOrEmpty(status) || status == All ? null : status;
            var rows = new List<BoardRow>();
            foreach (var group in (issues ?? Enumerable.Empty<CoordinationIssue>()).Where(i => Matches(i, search) && (wanted == null || StatusOf(i) == wanted))
                                                                                   .GroupBy(GroupName, StringComparer.OrdinalIgnoreCase)
                                                                                   .OrderBy(g => string.Equals(g.Key, Viewpoints, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                                                                                   .ThenBy(g => g.Key, NaturalText.Instance))
            {
                List<CoordinationIssue> inGroup = group.OrderBy(Folder, NaturalText.Instance)
                                                       .ThenBy(i => i.Kind == "Group" ? 0 : 1)
                                                       .ThenBy(i => i.Title, NaturalText.Instance)
                                                       .ThenBy(i => i.Id, StringComparer.Ordinal)
                                                       .ToList();
                rows.Add(new BoardRow { IsHeader = true, Header = group.Key, Count = inGroup.Count });
                foreach (var member in inGroup) rows.Add(new BoardRow { Issue = member });
            }
            return rows;
        }
    }
}
