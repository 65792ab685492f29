/*
 * Checks licence keys with the maker's licence server, whose address is fixed below and read from
 * nowhere else. CheckLicenseFileAsync validates the key that LicenseViewModel saved in the "license"
 * file of the app data folder; ValidateLicenseKeyAsync asks the server about one key, and
 * GetTrialLicenseKeyAsync asks it for a trial key. A key passes only when the server answers that
 * it is valid: a missing file, a refusal, a bad answer or an unreachable server all count as a
 * refusal (false, or "" for the trial key), and every error is logged.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Ultimate_Email_Manager.Services.GeneralFunctions;

namespace Ultimate_Email_Manager.Services.LicenseFunctions
{
    public static class ValidateLicense
    {
        private const string LicenseServerUrl = "https://license.example/api/license";

        /// <summary>
        /// A short timeout, so an unreachable server refuses quickly instead of holding up startup.
        /// </summary>
        private static readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

        public static async Task<bool> CheckLicenseFileAsync()
        {
            try
            {
                string filePath = Path.Combine(StorageFolder.AppdataFolder, "license");
                if (!File.Exists(filePath))
                    return false;

                // The file holds the key followed by a line break.
                string licenseKey = (await File.ReadAllTextAsync(filePath)).Trim();
                if (string.IsNullOrEmpty(licenseKey))
                    return false;

                return await ValidateLicenseKeyAsync(licenseKey);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// The server answers with a JSON object; only "valid": true lets the key pass.
        /// </summary>
        public static async Task<bool> ValidateLicenseKeyAsync(string licenseKey)
        {
            try
            {
                using var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["key"] = licenseKey });
                using var response = await httpClient.PostAsync(LicenseServerUrl + "/validate", content);
                if (!response.IsSuccessStatusCode)
                    return false;

                var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
                return answer.Value<bool?>("valid") == true;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the "key" of the server's JSON answer, or "" when it gives none.
        /// </summary>
        public static async Task<string> GetTrialLicenseKeyAsync()
        {
            try
            {
                using var response = await httpClient.PostAsync(LicenseServerUrl + "/trial", null);
                if (!response.IsSuccessStatusCode)
                    return string.Empty;

                var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
                return answer.Value<string>("key") ?? string.Empty;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
                return string.Empty;
            }
        }
    }
}
