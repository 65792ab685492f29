/*
 * The test mail host that tests/mailhost.sh starts on this machine: dnsmasq answering MX records
 * for Domain (MX -> localhost) and none for NoMxDomain, postfix on port 25 delivering to the local
 * mailboxes of the two users, dovecot serving them over IMAP and POP3 without TLS.
 */
namespace EmailManager.Tests
{
    public static class MailHost
    {
        public const string Domain = "mailhost.test";
        public const string NoMxDomain = "nomx.test";
        /// <summary>The value of the dnsServerValue setting that points MX look-ups at dnsmasq.</summary>
        public const string DnsServer = "127.0.0.1:5353";
        public const string Host = "127.0.0.1";
        /// <summary>The MX host name dnsmasq answers for Domain.</summary>
        public const string MxHost = "localhost";
        public const int SmtpPort = 25;
        public const int ImapPort = 143;
        public const int Pop3Port = 110;
        public const string Alice = "alice";
        public const string Bob = "bob";
        public const string Password = "mailtest-pass";
        public const string UnknownUser = "nobody-here";

        public static string Address(string user) => $"{user}@{Domain}";
    }
}
