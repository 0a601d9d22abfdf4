using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion
{
    // The named pipe the add-ins' WireClient talks to: one framed request and one
    // framed reply per connection, several connections at once, each handed to
    // the Broker.
    public sealed class PipeServer : IDisposable
    {
        private const int Instances = 4;
        private readonly Broker broker;
        private readonly string name;
        private volatile bool stopped;

        public PipeServer(Broker broker, string name)
        {
            this.broker = broker;
            this.name = name;
        }

        // The first pipe is made here, so a pipe that cannot exist fails its caller.
        public void Start()
        {
            var first = Open();
            for (int i = 0; i < Instances; i++)
            {
                var pipe = i == 0 ? first : null;
                new Thread(() => Serve(pipe)) { IsBackground = true, Name = "Momentum Companion pipe" }.Start();
            }
        }

        private NamedPipeServerStream Open()
            => new NamedPipeServerStream(name, PipeDirection.InOut, Instances, PipeTransmissionMode.Byte, PipeOptions.None);

        private void Serve(NamedPipeServerStream pipe)
        {
            while (!stopped)
            {
                try
                {
                    using (pipe = pipe ?? Open())
                    {
                        pipe.WaitForConnection();
                        if (stopped) return;
                        WireResponse response;
                        try
                        {
                            response = broker.Handle(JsonCodec.Read<WireRequest>(WireClient.ReadFrame(pipe)), ClientProcess(pipe));
                        }
                        catch (Exception ex)
                        {
                            response = new WireResponse { Success = false, Error = ex.Message };
                        }
                        WireClient.WriteFrame(pipe, JsonCodec.Write(response));
                    }
                }
                catch (Exception) when (!stopped)
                {
                    // A client that went away mid-request; the next one gets a new pipe.
                    Thread.Sleep(50);
                }
                catch (Exception) { }
                pipe = null;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint processId);

        // The process that connected, where Windows says; 0 elsewhere.
        private static int ClientProcess(NamedPipeServerStream pipe)
        {
            try
            {
                return GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var id) ? (int)id : 0;
            }
            catch (Exception) { return 0; }
        }

        public void Dispose()
        {
            stopped = true;
        }
    }
}
