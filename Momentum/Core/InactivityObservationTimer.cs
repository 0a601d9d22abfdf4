/*
 * Calls InactivityMonitor.Tick from a timer callback, copying the supplied threshold in beforehand
 * and passing any exception to the error callback so it does not escape on the timer thread.
 */
using System;
using System.Threading;

namespace Momentum.Core
{
    /// <summary>Ticks the inactivity monitor every five seconds, updating its threshold first; overlapping runs are skipped.</summary>
    internal sealed class InactivityObservationTimer : IDisposable
    {
        private readonly InactivityMonitor _monitor;
        private readonly Func<TimeSpan> _threshold;
        private readonly Action<Exception> _onError;
        private IDisposable _timer;
        private int _running;
        private int _disposed;

        internal InactivityObservationTimer(
            InactivityMonitor monitor,
            Func<TimeSpan> threshold,
            Action<Exception> onError,
            Func<TimerCallback, IDisposable> schedule = null)
        {
            _monitor = monitor ?? throw new ArgumentNullException("monitor");
            _threshold = threshold ?? throw new ArgumentNullException("threshold");
            _onError = onError ?? throw new ArgumentNullException("onError");
            // A supplied scheduler replaces the real timer and receives the callback.
            _timer = schedule == null
                ? new Timer(Observe, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5))
                : schedule(Observe);
        }

        private void Observe(object state)
        {
            // Exchange returns the previous flag, so a callback arriving while another is still
            // running returns at once instead of queuing.
            if (Volatile.Read(ref _disposed) != 0 || Interlocked.Exchange(ref _running, 1) != 0) return;
            try
            {
                // Rechecked because Dispose may have run between the first check and claiming the
                // flag.
                if (Volatile.Read(ref _disposed) != 0) return;
                TimeSpan threshold = _threshold();
                if (threshold != _monitor.Threshold) _monitor.Threshold = threshold;
                _monitor.Tick();
            }
            catch (Exception ex) { _onError(ex); }
            finally { Volatile.Write(ref _running, 0); }
        }

        public void Dispose()
        {
            // Only the first call disposes the timer; a callback already running is not waited
            // for.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            Interlocked.Exchange(ref _timer, null)?.Dispose();
        }
    }
}
