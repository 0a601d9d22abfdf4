/*
 * Sends one request to the companion over a per-user named pipe and reads one reply. Each message
 * is framed as a 4-byte length followed by UTF-8 JSON. Send first checks that the pipe exists,
 * then connects, writes and reads on a worker task bounded by one overall timeout.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace ZenvoFen.Companion.Shared
{
    public static class WireClient
    {
        private const int MaximumFrameBytes = 24 * 1024 * 1024;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WaitNamedPipe(string name, uint timeoutMs);

        public static string PipeName
        {
            // Suffixed with the current user's SID, so each Windows user has a distinct pipe name.
            get { return "ZenvoFen.Companion.Beta." + WindowsIdentity.GetCurrent().User.Value; }
        }

        // .NET Framework has no query operation on an unconnected client pipe: its Type and ServerProcessId
        // properties throw InvalidOperationException, and the pipe Stream refuses Length/Position. Use the Win32
        // discovery primitive instead of exception text, so missing and friendly diagnostics survive localization.
        private static bool ServerListening(string name)
        {
            // Waits at most 1 ms. Only Win32 error 2, file not found, means there is no server, so
            // a pipe that exists but is busy still counts as listening.
            if (WaitNamedPipe(@"\\.\pipe\" + name, 1)) return true;
            return Marshal.GetLastWin32Error() != 2;
        }

        public static WireResponse Send(WireRequest request, int timeoutMs = 2500)
        {
            PilotBuild.EnsureValid();
            if (!ServerListening(PipeName)) throw new TimeoutException("Momentum Companion is not running. Open it from the Start menu.");
            using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                var task = Task.Run(() =>
                {
                    // Connect waits at most 500 ms even when the overall timeout is longer; the
                    // default of 2500 ms leaves about 2000 ms for the write and the reply.
                    pipe.Connect(Math.Min(timeoutMs, 500));
                    WriteFrame(pipe, JsonCodec.Write(request));
                    return JsonCodec.Read<WireResponse>(ReadFrame(pipe));
                });
                try
                {
                    // AggregateException from the task is unwrapped, so callers see the original
                    // exception type, such as IOException.
                    if (!task.Wait(timeoutMs)) throw new TimeoutException("Momentum Companion did not respond. Open it from the Start menu.");
                    return task.Result;
                }
                catch (AggregateException error) { throw error.GetBaseException(); }
            }
        }

        public static string ReadFrame(Stream stream)
        {
            // The length prefix is in machine byte order from BitConverter; values below 2 or
            // above 24 MiB are rejected before the buffer is allocated.
            int length = BitConverter.ToInt32(ReadExactly(stream, 4), 0);
            if (length < 2 || length > MaximumFrameBytes) throw new InvalidDataException("Invalid message length.");
            // The decoder throws on invalid UTF-8 sequences instead of substituting replacement
            // characters.
            return new UTF8Encoding(false, true).GetString(ReadExactly(stream, length));
        }

        public static void WriteFrame(Stream stream, string value)
        {
            byte[] body = Encoding.UTF8.GetBytes(value);
            if (body.Length > MaximumFrameBytes) throw new InvalidDataException("Message exceeds the pilot limit. Import fewer issues.");
            byte[] size = BitConverter.GetBytes(body.Length);
            stream.Write(size, 0, size.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// Loops because a pipe read may return fewer bytes than requested; a zero-byte read means
        /// the peer closed mid-frame.
        /// </summary>
        private static byte[] ReadExactly(Stream stream, int length)
        {
            byte[] bytes = new byte[length];
            int offset = 0;
            while (offset < length)
            {
                int read = stream.Read(bytes, offset, length - offset);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
            return bytes;
        }
    }
}
