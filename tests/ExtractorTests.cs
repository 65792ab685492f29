/*
 * The three extractor services as their view models call them, with recording contracts: files
 * and folders, a website served by the test on 127.0.0.1, and a mailbox of the test mail host
 * (IMAP and POP3).
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.EmailExtractorFunctions;

namespace EmailManager.Tests
{
    /// <summary>
    /// Each test drives one extractor service through a recording contract. The folder tests build
    /// their own temp folder, and the website test serves its own pages. The account test appends
    /// its own message to a mailbox of the mail host before searching it.
    /// </summary>
    public class ExtractorTests
    {
        /// <summary>
        /// Collects every reported address with its file and counts files. Setting
        /// CancelAfterFirstFile makes the first counted file cancel the search token, so the
        /// service sees cancellation before it reaches a second file.
        /// </summary>
        private class FileContract : IFileSearchServiceContract
        {
            /// <summary>
            /// Pairs are kept in the order they are reported; the tests sort them with Order() so
            /// the assertions do not depend on the order in which the service visits files.
            /// </summary>
            public List<(string Email, string File)> Found = [];
            public int Searched;
            /// <summary>
            /// Null by default, so counting alone never cancels anything.
            /// </summary>
            public CancellationTokenSource? CancelAfterFirstFile;
            /// <summary>
            /// A result of n addresses adds n pairs, all tagged with the same file path.
            /// </summary>
            public void FileHasEmail(List<string> emailResult, string file) => Found.AddRange(emailResult.Select(email => (email, file)));
            /// <summary>
            /// Cancel runs after every counted file; once the source is cancelled, further calls
            /// change nothing.
            /// </summary>
            public void IncrementNumberOfFileSearched() { Searched++; CancelAfterFirstFile?.Cancel(); }
        }

        /// <summary>
        /// PauseSearch is fixed at false, so the search never waits. The settable counters are
        /// written by the service and read back by the website test.
        /// </summary>
        private class WebsiteContract : IWebsiteServiceContract
        {
            public List<(string Email, string Url, int Depth)> Found = [];
            public int Searched;
            public int CurrentDepth { get; set; }
            public int DepthSearched { get; set; }
            public int NumberOfBadUrl { get; set; }
            public bool PauseSearch => false;
            /// <summary>
            /// Each address is stored with the URL passed as mainUrl and the depth it was reported
            /// at. The website test expects mainUrl to be the start URL even for an address found
            /// on a linked page.
            /// </summary>
            public void UrlHasEmail(List<string> emailResult, string mainUrl, int currentDepth) => Found.AddRange(emailResult.Select(email => (email, mainUrl, currentDepth)));
            public void IncrementNumberOfUrlSearched() => Searched++;
        }

        private class AccountContract : IEmailInboxGetterServiceContract
        {
            public List<(string Email, string Server)> Found = [];
            public int Searched;
            public void ServerHasEmail(List<string> emailResult, string server) => Found.AddRange(emailResult.Select(email => (email, server)));
            public void IncrementNumberOfInboxSearched() => Searched++;
        }

        private static string MakeFolder()
        {
            var folder = Directory.CreateTempSubdirectory("extractor-").FullName;
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "ann@x.com, bo@y.org; again ANN@x.com and ann@x.com, not a@b..com or x@-y.com");
            File.WriteAllText(Path.Combine(folder, "sub", "b.csv"), "name,email\nAnn,ann@x.com");
            File.WriteAllText(Path.Combine(folder, "sub", "none.txt"), "no address here");
            return folder;
        }

        [Fact]
        public void FolderSearch_ReportsEachFilesAddressesOnce_AndCountsEveryFile()
        {
            var folder = MakeFolder();
            var contract = new FileContract();
            new SearchFileService(contract).SearchEmailsInFolder(folder, CancellationToken.None);

            string a = Path.Combine(folder, "a.txt"), b = Path.Combine(folder, "sub", "b.csv");
            // Tuples sort by address, then by path, so ann's a.txt pair comes before its sub/b.csv
            // pair.
            Assert.Equal(new[] { ("ann@x.com", a), ("ann@x.com", b), ("bo@y.org", a) }, contract.Found.Order());
            // The count of 3 covers a.txt, b.csv and none.txt: a file without any address is still
            // counted.
            Assert.Equal(3, contract.Searched);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StoringAReportedAddressAgain_KeepsItsRow_AndTheNextAddressIsStored()
        {
            using var db = new TestDatabase();
            var helper = new SaveToDatabaseHelper();
            helper.InsertIntoExtractorData("ann@x.com", 3, "b.csv");
            // The whole first row is captured as ItemArray, so a change to any of its columns
            // fails the comparison made after the repeat insert.
            var stored = SelectFromDatabase.SelectEmailsForDatabase(10, 1).Rows[0].ItemArray;

            // As the website screen reports an address the folder search stored before it.
            helper.InsertIntoExtractorData("ann@x.com", 2, "http://127.0.0.1/", 1);
            helper.InsertIntoExtractorData("bob@x.com", 3, "a.txt");

            var rows = SelectFromDatabase.SelectEmailsForDatabase(10, 1).Rows;
            Assert.Equal(stored, rows[0].ItemArray);
            Assert.Equal("bob@x.com", rows[1]["Email"]);
        }

        /// <summary>
        /// The contract cancels the token as soon as the first file is counted.
        /// </summary>
        [Fact]
        public void FolderSearch_StopsBetweenFilesWhenCancelled()
        {
            var folder = MakeFolder();
            using var cancel = new CancellationTokenSource();
            var contract = new FileContract { CancelAfterFirstFile = cancel };
            // The token passed in comes from the same source the contract cancels, so the service
            // is expected to throw instead of returning. This leaves Searched at 1.
            Assert.Throws<OperationCanceledException>(() => new SearchFileService(contract).SearchEmailsInFolder(folder, cancel.Token));
            Assert.Equal(1, contract.Searched);
            Directory.Delete(folder, true);
        }

        [Fact]
        public async Task WebsiteSearch_FollowsSameSiteLinksWithinDepth_AndCountsDeadLinks()
        {
            // Binding to port 0 makes the system pick a free port. Stopping the probe frees that
            // port for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The trailing slash is needed because HttpListener prefixes must end in '/'.
            var start = $"http://127.0.0.1:{port}/";
            // Pages are looked up by AbsolutePath, so the fragment in /linked#top plays no part in
            // the lookup.
            var pages = new Dictionary<string, string>
            {
                // The link to localhost is another host: not followed (it would count as a bad URL).
                ["/"] = $"<a href=\"mailto:start@site.test\">mail</a> <a href=\"/linked#top\">in</a> <a href='/dead'>dead</a> <a href=\"http://localhost:{port}/linked\">out</a>",
                ["/linked"] = "linked@site.test <a href=\"deep\">next</a>",
                ["/deep"] = "deep@site.test",
            };
            using var listener = new HttpListener();
            listener.Prefixes.Add(start);
            listener.Start();
            // The background loop answers each request from the pages dictionary, or with an empty
            // 404 body. Closing the response ends every reply.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    if (pages.TryGetValue(context.Request.Url!.AbsolutePath, out var html))
                        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(html));
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });

            var contract = new WebsiteContract();
            await new WebsiteSearchService(contract).StartWebsiteSearch([start], 2, 2, CancellationToken.None);

            // The sorted list puts linked@ before start@. Both carry the start URL, with depths 2
            // and 1.
            Assert.Equal(new[] { ("linked@site.test", start, 2), ("start@site.test", start, 1) }, contract.Found.Order());
            // The three searched URLs are /, /linked and /dead. Only /dead counts as a bad URL,
            // and the localhost link is not followed.
            Assert.Equal(3, contract.Searched);
            Assert.Equal(1, contract.NumberOfBadUrl);
            Assert.Equal(2, contract.DepthSearched);
        }

        /// <summary>
        /// serverType 1 runs the IMAP search and 2 runs the POP3 search.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public async Task AccountSearch_FindsHeaderAddresses_AndBodyAddressesOnlyWithSearchBody(int serverType)
        {
            // Messages appended by earlier runs stay in Alice's inbox. The 8-character tag keeps
            // this run's addresses apart from theirs.
            var tag = Guid.NewGuid().ToString("N")[..8];
            string from = $"from-{tag}@example.org", cc = $"cc-{tag}@example.org", replyTo = $"reply-{tag}@example.org", inBody = $"body-{tag}@example.net";
            var message = new MimeMessage { Subject = "Extractor test", Body = new TextPart("plain") { Text = $"Please write to {inBody}." } };
            message.From.Add(MailboxAddress.Parse(from));
            // Alice's own To address is among those the search must report.
            message.To.Add(MailboxAddress.Parse(MailHost.Address(MailHost.Alice)));
            message.Cc.Add(MailboxAddress.Parse(cc));
            message.ReplyTo.Add(MailboxAddress.Parse(replyTo));
            // The message is stored straight into the inbox over IMAP, so it is already there when
            // the search begins.
            using (var imap = new ImapClient())
            {
                await imap.ConnectAsync(MailHost.Host, MailHost.ImapPort, SecureSocketOptions.None);
                await imap.AuthenticateAsync(MailHost.Alice, MailHost.Password);
                await imap.Inbox.AppendAsync(new AppendRequest(message));
                await imap.DisconnectAsync(true);
            }

            // The same message is searched twice, first without and then with its body.
            foreach (var searchBody in new[] { false, true })
            {
                var contract = new AccountContract();
                var service = new SearchAccountService(contract);
                if (serverType == 1)
                    await service.SearchWithImap(MailHost.Host, MailHost.ImapPort, MailHost.Alice, MailHost.Password, searchBody, CancellationToken.None);
                else
                    await service.SearchWithPop(MailHost.Host, MailHost.Pop3Port, MailHost.Alice, MailHost.Password, searchBody, CancellationToken.None);

                var emails = contract.Found.Select(found => found.Email).ToList();
                // Except leaves the expected header addresses that went unreported, so an empty
                // result means all four were found. Extra addresses from older messages are
                // allowed.
                Assert.Empty(new[] { from, cc, replyTo, MailHost.Address(MailHost.Alice) }.Except(emails));
                // The body address must be present exactly when searchBody is true.
                Assert.Equal(searchBody, emails.Contains(inBody));
                Assert.All(contract.Found, found => Assert.Equal(MailHost.Host, found.Server));
                Assert.True(contract.Searched > 0);
            }
        }
    }
}
