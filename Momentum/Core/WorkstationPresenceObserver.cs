using System;
using Microsoft.Win32;

namespace Momentum.Core
{
    /// <summary>
    /// Pauses tracking while the computer is locked, the session is disconnected (remote
    /// desktop, user switch) or the machine sleeps, from Windows session and power notifications.
    /// </summary>
    internal sealed class WorkstationPresenceObserver : IDisposable
    {
        private readonly InactivityMonitor _idle;
        private readonly Action<Exception> _onError;

        internal WorkstationPresenceObserver(InactivityMonitor idle, Action<Exception> onError)
        {
            _idle = idle ?? throw new ArgumentNullException(nameof(idle));
            _onError = onError;
            SystemEvents.SessionSwitch += OnSessionSwitch;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock: Observe(WorkstationSignal.Locked); break;
                case SessionSwitchReason.SessionUnlock: Observe(WorkstationSignal.Unlocked); break;
                case SessionSwitchReason.ConsoleDisconnect:
                case SessionSwitchReason.RemoteDisconnect: Observe(WorkstationSignal.Disconnected); break;
                case SessionSwitchReason.ConsoleConnect:
                case SessionSwitchReason.RemoteConnect: Observe(WorkstationSignal.Connected); break;
            }
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend) Observe(WorkstationSignal.Suspended);
            else if (e.Mode == PowerModes.Resume) Observe(WorkstationSignal.Resumed);
        }

        internal void Observe(WorkstationSignal signal)
        {
            try
            {
                switch (signal)
                {
                    case WorkstationSignal.Locked: _idle.SetWorkstationAbsence(WorkstationAbsence.Locked, true); break;
                    case WorkstationSignal.Unlocked: _idle.SetWorkstationAbsence(WorkstationAbsence.Locked, false); break;
                    case WorkstationSignal.Disconnected: _idle.SetWorkstationAbsence(WorkstationAbsence.Disconnected, true); break;
                    case WorkstationSignal.Connected: _idle.SetWorkstationAbsence(WorkstationAbsence.Disconnected, false); break;
                    case WorkstationSignal.Suspended: _idle.SetWorkstationAbsence(WorkstationAbsence.Suspended, true); break;
                    case WorkstationSignal.Resumed: _idle.SetWorkstationAbsence(WorkstationAbsence.Suspended, false); break;
                }
            }
            catch (Exception ex) { _onError?.Invoke(ex); }
        }

        public void Dispose()
        {
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        }
    }
}
