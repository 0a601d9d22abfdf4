using System;

using System.Collections.Generic;

using System.Linq;

using System.Threading;



namespace Momentum.Core

{

    /// <summary>

    /// Watches dated schedule items and raises a notice when one is overdue or

    /// imminent (starting today or within <see cref="ImminentDays"/>), so the

    /// tray reminder still fires ahead of time. Ticked from the Revit

    /// external-event handler, so callers must be on the Revit main thread.

    /// Re-querying is throttled and runs off the main thread; each item is

    /// announced once per session.

    /// </summary>

    public sealed class ScheduleListener

    {

        /// <summary>
        /// The interval runs from when a query is started, and restarts when its result is applied
        /// on Tick.
        /// </summary>
        public TimeSpan MinInterval { get; set; } = TimeSpan.FromMinutes(15);

        public int ImminentDays { get; set; } = 2;

        private readonly FirebaseSync _firebase;
        private readonly Action<IReadOnlyList<ScheduleItemRecord>>? _onNotice;
        private readonly Func<string?>? _linkedProjectId;
        /// <summary>
        /// IDs already announced, compared case-insensitively. This set lives only in memory, so
        /// "once" means once per listener instance.
        /// </summary>
        private readonly HashSet<string> _notified = new(StringComparer.OrdinalIgnoreCase);
        private DateTime _lastTickUtc = DateTime.MinValue;
        /// <summary>
        /// 0 = idle, 1 = query running. It is only changed through Interlocked, so at most one
        /// query is in flight.
        /// </summary>
        private int _queryInFlight;
        /// <summary>
        /// Handoff from the pool thread to Tick, guarded by _gate. A result that Tick has not
        /// applied yet is replaced by a newer one.
        /// </summary>
        private List<ScheduleItemRecord>? _pending;
        private readonly object _gate = new();

        public ScheduleListener(

            FirebaseSync firebase,

            Action<IReadOnlyList<ScheduleItemRecord>>? onNotice,

            Func<string?>? linkedProjectId = null)

        {

            _firebase = firebase ?? throw new ArgumentNullException(nameof(firebase));
            _onNotice = onNotice;
            _linkedProjectId = linkedProjectId;
            // First schedule query runs soon after startup (90 s grace)
            // instead of after a full MinInterval.
            _lastTickUtc = DateTime.UtcNow.AddSeconds(90) - MinInterval;
        }
        /// <summary>

        /// Construction and BIM items are excluded from schedule reminders. A blank /

        /// missing scheduleType counts as notifiable so older data still surfaces. The

        /// check is a case-insensitive equality so variants like "constructions" or

        /// "bimming" are not silently swallowed by a loose substring test.

        /// </summary>

        public static bool IsNotifiableType(string? scheduleType)

        {

            if (string.IsNullOrWhiteSpace(scheduleType)) return true;

            var t = scheduleType!.Trim().ToLowerInvariant();

            return t != "construction" && t != "bim";

        }
        /// <summary>Main thread. Applies any finished query, then starts a new one when due.</summary>

        public void Tick()

        {

            var now = DateTime.UtcNow;

            List<ScheduleItemRecord>? ready = null;

            lock (_gate)

            {

                if (_pending != null) { ready = _pending; _pending = null; }

            }

            if (ready != null)

            {

                _lastTickUtc = now; // start the interval from completion
                Process(ready);

            }

            if (now - _lastTickUtc < MinInterval) return;

            // Claims the in-flight flag. If a query is still running, this tick skips instead of
            // starting another.
            if (Interlocked.CompareExchange(ref _queryInFlight, 1, 0) != 0) return;

            // Set before queuing, so a query that fails is retried only after a full MinInterval.
            _lastTickUtc = now;

            ThreadPool.QueueUserWorkItem(_ => RunQuery());

        }
        /// <summary>
        /// async void: every exception is caught inside. The finally clears the flag even on
        /// failure, so a later Tick can query again.
        /// </summary>
        private async void RunQuery()

        {

            try

            {

                var items = await _firebase.QueryScheduleItemsAsync(buildAdmin: false).ConfigureAwait(false);

                lock (_gate) { _pending = items; }

            }

            catch (Exception ex)

            {

                Logger.Warn("ScheduleListener query failed", ex);

            }

            finally

            {

                Interlocked.Exchange(ref _queryInFlight, 0);

            }

        }
        private void Process(List<ScheduleItemRecord> items)

        {

            if (items == null || items.Count == 0) return;

            // ISO yyyy-MM-dd sorts lexically the same as chronologically,

            // so plain string compares are correct.

            var today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

            // The horizon is inclusive. With ImminentDays = 2, an item starting two days from
            // today is noticed, but one starting in three days is not.
            var horizon = DateTime.Now.AddDays(ImminentDays)

                .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

            // Re-read the linked project at notice time; never notice without it.
            string? linked = null;
            try { linked = _linkedProjectId?.Invoke(); } catch { /* best-effort */ }
            // Returning before the loop leaves nothing in _notified. Items therefore still surface
            // once a project is linked.
            if (string.IsNullOrEmpty(linked)) return;

            var fresh = new List<ScheduleItemRecord>();

            foreach (var it in items)

            {

                if (it == null || string.IsNullOrEmpty(it.Id)) continue;

                if (string.IsNullOrEmpty(it.StartDate)) continue;

                if (string.Equals(it.Status, "done", StringComparison.OrdinalIgnoreCase)) continue;

                // Ignore construction and BIM items so the tray reminder

                // focuses on work that needs action.
                if (!IsNotifiableType(it.ScheduleType)) continue;

                // Drop anything not for the user's linked project.
                if (!string.Equals(it.ProjectId, linked, StringComparison.Ordinal)) continue;

                // An item without an end date is overdue once its start date has passed.
                var due = string.IsNullOrEmpty(it.EndDate) ? it.StartDate! : it.EndDate!;

                //   overdue  : end date (or start date when none) already passed
                //   upcoming : starts between today and the reminder horizon
                bool notice =
                    string.CompareOrdinal(due, today) < 0                // overdue
                    || (string.CompareOrdinal(it.StartDate!, today) >= 0 // today/upcoming
                        && string.CompareOrdinal(it.StartDate!, horizon) <= 0);

                if (!notice) continue;

                // An ID is recorded only when the item qualifies, so an item that later becomes
                // due is still announced.
                if (_notified.Add(it.Id!)) fresh.Add(it); // announce once per session

            }

            if (fresh.Count > 0)

            {

                // A failing callback is only logged. Those items stay in _notified and will not be
                // re-announced.
                try { _onNotice?.Invoke(fresh); }

                catch (Exception ex) { Logger.Warn("ScheduleListener notice failed", ex); }

            }

        }

    }

}
