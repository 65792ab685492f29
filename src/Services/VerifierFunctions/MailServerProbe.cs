/*
 * The MX look-up and the SMTP conversation that the verifier and the sorter share. LookupMxAsync
 * asks the system's resolver, or the name server in the dnsServerValue setting (host or host:port)
 * when it is set, for a domain's MX records and returns the preferred host. TalkSmtpAsync opens
 * port 25 of a mail host, reads its greeting, sends the given commands one by one and returns the
 * greeting followed by one reply per command, then says QUIT.
 */
using DnsClient;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ultimate_Email_Manager.Services.DatabaseFunctions;

namespace Ultimate_Email_Manager.Services.VerifierFunctions
{
    public static class MailServerProbe
    {
        /// <summary>
        /// Returns the MX host with the lowest preference, without its trailing dot, or an empty
        /// string when the domain has none (including a domain that does not exist). Any other
        /// failure of the name server, or no answer, throws, so a passing fault is never taken for
        /// a missing MX record.
        /// </summary>
        public static async Task<string> LookupMxAsync(string domain, CancellationToken token)
        {
            var dnsServer = UserSaveDataService.RetrieveUserData("dnsServerValue");
            LookupClient client;
            if (string.IsNullOrWhiteSpace(dnsServer))
            {
                client = new LookupClient();
            }
            else
            {
                var parts = dnsServer.Split(':');
                var address = IPAddress.TryParse(parts[0], out var ip) ? ip : (await Dns.GetHostAddressesAsync(parts[0], token))[0];
                client = new LookupClient(address, parts.Length > 1 ? int.Parse(parts[1]) : 53);
            }

            var result = await client.QueryAsync(domain, QueryType.MX, cancellationToken: token);
            if (result.HasError && result.Header.ResponseCode != DnsHeaderResponseCode.NotExistentDomain)
                throw new DnsResponseException(result.ErrorMessage);

            var mx = result.Answers.MxRecords().OrderBy(record => record.Preference).FirstOrDefault();
            return mx?.Exchange.Value.TrimEnd('.') ?? string.Empty;
        }

        /// <summary>
        /// Replies keep all their lines, e.g. the whole multi-line EHLO answer is one entry. With no
        /// commands the list holds only the greeting (the 220 line that names the server's software).
        /// </summary>
        public static async Task<List<string>> TalkSmtpAsync(string host, CancellationToken token, params string[] commands)
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, 25, token);
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII);
            using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };

            var replies = new List<string> { await ReadReplyAsync(reader, token) };
            foreach (var command in commands)
            {
                await writer.WriteLineAsync(command.AsMemory(), token);
                replies.Add(await ReadReplyAsync(reader, token));
            }

            await writer.WriteLineAsync("QUIT".AsMemory(), token);
            return replies;
        }

        /// <summary>
        /// A line whose fourth character is '-' (e.g. "250-SIZE") is followed by more lines of the
        /// same reply; the line with a space there (e.g. "250 OK") ends it.
        /// </summary>
        private static async Task<string> ReadReplyAsync(StreamReader reader, CancellationToken token)
        {
            var reply = new StringBuilder();
            string line;
            do
            {
                line = await reader.ReadLineAsync(token) ?? throw new IOException("The mail server closed the connection.");
                reply.AppendLine(line);
            } while (line.Length > 3 && line[3] == '-');

            return reply.ToString().TrimEnd();
        }
    }
}
