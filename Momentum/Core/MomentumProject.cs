using System.Collections.Generic;
using System.Linq;

namespace Momentum.Core
{
    /// <summary>A Momentum Workspace project: names and terms to match models by, assigned modelers, checklist.</summary>
    public sealed class MomentumProject
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ProjectNumber { get; set; }
        public List<string> MatchTerms { get; set; } = new List<string>();
        public List<string> DocumentMatchTerms { get; set; } = new List<string>();
        public List<string> Aliases { get; set; } = new List<string>();
        public List<string> AssignedModelerIds { get; set; } = new List<string>();
        public bool IsArchived { get; set; }
        public List<ChecklistItemRecord> Checklist { get; set; } = new List<ChecklistItemRecord>();

        public int ChecklistDone => Checklist == null ? 0 : Checklist.Count(i => i != null && i.Done);
    }

    /// <summary>One project checklist item; its text may start with a "[Category]" prefix.</summary>
    public sealed class ChecklistItemRecord
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool Done { get; set; }
        public string DoneBy { get; set; }

        public void SplitCategory(out string category, out string text)
        {
            var t = (Text ?? "").Trim();
            int close = t.StartsWith("[") ? t.IndexOf(']') : -1;
            if (close > 1)
            {
                category = t.Substring(1, close - 1).Trim();
                text = t.Substring(close + 1).Trim();
            }
            else
            {
                category = "General";
                text = t;
            }
        }
    }
}
