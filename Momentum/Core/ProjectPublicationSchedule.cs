using System;

namespace Momentum.Core
{
    /// <summary>
    /// Debounced "publish the session now" request: document and project-link changes
    /// request it, the idle loop takes it once a model is active and the burst has settled.
    /// </summary>
    internal sealed class ProjectPublicationSchedule
    {
        private static readonly TimeSpan Settle = TimeSpan.FromSeconds(2);
        private readonly object _gate = new object();
        private bool _pending;
        private DateTime _requestedUtc;

        public bool Pending { get { lock (_gate) return _pending; } }

        public void Request()
        {
            lock (_gate)
            {
                _pending = true;
                _requestedUtc = DateTime.UtcNow;
            }
        }

        public bool Take(DateTime now, bool hasUiDocument)
        {
            lock (_gate)
            {
                if (!_pending || !hasUiDocument || now - _requestedUtc < Settle) return false;
                _pending = false;
                return true;
            }
        }
    }
}
