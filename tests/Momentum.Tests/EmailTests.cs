using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Momentum.Core;
using SmtpStub;
using Xunit;

namespace Momentum.Tests
{
    public class EmailTests : TestFiles
    {
        // netDumbster 3.1.1 drops the multipart messages Mono's System.Net.Mail writes, so the stand-in receiver is used.
        internal static SmtpReceiver Receiver() => new SmtpReceiver();

        internal static TrackerSettings MailSettings(SmtpReceiver server) => new TrackerSettings
        {
            SmtpHost = "127.0.0.1", SmtpPort = server.Port, SmtpUseSsl = false,
            FromAddress = "momentum@studio.example", ToAddresses = "lead@studio.example, pm@studio.example",
            SubjectPrefix = "[Momentum]"
        };

        [Fact]
        public void SavedSettingsKeepThePasswordEncryptedOnly()
        {
            TrackerSettings.FilePath = Path.Combine(Dir, "settings.json");
            var s = new TrackerSettings();
            s.SetPassword("s3cret-pass");
            s.Save();

            Assert.DoesNotContain("s3cret-pass", File.ReadAllText(TrackerSettings.FilePath));
            Assert.Equal("s3cret-pass", TrackerSettings.Load().GetPassword());
        }

        [Fact]
        public void MailGoesToTheRecipientsRoutedForTheAutodeskUser()
        {
            using (var server = Receiver())
            {
                var s = MailSettings(server);
                s.RecipientRoutes["adsk-7"] = "studio-b@studio.example";
                var routed = EmailSender.Send(s, "adsk-7", "Routed", "<p>r</p>", "r", 5000);
                Assert.True(routed.Success, routed.Error);
                Assert.True(EmailSender.Send(s, "adsk-other", "Default", "<p>d</p>", "d", 5000).Success);

                var mails = server.Messages;
                Assert.Contains("\r\nTo: studio-b@studio.example\r\n", mails[0]);
                Assert.Contains("\r\nTo: lead@studio.example, pm@studio.example\r\n", mails[1]);
            }
        }

        [Fact]
        public void UnreachableHostGivesAFailedResultWithTheError()
        {
            int port;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var s = new TrackerSettings { SmtpHost = "127.0.0.1", SmtpPort = port, SmtpUseSsl = false, FromAddress = "a@studio.example", ToAddresses = "b@studio.example" };

            var result = EmailSender.Send(s, null, "Test", "<p>t</p>", "t", 3000);
            Assert.False(result.Success);
            Assert.False(string.IsNullOrWhiteSpace(result.Error));

            var unconfigured = EmailSender.Send(new TrackerSettings(), null, "Test", "", "", 3000);
            Assert.False(unconfigured.Success);
            Assert.Equal("SMTP not configured.", unconfigured.Error);
        }
    }
}
