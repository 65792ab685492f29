/*
 * Sorts one address by the mail service of its domain: the provider is the domain of the MX host
 * and the software is the greeting that host gives on port 25. A domain's result is read from the
 * domain cache when it is there, otherwise found through the MX look-up and SMTP code shared with
 * the verifier and then cached; each sorted address gets the result in its own row. A domain
 * without MX, or whose look-up fails, gives an empty result that is not stored. The token stops
 * the work.
 */
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.GeneralFunctions;
using Ultimate_Email_Manager.Services.VerifierFunctions;

namespace Ultimate_Email_Manager.Services.SorterFunctions
{
    public class SorterFunction
    {
        private readonly CancellationToken token;
        private readonly SaveToDatabaseHelper saveToDatabaseHelper = new();

        public SorterFunction(CancellationToken token)
        {
            this.token = token;
        }

        public async Task<(string Provider, string Software)> ProcessEmailAsync(string email)
        {
            var domain = email[(email.IndexOf('@') + 1)..];
            var (provider, software) = DomainDatabaseManager.GetDomainDetailsSorter(domain);
            if (provider.Length == 0)
            {
                try
                {
                    var mxHost = await MailServerProbe.LookupMxAsync(domain, token);
                    if (mxHost.Length == 0) return (string.Empty, string.Empty);

                    // The registrable part is taken as the last two labels, e.g.
                    // "mx1.mail.example.com" gives "example.com"; "localhost" stays as it is.
                    provider = string.Join('.', mxHost.Split('.').TakeLast(2));
                    software = (await MailServerProbe.TalkSmtpAsync(mxHost, token))[0];
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    ErrorLogger.LogError(ex);
                    return (string.Empty, string.Empty);
                }

                DomainDatabaseManager.AddOrUpdateDomainDetailsSorter(domain, provider, software);
            }

            saveToDatabaseHelper.InsertIntoSorterData(email, provider, software);
            return (provider, software);
        }
    }
}
