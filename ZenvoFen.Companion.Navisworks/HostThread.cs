/*
 * Ties Navisworks work to the thread that first calls Initialize. Initialize records that thread's
 * managed id and creates a hidden Control whose handle lets other threads queue work back through
 * BeginInvoke. Verify guards calls that must run there, and Post queues a delegate. The awaitable
 * lets async code resume on that thread: SwitchTo continues inline when already there, while
 * YieldAsync always queues. Initialize must run before Post or the awaitable can dispatch. Dispose
 * must run on the same thread and clears both the control and the id.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZenvoFen.Companion.Navisworks
{
    internal static class HostThread
    {
        private static int threadId;
        private static Control dispatcher;

        public static void Initialize()
        {
            // A second Initialize only confirms it is on the same thread; it never rebinds to
            // another one.
            if (threadId != 0) { Verify(); return; }
            threadId = Thread.CurrentThread.ManagedThreadId;
            dispatcher = new Control();
            // Reading Handle creates the window handle now, on this thread, which BeginInvoke
            // needs in order to deliver work here.
            _ = dispatcher.Handle;
            if (SynchronizationContext.Current == null) SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public static bool IsHostThread => threadId != 0 && Thread.CurrentThread.ManagedThreadId == threadId;
        public static bool IsReady => dispatcher != null && !dispatcher.IsDisposed;
        public static void Verify()
        {
            if (!IsHostThread) throw new InvalidOperationException("Momentum stopped a Navisworks call that came from the wrong thread.");
        }
        public static void Post(Action action)
        {
            if (dispatcher == null || dispatcher.IsDisposed) throw new InvalidOperationException("Momentum is not ready in Navisworks yet.");
            dispatcher.BeginInvoke(action);
        }
        public static HostThreadAwaitable SwitchTo() => new HostThreadAwaitable(false);
        public static HostThreadAwaitable YieldAsync() => new HostThreadAwaitable(true);
        public static async Task YieldToInputAsync()
        {
            // The delay with ConfigureAwait(false) leaves the host thread for at least one timer
            // tick, so its message loop can run, before SwitchTo comes back.
            await Task.Delay(1).ConfigureAwait(false);
            await SwitchTo();
        }
        public static void Dispose()
        {
            Verify();
            dispatcher?.Dispose();
            dispatcher = null;
            threadId = 0;
        }

        internal struct HostThreadAwaitable : INotifyCompletion
        {
            private readonly bool alwaysYield;
            internal HostThreadAwaitable(bool alwaysYield) { this.alwaysYield = alwaysYield; }
            public HostThreadAwaitable GetAwaiter() => this;
            public bool IsCompleted => !alwaysYield && IsHostThread;
            public void OnCompleted(Action continuation)
            {
                // With no live dispatcher the continuation runs at once on the calling thread, so
                // code after the await may not be on the host thread.
                if (dispatcher == null || dispatcher.IsDisposed) { continuation(); return; }
                dispatcher.BeginInvoke(continuation);
            }
            public void GetResult() { }
        }
    }
}
