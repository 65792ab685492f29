using Ultimate_Email_Manager.Services.DatabaseFunctions;
using Ultimate_Email_Manager.ViewModels;

namespace EmailManager.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public async Task Paging()
        {
            using var db = new TestDatabase();
            var manage = new ManageDatabase();
            for (int i = 0; i < 25; i++)
                await manage.InsertOrUpdateEmail($"user{i}@example.com");
            var vm = new DatabaseViewModel { PageSize = 10 };
            vm.CurrentPage = 2;
            Assert.Equal(25, vm.TotalEmailCounter);
            Assert.Equal(10, vm.EmailsDataItems.Rows.Count);
            Assert.Equal(11L, vm.EmailsDataItems.Rows[0]["Email_Id"]);
        }
    }
}
