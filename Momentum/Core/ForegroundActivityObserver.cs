using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Momentum.Core
{
    /// <summary>
    /// Foreground-switch timing: a WinEvent hook on its own message thread counts every
    /// foreground change (Epoch) and notes when the present foreground window was activated.
    /// The activation is confirmed only while that window is still the foreground window.
    /// </summary>
    internal sealed class ForegroundActivityObserver : IDisposable
    {
        private delegate void WinEventProc(IntPtr hook, uint eventType, IntPtr window, int objectId, int childId, uint thread, uint time);
        private struct MSG { public IntPtr window; public uint message; public UIntPtr wParam; public IntPtr lParam; public uint time; public int x, y; }

        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] private static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module, WinEventProc proc, uint pid, uint thread, uint flags);
        [DllImport("user32.dll")] private static extern bool UnhookWinEvent(IntPtr hook);
        [DllImport("user32.dll")] private static extern int GetMessage(out MSG message, IntPtr window, uint min, uint max);
        [DllImport("user32.dll")] private static extern bool PeekMessage(out MSG message, IntPtr window, uint min, uint max, uint remove);
        [DllImport("user32.dll")] private static extern IntPtr DispatchMessage(ref MSG message);
        [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint thread, uint message, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

        private const uint EventSystemForeground = 0x0003, WmQuit = 0x0012;
        private readonly object _gate = new object();
        private readonly WinEventProc _proc;
        private long _epoch;
        private IntPtr _window;
        private DateTime _activatedUtc;
        private uint _threadId;
        private int _disposed;

        internal ForegroundActivityObserver()
        {
            _proc = OnForeground;
            new Thread(Run) { IsBackground = true, Name = "Momentum foreground activity" }.Start();
        }

        /// <summary>Foreground changes seen so far.</summary>
        internal long Epoch { get { lock (_gate) return _epoch; } }

        /// <summary>When the present foreground window was activated, or null when unconfirmed.</summary>
        internal DateTime? ConfirmedActivationUtc
        {
            get
            {
                IntPtr now;
                try { now = GetForegroundWindow(); } catch { return null; }
                lock (_gate) return _window != IntPtr.Zero && now == _window ? _activatedUtc : (DateTime?)null;
            }
        }

        private void OnForeground(IntPtr hook, uint eventType, IntPtr window, int objectId, int childId, uint thread, uint time)
        {
            if (window == IntPtr.Zero || Volatile.Read(ref _disposed) != 0) return;
            lock (_gate) { _epoch++; _window = window; _activatedUtc = DateTime.UtcNow; }
        }

        private void Run()
        {
            IntPtr hook = IntPtr.Zero;
            try
            {
                PeekMessage(out MSG init, IntPtr.Zero, 0, 0, 0);
                Volatile.Write(ref _threadId, GetCurrentThreadId());
                hook = SetWinEventHook(EventSystemForeground, EventSystemForeground, IntPtr.Zero, _proc, 0, 0, 0);
                if (hook == IntPtr.Zero) return;
                OnForeground(hook, EventSystemForeground, GetForegroundWindow(), 0, 0, 0, 0);
                while (Volatile.Read(ref _disposed) == 0 && GetMessage(out MSG message, IntPtr.Zero, 0, 0) > 0)
                    DispatchMessage(ref message);
            }
            catch (Exception ex) { Logger.Warn("Foreground activity observation stopped", ex); }
            finally { if (hook != IntPtr.Zero) UnhookWinEvent(hook); }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            uint id = Volatile.Read(ref _threadId);
            if (id != 0) try { PostThreadMessage(id, WmQuit, IntPtr.Zero, IntPtr.Zero); } catch { }
        }
    }
}
