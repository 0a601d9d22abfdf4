using System;

namespace Momentum.Core
{
    /// <summary>A Momentum Workspace task assigned to this modeler (the task document's fields).</summary>
    public sealed class TaskRecord
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public string Priority { get; set; }
        public string Status { get; set; }
        public string KanbanStatus { get; set; }
        public string ProjectId { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime? DueUtc { get; set; }
        public DateTime? RemindAtUtc { get; set; }
        public DateTime? SnoozeUntilUtc { get; set; }
        public DateTime? SeenUtc { get; set; }
        public DateTime? DoneUtc { get; set; }
        public DateTime? DismissedUtc { get; set; }
        /// <summary>Complete when the Done write recorded it: status or kanban status Done.</summary>
        public bool IsComplete => string.Equals(Status, "Done", StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(KanbanStatus, "Done", StringComparison.OrdinalIgnoreCase);
        public bool IsRejected { get; set; }
        public string RejectedBy { get; set; }
        public string RejectReason { get; set; }
        public string RejectFileId { get; set; }
        public string ScopeStatus { get; set; }
        public string ScopeReason { get; set; }
        public string WorkReason { get; set; }
        public string CostCode { get; set; }
        public string RevisionReference { get; set; }
        public string ChangeOrderId { get; set; }
        public string ChangeOrderStatus { get; set; }

        /// <summary>The status text as a status value; a missing or unknown status is Pending.</summary>
        public MomentumTaskStatus GetStatus()
        {
            MomentumTaskStatus status;
            return !string.IsNullOrWhiteSpace(Status) &&
                   Enum.TryParse(Status.Trim(), true, out status) &&
                   Enum.IsDefined(typeof(MomentumTaskStatus), status)
                ? status : MomentumTaskStatus.Pending;
        }
    }
}
