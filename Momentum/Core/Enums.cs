/*
 * Declares shared enumerations for workstation absence and signals, monitoring tier, task status
 * and activity kinds; only the absence enum is a bit-flag set, so several reasons can hold
 * together.
 */
using System;

namespace Momentum.Core
{
    [Flags]
    internal enum WorkstationAbsence
    {
        /// <summary>
        /// Zero means no reason is set; others combine by bitwise OR, so Locked | Suspended is 5.
        /// </summary>
        None = 0,
        Locked = 1 << 0,
        Disconnected = 1 << 1,
        Suspended = 1 << 2
    }

    internal enum WorkstationSignal
    {
        Locked,
        Unlocked,
        Disconnected,
        Connected,
        Suspended,
        Resumed
    }

    public enum MonitoringTier
    {
        Full = 0,
        ProjectLevel = 1,
        HoursOnly = 2
    }

    public enum MomentumTaskStatus
    {
        Pending = 0,
        Seen = 1,
        Done = 2,
        Dismissed = 3
    }

    public enum ActivityKind
    {
        SessionStart,
        SessionEnd,
        DocumentOpened,
        DocumentClosed,
        DocumentSaved,
        DocumentSavedAs,
        DocumentSynced,
        DocumentChanged,
        ViewActivated,
        IdleSpanStart,
        IdleSpanEnd,
        WarningResolved,
        Note,
        Present,
        WorkContextChanged,
        CaptureGap
    }
}
