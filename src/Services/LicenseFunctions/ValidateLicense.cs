namespace Ultimate_Email_Manager.Services.LicenseFunctions
{
    public static class ValidateLicense
    {
        public static Task<bool> CheckLicenseFileAsync() => Task.FromResult(false);

        public static Task<bool> ValidateLicenseKeyAsync(string licenseKey) => Task.FromResult(false);

        public static Task<string> GetTrialLicenseKeyAsync() => Task.FromResult(string.Empty);
    }
}
