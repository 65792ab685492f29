/*
 * Sends the mailer's messages with MailKit. Each call takes the next SMTP server of the list in
 * turn (round robin), connects, logs in and sends one message to one address, and reports whether
 * the server accepted it, which server it went through and the server's reply or the error.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Ultimate_Email_Manager.Models.BulkMailerModels.ProMailerModels;
using Ultimate_Email_Manager.Services.GeneralFunctions;

namespace Ultimate_Email_Manager.Services.MailerFunctions
{
    public class MailerFunction
    {
        private readonly IList<SmtpSettingModel> smtpSettings;
        private int nextServer;

        public MailerFunction(IList<SmtpSettingModel> smtpSettings)
        {
            this.smtpSettings = smtpSettings;
        }

        public async Task<(bool Sent, string Server, string Response)> SendEmailAsync(string email, string subject,
            string body, CancellationToken token)
        {
            SmtpSettingModel smtpServer = smtpSettings[nextServer];
            nextServer = (nextServer + 1) % smtpSettings.Count;
            string server = $"{smtpServer.UserName}@{smtpServer.SmtpServer}:{smtpServer.SmtpPort}";

            using var client = new SmtpClient();
            try
            {
                await client.ConnectAsync(smtpServer.SmtpServer, smtpServer.SmtpPort, SecureSocketOptions.Auto, token);
                await client.AuthenticateAsync(smtpServer.UserName, smtpServer.Password, token);

                // The sender is chosen as in the SMTP server dialog's test: the From address when
                // one is set, otherwise the login user name.
                var message = new MimeMessage();
                message.From.Add(string.IsNullOrWhiteSpace(smtpServer.FromEmail)
                    ? new MailboxAddress("", smtpServer.UserName)
                    : new MailboxAddress(smtpServer.FromName ?? "", smtpServer.FromEmail));
                message.To.Add(new MailboxAddress("", email));
                message.Subject = subject;
                message.Body = new TextPart("plain") { Text = body };

                string response = await client.SendAsync(message, token);
                await client.DisconnectAsync(true, token);
                return (true, server, response);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A refused recipient or a server that cannot be reached fails this address only.
                ErrorLogger.LogError(ex);
                return (false, server, ex.Message);
            }
        }
    }
}
