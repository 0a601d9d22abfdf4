// Stand-in for the Momentum Workspace backend (see BackendServer.cs): the command that runs it.
// Usage: mono MomentumServer.exe <port> <seed.json>
using System;
using System.Threading;

namespace MomentumServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: MomentumServer <port> <seed.json>");
                return 2;
            }
            using (var server = new BackendServer(port, args[1]))
            {
                server.Start();
                Console.WriteLine("Momentum stand-in backend listening on " + server.BaseAddress + " (Ctrl+C stops it)");
                var stop = new ManualResetEventSlim(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
            return 0;
        }
    }
}
