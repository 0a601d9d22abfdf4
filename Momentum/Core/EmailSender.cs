using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;

namespace Momentum.Core
{
    public sealed class EmailSendResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Sends a report over SMTP: HTML with a plain-text alternative, the settings'
    /// subject prefix, and the recipients routed for the Autodesk user (else To).
    /// </summary>
    public static class EmailSender
    {
        public static EmailSendResult Send(TrackerSettings s, string autodeskUserId, string subject,
                                           string html, string plainText, int connectTimeoutMs)
        {
            try
            {
                if (s == null || !s.IsConfigured)
                    return new EmailSendResult { Success = false, Error = "SMTP not configured." };

                string to = s.ToAddresses;
                if (!string.IsNullOrWhiteSpace(autodeskUserId) && s.RecipientRoutes != null &&
                    s.RecipientRoutes.TryGetValue(autodeskUserId, out var routed) && !string.IsNullOrWhiteSpace(routed))
                    to = routed;

                using (var message = new MailMessage())
                {
                    message.From = new MailAddress(s.FromAddress);
                    foreach (var address in to.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                              .Select(a => a.Trim()).Where(a => a.Length > 0))
                        message.To.Add(address);
                    message.Subject = string.IsNullOrWhiteSpace(s.SubjectPrefix) ? subject : s.SubjectPrefix.Trim() + " " + subject;
                    message.SubjectEncoding = Encoding.UTF8;
                    message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(
                        plainText ?? "", Encoding.UTF8, MediaTypeNames.Text.Plain));
                    message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(
                        html ?? "", Encoding.UTF8, MediaTypeNames.Text.Html));

                    using (var client = new SmtpClient(s.SmtpHost, s.SmtpPort))
                    {
                        client.DeliveryMethod = SmtpDeliveryMethod.Network;
                        client.EnableSsl = s.SmtpUseSsl;
                        client.Timeout = connectTimeoutMs > 0 ? connectTimeoutMs : 30000;
                        if (!string.IsNullOrWhiteSpace(s.SmtpUser))
                            client.Credentials = new NetworkCredential(s.SmtpUser, s.GetPassword());
                        client.Send(message);
                    }
                }
                Logger.Info("Report emailed to " + to);
                return new EmailSendResult { Success = true };
            }
            catch (Exception ex)
            {
                var error = ex.InnerException != null ? ex.Message + " " + ex.InnerException.Message : ex.Message;
                Logger.Warn("Report email failed: " + error);
                return new EmailSendResult { Success = false, Error = error };
            }
        }
    }
}
