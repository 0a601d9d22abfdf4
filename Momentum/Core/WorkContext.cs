using System.Collections.Generic;

namespace Momentum.Core
{
    /// <summary>Task attribution carried by WorkContextChanged events.</summary>
    internal static class WorkContext
    {
        /// <summary>The non-secret identity of the task being worked on; null for none.</summary>
        internal static string Detail(TaskRecord task)
        {
            if (task == null || string.IsNullOrEmpty(task.Id)) return null;
            return JsonMini.Serialize(new Dictionary<string, object>
            {
                ["taskId"] = task.Id,
                ["projectId"] = task.ProjectId
            });
        }

        /// <summary>
        /// The last WorkContextChanged among the events about to be trimmed
        /// (indices 1..trimCount), so the attribution in force survives the trim; null if none.
        /// </summary>
        internal static ActivityEvent BoundaryForTrim(List<ActivityEvent> events, int trimCount)
        {
            if (events == null) return null;
            for (int i = System.Math.Min(trimCount, events.Count - 1); i >= 1; i--)
                if (events[i].Kind == ActivityKind.WorkContextChanged) return events[i];
            return null;
        }
    }
}
