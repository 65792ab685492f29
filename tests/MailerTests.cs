/*
 * The mailer's sending, through MailerFunction as MailerViewModel runs it, against the test mail
 * host: deliveries are read back from the mailboxes over IMAP.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using Ultimate_Email_Manager.Models.BulkMailerModels.ProMailerModels;
using Ultimate_Email_Manager.Services.MailerFunctions;

namespace EmailManager.Tests
{
    /// <summary>
    /// Sends through MailerFunction to the mail host, then reads the deliveries back over IMAP.
    /// </summary>
    public class MailerTests
    {
        /// <summary>
        /// Settings for one account on the host's port 25, sending from that user's own address.
        /// </summary>
        private static SmtpSettingModel Server(string user) => new()
        {
            SmtpServer = MailHost.Host, SmtpPort = MailHost.SmtpPort, UserName = user, Password = MailHost.Password,
            FromEmail = MailHost.Address(user), FromName = user
        };

        /// <summary>The From addresses of the messages with this subject in the user's inbox, waiting for delivery.</summary>
        private static List<string> FromAddresses(string user, string subject, int expected)
        {
            // Polls up to 30 times at 500 ms intervals, about 15 s, until at least `expected`
            // messages with the subject appear. It returns whatever it found, so a short delivery
            // shows up as a failed count assertion.
            using var client = new ImapClient();
            client.Connect(MailHost.Host, MailHost.ImapPort, SecureSocketOptions.None);
            client.Authenticate(user, MailHost.Password);
            var from = new List<string>();
            for (int i = 0; i < 30 && from.Count < expected; i++)
            {
                Thread.Sleep(500);
                // The inbox is reopened on each pass so that newly delivered messages become
                // visible.
                client.Inbox.Open(FolderAccess.ReadOnly);
                var ids = client.Inbox.Search(SearchQuery.SubjectContains(subject));
                // Single requires each message to have exactly one From mailbox.
                from = ids.Select(id => client.Inbox.GetMessage(id).From.Mailboxes.Single().Address).ToList();
                client.Inbox.Close();
            }
            return from;
        }

        [Fact]
        public async Task SendDeliversToKnownMailboxesAndFailsTheUnknownOne()
        {
            // The GUID keeps this run's messages apart from mail left by earlier runs.
            var subject = "mailer " + Guid.NewGuid();
            var mailer = new MailerFunction([Server(MailHost.Alice)]);
            var results = new List<(bool Sent, string Server, string Response)>();
            foreach (var user in new[] { MailHost.Alice, MailHost.Bob, MailHost.UnknownUser })
                results.Add(await mailer.SendEmailAsync(MailHost.Address(user), subject, "body", CancellationToken.None));

            // Sending to the unknown user reports Sent as false; the two known users receive one
            // copy each.
            Assert.Equal([true, true, false], results.Select(r => r.Sent));
            Assert.Single(FromAddresses(MailHost.Alice, subject, 1));
            Assert.Single(FromAddresses(MailHost.Bob, subject, 1));
        }

        [Fact]
        public async Task MessagesGoThroughTheServersInTurn()
        {
            var subject = "mailer " + Guid.NewGuid();
            // With two servers, three sends are expected to use Alice's, then Bob's, then Alice's
            // again.
            var mailer = new MailerFunction([Server(MailHost.Alice), Server(MailHost.Bob)]);
            var servers = new List<string>();
            for (int i = 0; i < 3; i++)
            {
                var (sent, server, _) = await mailer.SendEmailAsync(MailHost.Address(MailHost.Alice), subject, "body", CancellationToken.None);
                Assert.True(sent);
                servers.Add(server);
            }

            // The user name is the part of the returned server string before '@'.
            Assert.Equal([MailHost.Alice, MailHost.Bob, MailHost.Alice], servers.Select(s => s.Split('@')[0]));
            var from = FromAddresses(MailHost.Alice, subject, 3);
            // The From address shows which account sent each message: two came from Alice and one
            // from Bob.
            Assert.Equal(2, from.Count(a => a == MailHost.Address(MailHost.Alice)));
            Assert.Equal(1, from.Count(a => a == MailHost.Address(MailHost.Bob)));
        }
    }
}
