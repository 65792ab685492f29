/*
 * Checks one address at the level the verifier screen chose. "Domain" checks the syntax and the
 * domain's MX record, read from and stored in the domain cache so that each domain is looked up
 * once. "Simple" then asks the MX host on port 25 whether it takes mail for the address (RCPT TO),
 * unless the address belongs to a provider that refuses such probing. "Advance" then sends a real
 * message through the SMTP settings and, after the IMAP delay, searches the IMAP inbox for a bounce
 * of that message naming the address. Each check returns a code (above 5 means valid), the MX host
 * and the server's reply. The token stops the work.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using System.Net;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions.ViewModelHelpers;
using Ultimate_Email_Manager.Services.QueryFunctions;

namespace Ultimate_Email_Manager.Services.VerifierFunctions
{
    public class VerifierFunction
    {
        /// <summary>The address is not of the form name@domain.tld.</summary>
        public const int BadSyntax = 1;
        /// <summary>The domain has no MX record, so it takes no mail.</summary>
        public const int NoMxRecord = 2;
        /// <summary>The MX look-up failed (no answer or an error of the name server).</summary>
        public const int DnsFailure = 3;
        /// <summary>The mailbox was refused: at RCPT TO, when the message was sent, or by a bounce.</summary>
        public const int MailboxRejected = 4;
        /// <summary>A server could not be reached or gave no final answer (e.g. a 4xx reply).</summary>
        public const int NoFinalAnswer = 5;
        /// <summary>The domain has an MX record (the whole check at "Domain").</summary>
        public const int DomainValid = 6;
        /// <summary>The domain is valid and the address is of a provider that refuses probing, so its mailbox was not probed.</summary>
        public const int ProviderNotProbed = 7;
        /// <summary>The MX host accepted the mailbox at RCPT TO.</summary>
        public const int MailboxAccepted = 8;
        /// <summary>The message was sent and no bounce came back within the IMAP delay.</summary>
        public const int NoBounce = 9;

        private readonly IVerifierServiceContract contract;
        private readonly CancellationToken token;
        private readonly List<string> validDomainName;
        private readonly string level;
        private readonly SmtpSettings? smtpSettings;
        private readonly ImapSettings? imapSettings;

        public VerifierFunction(IVerifierServiceContract contract, CancellationToken token, List<string> validDomainName, string level)
        {
            this.contract = contract;
            this.token = token;
            // Kept by reference: the view model refills this list in place at the start of a run.
            this.validDomainName = validDomainName;
            this.level = level;
        }

        public VerifierFunction(IVerifierServiceContract contract, CancellationToken token, List<string> validDomainName, string level, SmtpSettings smtpSettings, ImapSettings imapSettings)
            : this(contract, token, validDomainName, level)
        {
            this.smtpSettings = smtpSettings;
            this.imapSettings = imapSettings;
        }

        /// <summary>
        /// Each level stops at its first failing step and returns that step's code; a cancelled
        /// token throws OperationCanceledException to the caller.
        /// </summary>
        public async Task<(int Code, string Server, string Responses)> ProcessEmailAsync(string email)
        {
            if (contract.RepairEmailCheckBox) email = email.Trim().ToLowerInvariant();
            if (!EmailService.IsEmailValid(email)) return (BadSyntax, string.Empty, string.Empty);

            var domain = email[(email.IndexOf('@') + 1)..];
            // Code 0 means the domain is not cached yet. A failed look-up is not stored, so it is
            // tried again for the next address of that domain.
            var (code, server) = DomainDatabaseManager.GetDomainDetailsVerifier(domain);
            if (code == 0)
            {
                try
                {
                    server = await MailServerProbe.LookupMxAsync(domain, token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    ErrorLogger.LogError(ex);
                    return (DnsFailure, string.Empty, ex.Message);
                }

                code = server.Length > 0 ? DomainValid : NoMxRecord;
                DomainDatabaseManager.AddOrUpdateDomainDetailsVerifier(domain, code, server);
            }

            if (code != DomainValid || level == "Domain") return (code, server, string.Empty);

            var responses = string.Empty;
            if (validDomainName.Any(email.Contains))
            {
                code = ProviderNotProbed;
            }
            else
            {
                try
                {
                    var replies = await MailServerProbe.TalkSmtpAsync(server, token, $"EHLO {Dns.GetHostName()}", "MAIL FROM:<>", $"RCPT TO:<{email}>");
                    responses = replies[^1];
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    ErrorLogger.LogError(ex);
                    return (NoFinalAnswer, server, ex.Message);
                }

                // 2xx takes the mailbox, 5xx refuses it, anything else (4xx) is no final answer.
                code = responses.StartsWith('2') ? MailboxAccepted : responses.StartsWith('5') ? MailboxRejected : NoFinalAnswer;
                if (code != MailboxAccepted) return (code, server, responses);
            }

            if (level != "Advance") return (code, server, responses);

            try
            {
                var message = new MimeMessage();
                message.From.Add(new MailboxAddress(smtpSettings!.FromName, smtpSettings.FromAddress));
                message.To.Add(MailboxAddress.Parse(email));
                message.Subject = "Hello";
                // The body does not name the address, so only a bounce matches the search below.
                message.Body = new TextPart("plain") { Text = "Hello, this is a short note." };

                using (var smtpClient = new SmtpClient())
                {
                    await smtpClient.ConnectAsync(smtpSettings.Server, smtpSettings.Port, smtpSettings.UseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.Auto, token);
                    await smtpClient.AuthenticateAsync(smtpSettings.Username, smtpSettings.Password, token);
                    responses = await smtpClient.SendAsync(message, token);
                    await smtpClient.DisconnectAsync(true, token);
                }

                await Task.Delay(TimeSpan.FromSeconds(imapSettings!.Delay), token);

                using var imapClient = new ImapClient();
                await imapClient.ConnectAsync(imapSettings.Server, imapSettings.Port, imapSettings.UseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.Auto, token);
                await imapClient.AuthenticateAsync(imapSettings.Username, imapSettings.Password, token);
                await imapClient.Inbox.OpenAsync(FolderAccess.ReadOnly, token);
                // A bounce names the address and quotes the sent message's Message-Id, which ties
                // it to this message rather than to older mail in the inbox.
                var bounces = await imapClient.Inbox.SearchAsync(SearchQuery.BodyContains(email).And(SearchQuery.BodyContains(message.MessageId)), token);
                await imapClient.DisconnectAsync(true, token);

                return (bounces.Count > 0 ? MailboxRejected : NoBounce, server, responses);
            }
            catch (SmtpCommandException ex) when (ex.ErrorCode == SmtpErrorCode.RecipientNotAccepted)
            {
                // The sending server refused the address before taking the message.
                return (MailboxRejected, server, ex.Message);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                ErrorLogger.LogError(ex);
                return (NoFinalAnswer, server, ex.Message);
            }
        }
    }
}
