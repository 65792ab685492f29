namespace Ultimate_Email_Manager.Services.GeneralFunctions
{
    public class CheckForUpdate
    {
        public Task<bool> CheckForUpdatesAsync() => Task.FromResult(false);
    }
}
