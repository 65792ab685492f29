/*
 * Finds e-mail addresses in a mail account with MailKit, over IMAP (every folder that can be
 * opened) or POP3 (the one mailbox). The view model does not pass the account's SSL choice, so the
 * connection uses SecureSocketOptions.Auto (SSL on the SSL ports, STARTTLS when offered). The
 * address headers of every message are read (From, Sender, Reply-To, To, Cc, Bcc) and, when
 * searchBody is set, the addresses written in its text and HTML bodies. After each mailbox the
 * addresses not yet reported for this account go to ServerHasEmail with the server, and the
 * mailbox is counted. The token stops the search.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;

namespace Ultimate_Email_Manager.Services.EmailExtractorFunctions
{
    public class SearchAccountService
    {
        private static readonly HeaderId[] AddressHeaders =
            [HeaderId.From, HeaderId.Sender, HeaderId.ReplyTo, HeaderId.To, HeaderId.Cc, HeaderId.Bcc];

        private readonly IEmailInboxGetterServiceContract contract;
        /// <summary>
        /// The screen searches its accounts at once; the lock keeps its counters from losing
        /// increments.
        /// </summary>
        private readonly object reportLock = new();

        public SearchAccountService(IEmailInboxGetterServiceContract contract)
        {
            this.contract = contract;
        }

        public async Task SearchWithImap(string server, int port, string userName, string password, bool searchBody, CancellationToken token)
        {
            using var client = new ImapClient();
            await client.ConnectAsync(server, port, SecureSocketOptions.Auto, token);
            await client.AuthenticateAsync(userName, password, token);

            var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in await client.GetFoldersAsync(client.PersonalNamespaces[0], cancellationToken: token))
            {
                if (folder.Attributes.HasFlag(FolderAttributes.NoSelect) || folder.Attributes.HasFlag(FolderAttributes.NonExistent))
                    continue;

                await folder.OpenAsync(FolderAccess.ReadOnly, token);
                var addresses = new List<string>();
                for (var i = 0; i < folder.Count; i++)
                {
                    if (searchBody)
                        AddAddresses(await folder.GetMessageAsync(i, token), addresses);
                    else
                        AddAddresses(await folder.GetHeadersAsync(i, token), addresses);
                }

                Report(addresses, reported, server);
                await folder.CloseAsync(false, token);
            }

            await client.DisconnectAsync(true, token);
        }

        public async Task SearchWithPop(string server, int port, string userName, string password, bool searchBody, CancellationToken token)
        {
            using var client = new Pop3Client();
            await client.ConnectAsync(server, port, SecureSocketOptions.Auto, token);
            await client.AuthenticateAsync(userName, password, token);

            var addresses = new List<string>();
            for (var i = 0; i < client.Count; i++)
            {
                if (searchBody)
                    AddAddresses(await client.GetMessageAsync(i, token), addresses);
                else
                    AddAddresses(await client.GetMessageHeadersAsync(i, token), addresses);
            }

            Report(addresses, new(StringComparer.OrdinalIgnoreCase), server);
            await client.DisconnectAsync(true, token);
        }

        private static void AddAddresses(HeaderList headers, List<string> addresses)
        {
            foreach (var header in headers.Where(header => AddressHeaders.Contains(header.Id)))
            {
                if (InternetAddressList.TryParse(header.Value, out var list))
                    addresses.AddRange(list.Mailboxes.Select(mailbox => mailbox.Address));
            }
        }

        private static void AddAddresses(MimeMessage message, List<string> addresses)
        {
            AddAddresses(message.Headers, addresses);
            addresses.AddRange(SearchFileService.FindEmails($"{message.TextBody} {message.HtmlBody}"));
        }

        /// <summary>
        /// Only the addresses not in `reported` go to the contract, once each, and they are added
        /// to it; the mailbox is counted either way.
        /// </summary>
        private void Report(List<string> addresses, HashSet<string> reported, string server)
        {
            var newAddresses = addresses.Where(reported.Add).ToList();
            lock (reportLock)
            {
                if (newAddresses.Count > 0)
                    contract.ServerHasEmail(newAddresses, server);
                contract.IncrementNumberOfInboxSearched();
            }
        }
    }
}
