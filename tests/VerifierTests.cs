/*
 * Tests of the verifier's checks at the Domain, Simple and Advance levels, with VerifierFunction
 * built as VerifierViewModel builds it, against the test mail host (tests/MailHost.cs).
 */
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions.ViewModelHelpers;
using Ultimate_Email_Manager.Services.VerifierFunctions;
using static Ultimate_Email_Manager.Services.VerifierFunctions.VerifierFunction;

namespace EmailManager.Tests
{
    /// <summary>
    /// Each test builds its own TestDatabase through MailHostDatabase and disposes it with using,
    /// so saved settings and the domain cache start empty in every test.
    /// </summary>
    public class VerifierTests
    {
        /// <summary>The screen as VerifierFunction reads it.</summary>
        private sealed class Screen : IVerifierServiceContract
        {
            /// <summary>
            /// The only screen setting these tests vary; when true, addresses are repaired before
            /// the check, as the Domain test shows with a padded, upper-cased address.
            /// </summary>
            public bool RepairEmailCheckBox { get; set; }
        }

        /// <summary>
        /// The DNS setting is saved after the TestDatabase exists, since SaveUserData writes into
        /// that fresh database; the caller owns and must dispose the returned database.
        /// </summary>
        private static TestDatabase MailHostDatabase()
        {
            var db = new TestDatabase();
            UserSaveDataService.SaveUserData("dnsServerValue", MailHost.DnsServer);
            return db;
        }

        [Fact]
        public async Task DomainLevelChecksSyntaxAndMxAndCachesTheDomain()
        {
            using var db = MailHostDatabase();
            // Built with repair on, an empty provider list and the Domain level, so only syntax
            // and MX are checked.
            var verifier = new VerifierFunction(new Screen { RepairEmailCheckBox = true }, CancellationToken.None, [], "Domain");

            // Repaired (trimmed, lower-cased) before the check.
            var valid = await verifier.ProcessEmailAsync(" Alice@MAILHOST.test ");
            // The result carries both the code and the MX host found, compared together as one
            // tuple.
            Assert.Equal((DomainValid, MailHost.MxHost), (valid.Code, valid.Server));
            Assert.Equal(NoMxRecord, (await verifier.ProcessEmailAsync("x@" + MailHost.NoMxDomain)).Code);
            Assert.Equal(BadSyntax, (await verifier.ProcessEmailAsync("no-at-sign.test")).Code);
            // The valid lookup was stored under the domain, which is the cache the last step of
            // this test relies on.
            Assert.Equal((DomainValid, MailHost.MxHost), DomainDatabaseManager.GetDomainDetailsVerifier(MailHost.Domain));

            // A second address of the domain is answered from DomainStorage: no name server answers now.
            UserSaveDataService.SaveUserData("dnsServerValue", "127.0.0.1:9");
            Assert.Equal(DomainValid, (await verifier.ProcessEmailAsync(MailHost.Address(MailHost.Bob))).Code);
        }

        [Fact]
        public async Task SimpleLevelAsksTheMxHostForTheMailbox()
        {
            using var db = MailHostDatabase();
            // "@gmail" does not match the test host's addresses, so this mailbox is probed.
            var verifier = new VerifierFunction(new Screen(), CancellationToken.None, ["@gmail"], "Simple");

            var known = await verifier.ProcessEmailAsync(MailHost.Address(MailHost.Alice));
            Assert.Equal((MailboxAccepted, MailHost.MxHost), (known.Code, known.Server));
            var unknown = await verifier.ProcessEmailAsync(MailHost.Address(MailHost.UnknownUser));
            Assert.Equal(MailboxRejected, unknown.Code);
            // Responses holds the host's reply text, here starting with a 550 reply code for the
            // refused mailbox.
            Assert.StartsWith("550", unknown.Responses);
        }

        [Fact]
        public async Task SimpleLevelDoesNotProbeAProviderThatRefusesProbing()
        {
            using var db = MailHostDatabase();
            // This provider list matches the test host, so ProviderNotProbed comes back where a
            // probe would have given MailboxRejected.
            var verifier = new VerifierFunction(new Screen(), CancellationToken.None, ["@mailhost"], "Simple");

            // Probed, this mailbox would be refused.
            Assert.Equal(ProviderNotProbed, (await verifier.ProcessEmailAsync(MailHost.Address(MailHost.UnknownUser))).Code);
        }

        [Fact]
        public async Task AdvanceLevelSendsAMessageAndLooksForABounce()
        {
            using var db = MailHostDatabase();
            var alice = MailHost.Address(MailHost.Alice);
            // Alice's account on the test host both sends the test message and, through the IMAP
            // settings below, is read for bounces.
            var smtp = new SmtpSettings { Server = MailHost.Host, Port = MailHost.SmtpPort, Username = MailHost.Alice, Password = MailHost.Password, FromAddress = alice, FromName = "Alice" };
            var imap = new ImapSettings { Server = MailHost.Host, Port = MailHost.ImapPort, Username = MailHost.Alice, Password = MailHost.Password, Delay = 2 };
            // The provider entry skips the RCPT TO probe, so the message sent decides.
            var verifier = new VerifierFunction(new Screen(), CancellationToken.None, ["@mailhost"], "Advance", smtp, imap);

            // The message to the unknown user bounces, so the result is MailboxRejected even
            // though no probe was made.
            Assert.Equal(MailboxRejected, (await verifier.ProcessEmailAsync(MailHost.Address(MailHost.UnknownUser))).Code);
            // Bob's mailbox exists, so no bounce arrives and the result is NoBounce.
            Assert.Equal(NoBounce, (await verifier.ProcessEmailAsync(MailHost.Address(MailHost.Bob))).Code);
        }
    }
}
