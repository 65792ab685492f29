namespace Ultimate_Email_Manager.Services.GeneralFunctions
{
    public class CheckForUpdate
    {
        /// <summary>The latest version the last check found, and its installer's address; empty until found.</summary>
        public static string NewVersion { get; private set; } = string.Empty;
        public static string UpdateUrl { get; private set; } = string.Empty;

        public Task<bool> CheckForUpdatesAsync() => Task.FromResult(false);
    }
}
