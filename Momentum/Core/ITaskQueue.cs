using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Momentum.Core
{
    /// <summary>
    /// Task fetch / update path used by the UI.
    /// </summary>
    public interface ITaskQueue
    {
        event Action<IReadOnlyList<TaskRecord>> TasksRefreshed;

        void Tick();

        bool UpdateTaskStatus(TaskRecord task, MomentumTaskStatus newStatus);

        bool SnoozeTask(TaskRecord task, TimeSpan snoozeFor);

        /// <summary>
        /// With both flags false, Done and Dismissed tasks are left out; each flag adds its status
        /// back.
        /// </summary>
        List<TaskRecord> ListMyTasks(bool includeDone = false, bool includeDismissed = false);

        /// <summary>
        /// Most recent tick pull (wall time UTC).
        /// </summary>
        DateTime LastTickUtc { get; }
    }
}
