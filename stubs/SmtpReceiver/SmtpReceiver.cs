// Stands in for an SMTP server (the mail server of the Momentum add-in's settings): accepts
// mail on 127.0.0.1 without authentication and keeps each message's raw text, in memory and,
// when a folder is given, as a .eml file. Run: mono SmtpReceiver.exe [port] [folder]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SmtpStub
{
    public sealed class SmtpReceiver : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _folder;
        private readonly List<string> _messages = new List<string>();

        public SmtpReceiver(int port = 0, string folder = null)
        {
            _folder = folder;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>Raw text (headers and body) of each message received, oldest first.</summary>
        public IReadOnlyList<string> Messages { get { lock (_messages) return _messages.ToArray(); } }

        public event Action<string> Received;

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true })
            {
                try
                {
                    writer.WriteLine("220 127.0.0.1 SMTP ready");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var command = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                        if (command == "EHLO") { writer.WriteLine("250-127.0.0.1"); writer.WriteLine("250 8BITMIME"); }
                        else if (command == "DATA")
                        {
                            writer.WriteLine("354 End data with <CRLF>.<CRLF>");
                            var data = new StringBuilder();
                            while ((line = reader.ReadLine()) != null && line != ".")
                                data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                            Keep(data.ToString());
                            writer.WriteLine("250 OK");
                        }
                        else if (command == "QUIT") { writer.WriteLine("221 Bye"); return; }
                        else writer.WriteLine("250 OK");
                    }
                }
                catch (IOException) { }
            }
        }

        private void Keep(string message)
        {
            int count;
            lock (_messages) { _messages.Add(message); count = _messages.Count; }
            if (_folder != null)
            {
                Directory.CreateDirectory(_folder);
                File.WriteAllText(Path.Combine(_folder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + count + ".eml"), message);
            }
            Received?.Invoke(message);
        }

        public void Dispose() => _listener.Stop();

        public static void Main(string[] args)
        {
            using (var receiver = new SmtpReceiver(args.Length > 0 ? int.Parse(args[0]) : 2525, args.Length > 1 ? args[1] : null))
            {
                receiver.Received += m => Console.WriteLine("--- message received ---\n" + m);
                Console.WriteLine("SMTP receiver on 127.0.0.1:" + receiver.Port + " (Ctrl+C to stop)");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
