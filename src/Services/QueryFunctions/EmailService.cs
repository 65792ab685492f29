/*
 * The address syntax check used before an address is stored.
 */
using System.Text.RegularExpressions;

namespace Ultimate_Email_Manager.Services.QueryFunctions
{
    public static class EmailService
    {
        private static readonly Regex EmailRegex = new(
            @"^[A-Za-z0-9._%+'-]+@(?:[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?\.)+[A-Za-z]{2,}$",
            RegexOptions.Compiled);

        /// <summary>
        /// Null, blank or over-254-character input fails before the regex runs.
        /// </summary>
        public static bool IsEmailValid(string? email) =>
            !string.IsNullOrWhiteSpace(email) && email.Length <= 254 && EmailRegex.IsMatch(email);
    }
}
