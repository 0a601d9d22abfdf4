namespace Momentum.Core

{

    /// <summary>One dated schedule item as returned by the schedule query.</summary>

    public sealed class ScheduleItemRecord

    {

        public string? Id;

        public string? ProjectId;

        public string? ScheduleType;

        public string? Label;

        /// <summary>
        /// Kept as yyyy-MM-dd text; ScheduleListener compares dates as plain strings.
        /// </summary>
        public string? StartDate;

        public string? EndDate;

        public string? Status;

        public bool Draft;

    }

}
