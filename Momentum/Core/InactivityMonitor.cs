using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Momentum.Core
{
    /// <summary>
    /// Watches for periods without system input and writes IdleSpanStart/End, Present and CaptureGap events
    /// to the activity log. Tracking is paused while the workstation is locked, suspended or disconnected,
    /// while the foreground application is not a supported work application, and across clock
    /// discontinuities or delayed observations.
    /// </summary>
    public sealed class InactivityMonitor
    {
        [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("kernel32.dll", EntryPoint = "GetTickCount64")]
        private static extern ulong GetTickCount64();

        private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

        /// <summary>A longer interval between two observations is treated as a delayed observation.</summary>
        private static readonly TimeSpan ObservationLimit = TimeSpan.FromSeconds(30);

        public static readonly TimeSpan PresenceHeartbeat = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan InputCorroboration = TimeSpan.FromSeconds(5);

        private readonly Action<ActivityEvent> _append;
        private readonly Func<DateTime> _lastServerVisible;
        private readonly Func<DateTime> _utcNow;
        private readonly Func<TimeSpan?> _inputSilence;
        private readonly Func<long> _elapsedMilliseconds;
        private readonly Func<bool?> _supportedForeground;
        private readonly Func<bool> _confirmedMeeting;
        private readonly Func<DateTime?> _foregroundActivation;
        private readonly Func<ForegroundWorkEvidence> _foregroundEvidence;
        private readonly DateTime _monitorStartedUtc;
        private readonly object _gate = new object();
        private ForegroundWorkEvidence _lastForegroundEvidence;
        private DateTime? _activityCreditFloorUtc;
        private DateTime _lastActivityUtc;
        private DateTime? _idleStartedUtc;
        private DateTime _lastObservationUtc;
        private long _lastObservationMilliseconds;
        private TimeSpan _threshold;
        private bool _stopped;
        private WorkstationAbsence _workstationAbsence;
        private DateTime? _resumeInputAfterUtc;
        private bool _unsupportedForeground;
        private DateTime? _lastExcludedObservationUtc;
        private DateTime _lastPresentUtc;

        /// <summary>
        /// The threshold can be changed after construction; changes are ignored once the monitor has stopped.
        /// </summary>
        public TimeSpan Threshold
        {
            get { lock (_gate) { return _threshold; } }
            set { lock (_gate) { if (!_stopped) _threshold = value; } }
        }

        public InactivityMonitor(ActivityLog log, TimeSpan threshold, Func<bool> confirmedMeeting = null,
            Func<DateTime?> foregroundActivation = null, Func<ForegroundWorkEvidence> foregroundEvidence = null)
            : this(log.Append,
                   () => log.LastServerVisibleRevitEventUtc,
                   threshold,
                   () => DateTime.UtcNow,
                   SystemInputSilence,
                   () => (long)GetTickCount64(),
                   SupportedWorkApplication.IsForegroundSupported,
                   confirmedMeeting,
                   foregroundActivation,
                   foregroundEvidence)
        {
        }

        internal InactivityMonitor(Action<ActivityEvent> append, Func<DateTime> lastServerVisible,
            TimeSpan threshold, Func<DateTime> utcNow, Func<TimeSpan?> inputSilence,
            Func<long> elapsedMilliseconds,
            Func<bool?> supportedForeground = null,
            Func<bool> confirmedMeeting = null,
            Func<DateTime?> foregroundActivation = null,
            Func<ForegroundWorkEvidence> foregroundEvidence = null)
        {
            _append = append;
            _lastServerVisible = lastServerVisible;
            _utcNow = utcNow;
            _inputSilence = inputSilence;
            _elapsedMilliseconds = elapsedMilliseconds;
            _supportedForeground = supportedForeground ?? (() => true);
            _confirmedMeeting = confirmedMeeting ?? (() => false);
            _foregroundActivation = foregroundActivation ?? (() => null);
            _foregroundEvidence = foregroundEvidence;
            Threshold = threshold;
            _lastActivityUtc = _lastPresentUtc = _lastObservationUtc = _utcNow();
            _monitorStartedUtc = _lastActivityUtc;
            _lastObservationMilliseconds = _elapsedMilliseconds();
        }

        /// <summary>
        /// External activity: credited only when recent system input corroborates it.
        /// </summary>
        public void MarkActive(string detail = null)
        {
            lock (_gate)
            {
                if (_stopped) return;
                MarkActiveCore(detail);
            }
        }

        private void MarkActiveCore(string detail)
        {
            if (ObserveWorkstationAbsence()) return;
            TimeSpan? silence = _inputSilence();
            Observe(silence);
            if (ObserveConfirmedMeeting(silence)) return;
            if (!ObserveSupportedForeground(silence)) return;
            if (!silence.HasValue || silence.Value < TimeSpan.Zero || silence.Value >= InputCorroboration) return;
            RegisterActivity(detail);
        }

        /// <summary>
        /// New activity, also the closing of any open idle span (the remainder is written as
        /// IdleSpanEnd with its duration).
        /// </summary>
        private void RegisterActivity(string detail = null, DateTime? activityUtc = null,
            bool preserveHistoricalBoundary = false)
        {
            // Activity earlier than the credit floor is moved up to it, unless the historical boundary
            // is to be kept.
            DateTime now = activityUtc ?? _utcNow();
            if (!preserveHistoricalBoundary && _activityCreditFloorUtc.HasValue &&
                now < _activityCreditFloorUtc.Value) now = _activityCreditFloorUtc.Value;
            if (_idleStartedUtc.HasValue)
            {
                if (now < _idleStartedUtc.Value) now = _idleStartedUtc.Value;
                TimeSpan duration = now - _idleStartedUtc.Value;
                _append(new ActivityEvent
                {
                    TimestampUtc = now, Kind = ActivityKind.IdleSpanEnd, Duration = duration,
                    Detail = detail ?? "Resumed after " + Format(duration) + " idle"
                });
                _idleStartedUtc = null;
            }
            _lastActivityUtc = now;
        }

        /// <summary>
        /// Called periodically: detects reaching the threshold.
        /// </summary>
        public void Tick()
        {
            lock (_gate)
            {
                if (_stopped) return;
                TickCore();
            }
        }

        private void TickCore()
        {
            if (ObserveWorkstationAbsence()) return;
            TimeSpan? silence = _inputSilence();
            Observe(silence);
            if (ObserveConfirmedMeeting(silence)) return;
            if (!ObserveSupportedForeground(silence)) return;
            if (silence.HasValue && silence.Value >= TimeSpan.Zero && silence.Value < _threshold)
            {
                if (_idleStartedUtc.HasValue)
                {
                    // Input while an idle span is open closes it at the time of that input.
                    RegisterActivity("system input resumed", _utcNow() - silence.Value);
                    return;
                }
                // Input without a server-visible Revit event: advance the activity time and, on the
                // heartbeat cadence, record presence in the log.
                DateTime lastInput = _utcNow() - silence.Value;
                if (lastInput > _lastActivityUtc) _lastActivityUtc = lastInput;
                DateTime now = _utcNow();
                DateTime lastVisible = _lastServerVisible();
                if (now - lastVisible >= PresenceHeartbeat && now - _lastPresentUtc >= PresenceHeartbeat)
                {
                    _lastPresentUtc = now;
                    _append(new ActivityEvent
                    {
                        TimestampUtc = now, Kind = ActivityKind.Present,
                        Detail = "Input seen, no server-visible Revit event for " + Format(now - lastVisible)
                    });
                }
                return;
            }
            if (_idleStartedUtc != null) return; // open idle span, waiting for input
            TimeSpan silent = _utcNow() - _lastActivityUtc;
            if (silent >= _threshold)
            {
                _idleStartedUtc = _lastActivityUtc;
                _append(new ActivityEvent
                {
                    TimestampUtc = _lastActivityUtc, Kind = ActivityKind.IdleSpanStart,
                    Detail = $"No activity for {Format(silent)} (threshold {Format(_threshold)})"
                });
            }
        }

        /// <summary>
        /// While the computer is locked, suspended or the session disconnected, no input or presence counts
        /// as activity; an idle span is kept open for that state.
        /// </summary>
        internal void SetWorkstationAbsence(WorkstationAbsence reason, bool absent)
        {
            lock (_gate)
            {
                if (_stopped || reason == WorkstationAbsence.None) return;
                if (absent)
                {
                    if ((_workstationAbsence & reason) == reason) return;
                    TickCore(); // settle the interval already observed before the boundary
                    _workstationAbsence |= reason;
                    _resumeInputAfterUtc = null;
                    _lastForegroundEvidence = null;
                    _activityCreditFloorUtc = _utcNow();
                    EnsureWorkstationIdle(reason);
                    return;
                }

                if ((_workstationAbsence & reason) == 0) return;
                Observe(TimeSpan.MaxValue);
                EnsureWorkstationIdle(_workstationAbsence);
                _workstationAbsence &= ~reason;
                if (_workstationAbsence == WorkstationAbsence.None)
                {
                    // Require fresh input after the workstation returns before activity may end the idle span.
                    _resumeInputAfterUtc = _utcNow();
                    _activityCreditFloorUtc = _resumeInputAfterUtc;
                    _lastForegroundEvidence = null;
                }
            }
        }

        private void EnsureWorkstationIdle(WorkstationAbsence reason)
        {
            if (_idleStartedUtc.HasValue) return;
            _idleStartedUtc = _utcNow();
            _append(new ActivityEvent
            {
                Kind = ActivityKind.IdleSpanStart,
                TimestampUtc = _idleStartedUtc.Value,
                Detail = reason.HasFlag(WorkstationAbsence.Locked) ? "Computer locked"
                    : reason.HasFlag(WorkstationAbsence.Disconnected) ? "Windows session disconnected"
                    : "Computer suspended"
            });
        }

        private bool ObserveWorkstationAbsence()
        {
            if (_workstationAbsence == WorkstationAbsence.None) return false;
            Observe(TimeSpan.MaxValue);
            EnsureWorkstationIdle(_workstationAbsence);
            return true;
        }

        private bool ObserveSupportedForeground(TimeSpan? silence)
        {
            DateTime now = _utcNow();
            bool? supported = _supportedForeground();
            ForegroundWorkEvidence evidence = supported == true ? null : ReadForegroundEvidence(now);
            ForegroundWorkEvidence previousEvidence = _lastForegroundEvidence;
            bool hasEvidence = evidence != null;
            if (supported != true && !hasEvidence
                || !silence.HasValue || silence.Value < TimeSpan.Zero)
            {
                _lastForegroundEvidence = null;
                _unsupportedForeground = true;
                _lastExcludedObservationUtc = now;
                _activityCreditFloorUtc = now;
                if (!_idleStartedUtc.HasValue)
                {
                    // Start the idle span where the previous foreground evidence expired, if that was earlier.
                    DateTime idleStart = previousEvidence != null && previousEvidence.ExpiresUtc < now
                        ? previousEvidence.ExpiresUtc : now;
                    _idleStartedUtc = idleStart;
                    _append(new ActivityEvent
                    {
                        Kind = ActivityKind.IdleSpanStart, TimestampUtc = idleStart,
                        Detail = supported != true && !hasEvidence
                            ? "Tracking paused outside supported work applications"
                            : "Tracking paused because input could not be checked"
                    });
                }
                return false;
            }

            bool evidenceContinuationChanged = hasEvidence && (
                previousEvidence == null
                || !string.Equals(previousEvidence.ContinuityKey, evidence.ContinuityKey, StringComparison.Ordinal)
                || previousEvidence.EligibleFromUtc != evidence.EligibleFromUtc);
            if (evidenceContinuationChanged)
            {
                // Changed evidence: never credit the interval from the previous boundary to this observation;
                // fresh input in the foreground application is required first.
                DateTime creditFloor = evidence.EligibleFromUtc > _monitorStartedUtc
                    ? evidence.EligibleFromUtc : _monitorStartedUtc;
                if (_lastExcludedObservationUtc.HasValue && creditFloor < _lastExcludedObservationUtc.Value)
                    creditFloor = _lastExcludedObservationUtc.Value;
                if (_activityCreditFloorUtc.HasValue && creditFloor < _activityCreditFloorUtc.Value)
                    creditFloor = _activityCreditFloorUtc.Value;
                _activityCreditFloorUtc = creditFloor;
                if (previousEvidence != null && !_idleStartedUtc.HasValue
                    && previousEvidence.ObservedUtc < creditFloor)
                {
                    _idleStartedUtc = previousEvidence.ObservedUtc;
                    _append(new ActivityEvent
                    {
                        Kind = ActivityKind.IdleSpanStart,
                        TimestampUtc = _idleStartedUtc.Value,
                        Detail = "Tracking paused while foreground work could not be confirmed"
                    });
                }
            }
            _lastForegroundEvidence = evidence;
            if (_unsupportedForeground || evidenceContinuationChanged)
            {
                _unsupportedForeground = false;
                DateTime? switchedAt = _foregroundActivation();
                DateTime resumeFloor = switchedAt.HasValue && switchedAt.Value <= now ? switchedAt.Value : now;
                if (_lastExcludedObservationUtc.HasValue && resumeFloor < _lastExcludedObservationUtc.Value)
                    resumeFloor = _lastExcludedObservationUtc.Value;
                if (_resumeInputAfterUtc.HasValue && resumeFloor < _resumeInputAfterUtc.Value)
                    resumeFloor = _resumeInputAfterUtc.Value;
                if (evidenceContinuationChanged && previousEvidence != null
                    && resumeFloor < previousEvidence.ObservedUtc)
                    resumeFloor = previousEvidence.ObservedUtc;
                _resumeInputAfterUtc = resumeFloor;
                if (!_activityCreditFloorUtc.HasValue || _activityCreditFloorUtc.Value < resumeFloor)
                    _activityCreditFloorUtc = resumeFloor;
            }
            if (!_resumeInputAfterUtc.HasValue) return true;

            if (silence.HasValue && silence.Value >= TimeSpan.Zero && silence.Value < _threshold
                && now - silence.Value >= _resumeInputAfterUtc.Value)
            {
                _resumeInputAfterUtc = null;
                return true;
            }

            // No fresh input yet: pause tracking rather than credit the interval before it.
            if (!_idleStartedUtc.HasValue)
            {
                _idleStartedUtc = now;
                _append(new ActivityEvent
                {
                    Kind = ActivityKind.IdleSpanStart, TimestampUtc = now,
                    Detail = "Tracking paused until input in a supported work application"
                });
            }
            return false;
        }

        private ForegroundWorkEvidence ReadForegroundEvidence(DateTime now)
        {
            if (_foregroundEvidence == null) return null;
            try
            {
                ForegroundWorkEvidence evidence = _foregroundEvidence();
                // Stale, inverted, overlong, non-UTC or over-bounded evidence is rejected.
                if (evidence == null || !evidence.IsEligible
                    || string.IsNullOrWhiteSpace(evidence.ContinuityKey)
                    || evidence.ContinuityKey.Length > 256
                    || evidence.EligibleFromUtc.Kind != DateTimeKind.Utc
                    || evidence.ObservedUtc.Kind != DateTimeKind.Utc
                    || evidence.ExpiresUtc.Kind != DateTimeKind.Utc
                    || evidence.EligibleFromUtc > evidence.ObservedUtc || evidence.ObservedUtc > now
                    || evidence.ExpiresUtc <= now || evidence.ExpiresUtc <= evidence.ObservedUtc
                    || evidence.ExpiresUtc - evidence.ObservedUtc > TimeSpan.FromSeconds(3))
                    return null;
                // An older snapshot for the same continuity key is not accepted.
                if (_lastForegroundEvidence != null
                    && evidence.ContinuityKey == _lastForegroundEvidence.ContinuityKey
                    && evidence.ObservedUtc < _lastForegroundEvidence.ObservedUtc)
                    return null;
                return evidence;
            }
            catch
            {
                // A failed query yields no evidence.
                return null;
            }
        }

        /// <summary>
        /// A confirmed work meeting counts as activity. After a resume gate, it is credited only once
        /// input has occurred after that gate.
        /// </summary>
        private bool ObserveConfirmedMeeting(TimeSpan? inputSilence)
        {
            if (!_confirmedMeeting()) return false;
            DateTime now = _utcNow();
            if (_resumeInputAfterUtc.HasValue)
            {
                if (!inputSilence.HasValue || inputSilence.Value < TimeSpan.Zero ||
                    now - inputSilence.Value < _resumeInputAfterUtc.Value)
                    return false;
            }
            // After a resume gate, activity is credited from the last input rather than from now.
            DateTime activityUtc = _resumeInputAfterUtc.HasValue ? now - inputSilence.Value : now;
            _unsupportedForeground = false;
            _resumeInputAfterUtc = null;
            _lastForegroundEvidence = null;
            RegisterActivity("Confirmed work meeting", activityUtc, preserveHistoricalBoundary: false);
            // Revit is legitimately idle during a meeting; keep the activity time current so the
            // threshold does not end that period.
            _lastActivityUtc = now;
            if (now - _lastPresentUtc >= PresenceHeartbeat)
            {
                _lastPresentUtc = now;
                _append(new ActivityEvent { Kind = ActivityKind.Present, TimestampUtc = now,
                    Detail = "Confirmed work meeting" });
            }
            return true;
        }

        private void Observe(TimeSpan? inputSilence)
        {
            DateTime now = _utcNow();
            long elapsedNow = _elapsedMilliseconds();
            TimeSpan elapsed = TimeSpan.FromMilliseconds(Math.Max(0, elapsedNow - _lastObservationMilliseconds));
            DateTime previous = _lastObservationUtc;
            _lastObservationUtc = now;
            _lastObservationMilliseconds = elapsedNow;
            // A clock correction changes wall time without the same amount of monotonic time passing;
            // it proves no work and is recorded as a capture gap.
            if (Math.Abs((now - previous - elapsed).TotalSeconds) > 5)
            {
                if (_idleStartedUtc.HasValue)
                {
                    // Close the open idle span at the last observation before the discontinuity.
                    RegisterActivity("clock changed during idle", previous, preserveHistoricalBoundary: true);
                }
                DateTime clockGapStart = now - elapsed;
                if (previous < clockGapStart) clockGapStart = previous;
                DateTime clockGapEnd = now > previous ? now : previous;
                Gap(clockGapStart, clockGapEnd, "clock-discontinuity");
                _lastActivityUtc = _lastPresentUtc = now;
                _lastForegroundEvidence = null;
                _activityCreditFloorUtc = now;
                if (_resumeInputAfterUtc.HasValue) _resumeInputAfterUtc = now;
                if (_lastExcludedObservationUtc.HasValue) _lastExcludedObservationUtc = now;
                return;
            }
            if (elapsed <= ObservationLimit) return;
            if (_idleStartedUtc.HasValue)
            {
                // Input silence covering the whole delay keeps the idle span open.
                if (inputSilence.HasValue && inputSilence.Value >= elapsed)
                    return;

                RegisterActivity("Observation delayed during idle", previous, preserveHistoricalBoundary: true);
            }

            if (inputSilence.HasValue && inputSilence.Value >= _threshold)
            {
                // Record the delay up to the last input as a gap, then start an idle span from there
                // (an absent workstation's silence has no last input: it starts at the last observation).
                DateTime idleStart = inputSilence.Value == TimeSpan.MaxValue ? previous : now - inputSilence.Value;
                if (idleStart > previous) Gap(previous, idleStart, "observation-delayed");
                if (idleStart > _lastActivityUtc) _lastActivityUtc = idleStart;
                _idleStartedUtc = _lastActivityUtc;
                _append(new ActivityEvent
                {
                    Kind = ActivityKind.IdleSpanStart, TimestampUtc = _lastActivityUtc,
                    Detail = "No input during delayed observation"
                });
            }
            else
            {
                // The whole delay is recorded as a capture gap.
                Gap(previous, now, "observation-delayed");
                if (!inputSilence.HasValue) _lastActivityUtc = now;
            }
            _lastForegroundEvidence = null;
            _activityCreditFloorUtc = now;
        }

        private void Gap(DateTime start, DateTime end, string reason)
        {
            if (end <= start) return;
            _append(new ActivityEvent
            {
                Kind = ActivityKind.CaptureGap, TimestampUtc = end, Duration = end - start,
                Detail = JsonMini.Serialize(new Dictionary<string, object>
                {
                    ["startUtc"] = start, ["endUtc"] = end, ["reason"] = reason
                })
            });
        }

        private static TimeSpan? SystemInputSilence()
        {
            try
            {
                var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
                if (!GetLastInputInfo(ref info)) return null;
                return TimeSpan.FromMilliseconds((long)((uint)GetTickCount64() - info.dwTime));
            }
            catch { return null; }
        }

        /// <summary>
        /// Judges the last interval and closes a still-open idle span.
        /// </summary>
        public void Flush()
        {
            lock (_gate)
            {
                if (_stopped) return;
                FlushCore();
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                if (_stopped) return;
                _stopped = true;
                FlushCore();
            }
        }

        private void FlushCore()
        {
            TickCore(); // judge the final observation interval first
            if (_idleStartedUtc == null) return;
            DateTime now = _utcNow();
            TimeSpan duration = now - _idleStartedUtc.Value;
            _append(new ActivityEvent
            {
                TimestampUtc = now, Kind = ActivityKind.IdleSpanEnd, Duration = duration,
                Detail = "Session ended during idle (" + Format(duration) + ")"
            });
            _idleStartedUtc = null;
        }

        public bool IsCurrentlyIdle { get { lock (_gate) return _idleStartedUtc != null; } }
        public DateTime LastActivityUtc { get { lock (_gate) return _lastActivityUtc; } }

        private static string Format(TimeSpan ts)
        {
            if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes}m";
            if (ts.TotalMinutes >= 1) return $"{ts.Minutes}m {ts.Seconds}s";
            return $"{(int)ts.TotalSeconds}s";
        }
    }
}
