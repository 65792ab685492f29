/*
 * Looks for a newer version of the program. The update server serves a small JSON document with
 * the latest "version" and the installer's "url"; both are kept in NewVersion and UpdateUrl for
 * the Update App menu, and the check is true when that version is newer than this assembly's. The
 * maker's address below is used unless the setting updateServerValue names another one. A server
 * that can't be reached or a bad document gives false and is logged.
 */
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Ultimate_Email_Manager.Services.DatabaseFunctions;

namespace Ultimate_Email_Manager.Services.GeneralFunctions
{
    public class CheckForUpdate
    {
        private const string UpdateServerUrl = "https://update.example/api/latest-version.json";
        private static readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>The latest version the last check found, and its installer's address; empty until found.</summary>
        public static string NewVersion { get; private set; } = string.Empty;
        public static string UpdateUrl { get; private set; } = string.Empty;

        public async Task<bool> CheckForUpdatesAsync()
        {
            try
            {
                string? serverUrl = UserSaveDataService.RetrieveUserData("updateServerValue");
                if (string.IsNullOrWhiteSpace(serverUrl))
                    serverUrl = UpdateServerUrl;

                var document = JObject.Parse(await httpClient.GetStringAsync(serverUrl));
                var latestVersion = new Version(document.Value<string>("version"));
                NewVersion = latestVersion.ToString();
                UpdateUrl = document.Value<string>("url") ?? string.Empty;

                // The executing assembly is the program's own, also when a test host runs it.
                return latestVersion > Assembly.GetExecutingAssembly().GetName().Version;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
                return false;
            }
        }
    }
}
