using System;
using System.Collections.Generic;
using System.Linq;
using Momentum.Core;
using Xunit;

namespace Momentum.Tests
{
    public class InactivityMonitorTests
    {
        static readonly DateTime T0 = new DateTime(2026, 12, 10, 8, 0, 0, DateTimeKind.Utc);
        readonly List<ActivityEvent> _events = new List<ActivityEvent>();
        DateTime _now = T0, _lastInput = T0;
        bool? _revitForeground = true;
        ForegroundWorkEvidence _evidence;

        InactivityMonitor Monitor() => new InactivityMonitor(_events.Add, () => T0, TimeSpan.FromMinutes(5),
            () => _now, () => _now - _lastInput, () => (long)(_now - T0).TotalMilliseconds,
            () => _revitForeground, foregroundEvidence: () => _evidence);

        // Observations every 10 s, as the idle loop makes them.
        void Run(InactivityMonitor monitor, TimeSpan span, bool input = false)
        {
            for (var end = _now + span; _now < end;)
            {
                _now = _now.AddSeconds(10);
                if (input) _lastInput = _now;
                monitor.Tick();
            }
        }

        [Fact]
        public void SilenceOverTheThresholdOpensAnIdleSpanThatInputCloses()
        {
            var monitor = Monitor();
            Run(monitor, TimeSpan.FromMinutes(8));
            var start = _events.Single();
            Assert.Equal(ActivityKind.IdleSpanStart, start.Kind);
            Assert.Equal(T0, start.TimestampUtc);
            Assert.True(monitor.IsCurrentlyIdle);

            _lastInput = _now.AddSeconds(5);
            Run(monitor, TimeSpan.FromSeconds(10));
            var end = _events.Last();
            Assert.Equal(ActivityKind.IdleSpanEnd, end.Kind);
            Assert.Equal(_lastInput, end.TimestampUtc);
            Assert.Equal(_lastInput - T0, end.Duration);
            Assert.False(monitor.IsCurrentlyIdle);
        }

        [Fact]
        public void CompanionEvidenceKeepsWorkOutsideRevitActiveUntilItLapses()
        {
            _revitForeground = false;
            var monitor = Monitor();
            for (int i = 0; i < 30; i++)
            {
                _evidence = new ForegroundWorkEvidence { IsEligible = true, ContinuityKey = "navisworks:1", EligibleFromUtc = T0,
                    ObservedUtc = _now.AddSeconds(10), ExpiresUtc = _now.AddSeconds(12) };
                Run(monitor, TimeSpan.FromSeconds(10), input: true);
            }
            Assert.All(_events, e => Assert.Equal(ActivityKind.Present, e.Kind));
            _events.Clear();

            var lapsed = _evidence.ExpiresUtc;
            _evidence = null;
            Run(monitor, TimeSpan.FromSeconds(10), input: true);
            var paused = _events.Single();
            Assert.Equal(ActivityKind.IdleSpanStart, paused.Kind);
            Assert.Equal(lapsed, paused.TimestampUtc);
            Assert.Equal("Tracking paused outside supported work applications", paused.Detail);
        }

        [Fact]
        public void DelayedObservationIsRecordedAsACaptureGap()
        {
            var monitor = Monitor();
            Run(monitor, TimeSpan.FromSeconds(20), input: true);
            var before = _now;
            _now = _now.AddMinutes(2);
            _lastInput = _now;
            monitor.Tick();
            var gap = _events.Single();
            Assert.Equal(ActivityKind.CaptureGap, gap.Kind);
            Assert.Equal(TimeSpan.FromMinutes(2), gap.Duration);
            Assert.Contains("observation-delayed", gap.Detail);
            Assert.Equal(before, DateTime.Parse((string)((Dictionary<string, object>)JsonMini.Parse(gap.Detail))["startUtc"],
                null, System.Globalization.DateTimeStyles.AdjustToUniversal));

            // Locked, its idle span closed by Flush, then observed again minutes later: idle from the last observation.
            monitor.SetWorkstationAbsence(WorkstationAbsence.Locked, true);
            monitor.Flush();
            var flushed = _now;
            _events.Clear();
            _now = _now.AddMinutes(2);
            monitor.Tick();
            var idle = _events.Single();
            Assert.Equal(ActivityKind.IdleSpanStart, idle.Kind);
            Assert.Equal(flushed, idle.TimestampUtc);
        }
    }
}
