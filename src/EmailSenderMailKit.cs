/*
 * Sends HTML mail over SMTP with MailKit to every configured recipient; SendReportAsync lets
 * failures reach its caller, while SendErrorNotificationAsync wraps it and only logs them.
 */
using MailKit.Net.Smtp;
using Microsoft.Extensions.Logging;
using MimeKit;
using System;
using System.Threading.Tasks;

namespace EasyService
{
    public class EmailSenderMailKit(AppSettings config, ILogger<EmailSenderMailKit> logger)
    {
        private readonly AppSettings _config = config;
        private readonly ILogger<EmailSenderMailKit> _logger = logger;

        /// <summary>
        /// Never throws: a failed alert is logged and dropped, so reporting an error cannot raise a
        /// second one.
        /// </summary>
        public async Task SendErrorNotificationAsync(string subject, string body)
        {
            try
            {
                await SendReportAsync(subject, body);
            }
            catch (Exception ex)
            {
                _logger.LogError("Alerte « {Subject} » non envoyée : {Message}", subject, ex.Message);
            }
        }

        public async Task SendReportAsync(string subject, string html)
        {
            var smtp = _config.Smtp;
            var message = new MimeMessage { Subject = subject, Body = new TextPart("html") { Text = html } };
            message.From.Add(MailboxAddress.Parse(smtp.From));
            foreach (var to in smtp.To)
                message.To.Add(MailboxAddress.Parse(to));

            using var client = new SmtpClient();
            await client.ConnectAsync(smtp.Host, smtp.Port);
            // An empty or null user skips authentication, for relays that accept anonymous mail.
            if (!string.IsNullOrEmpty(smtp.User))
                await client.AuthenticateAsync(smtp.User, smtp.Password);
            await client.SendAsync(message);
            // Passing true ends the session with QUIT before closing the socket.
            await client.DisconnectAsync(true);
        }
    }
}
