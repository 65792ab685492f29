/*
 * Tests of the sort of addresses by the provider and mail software of their domain, with
 * SorterFunction run as SorterViewModel runs it, against the test mail host (tests/MailHost.cs).
 */
using System.Data;
using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.Services.SorterFunctions;

namespace EmailManager.Tests
{
    public class SorterTests
    {
        /// <summary>The sorter columns of the address's Email_Data row, once the unawaited write has landed.</summary>
        private static async Task<(string, string)> SortedRowAsync(string email)
        {
            for (var i = 0; i < 50; i++)
            {
                var row = SelectFromDatabase.SelectEmailsForDatabase(100, 1).Rows.Cast<DataRow>().FirstOrDefault(r => (string)r["Email"] == email);
                if (row != null && row["Sorter_Provider"] is string provider && provider != "") return (provider, (string)row["Sorter_Software"]);
                await Task.Delay(100);
            }
            return default;
        }

        [Fact]
        public async Task SortTakesProviderAndGreetingFromTheMxHostThenFromTheCache()
        {
            using var db = new TestDatabase();
            UserSaveDataService.SaveUserData("dnsServerValue", MailHost.DnsServer);
            var sorter = new SorterFunction(CancellationToken.None);

            var result = await sorter.ProcessEmailAsync(MailHost.Address(MailHost.Alice));
            Assert.Equal(MailHost.MxHost, result.Provider);
            Assert.StartsWith("220 ", result.Software);
            Assert.Equal(result, await SortedRowAsync(MailHost.Address(MailHost.Alice)));
            Assert.Equal(result, DomainDatabaseManager.GetDomainDetailsSorter(MailHost.Domain));

            // No name server answers now: the second address is sorted from DomainStorage.
            UserSaveDataService.SaveUserData("dnsServerValue", "127.0.0.1:9");
            Assert.Equal(result, await sorter.ProcessEmailAsync(MailHost.Address(MailHost.Bob)));
            Assert.Equal(result, await SortedRowAsync(MailHost.Address(MailHost.Bob)));
        }

        [Fact]
        public async Task DomainWithoutMxIsLeftEmptyAndTheRunGoesOn()
        {
            using var db = new TestDatabase();
            UserSaveDataService.SaveUserData("dnsServerValue", MailHost.DnsServer);
            var sorter = new SorterFunction(CancellationToken.None);

            Assert.Equal(("", ""), await sorter.ProcessEmailAsync("x@" + MailHost.NoMxDomain));
            Assert.Equal(("", ""), DomainDatabaseManager.GetDomainDetailsSorter(MailHost.NoMxDomain));
            Assert.Equal(MailHost.MxHost, (await sorter.ProcessEmailAsync(MailHost.Address(MailHost.Alice))).Provider);
        }
    }
}
