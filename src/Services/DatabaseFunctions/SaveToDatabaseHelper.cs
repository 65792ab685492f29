/*
 * Turns sorter, verifier and extractor results for one address into a map of column name to text
 * value and hands it to the shared ManageDatabase instance. Sorter and verifier results go through
 * InsertOrUpdateEmail, which adds the address if it is missing and then writes the columns.
 * Extractor results go through InsertNewEmailOnly, which only inserts a new row. The sorter and
 * verifier methods catch and log every error, while the extractor method lets exceptions from the
 * insert reach its caller.
 */
using Newtonsoft.Json;
using System.Windows;
using Ultimate_Email_Manager.Services.GeneralFunctions;
using Ultimate_Email_Manager.Services.QueryFunctions;

namespace Ultimate_Email_Manager.Services.DatabaseFunctions;

internal class SaveToDatabaseHelper
{
    private readonly ManageDatabase manageDatabase = new();

    /// <summary>
    /// Both values are always written, even when empty, so they overwrite whatever sorter result
    /// the row already holds.
    /// </summary>
    public async void InsertIntoSorterData(string email, string provider, string software)
    {
        try
        {
            var columnAndValue = new Dictionary<string, string>
            {
                ["Sorter_Provider"] = provider,
                ["Sorter_Software"] = software
            };

            await ManageDatabase.Instance.InsertOrUpdateEmail(email, columnAndValue);
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
        }
    }

    public async void InsertIntoVerifierData(string email, int verifierCode, string verifierValidity, string verifierServer, string verifierResponses)
    {
        try
        {
            var columnAndValue = new Dictionary<string, string>();

            // A zero code, null or empty strings are treated as "no result" and left out, so the
            // existing column value stays. For example, code 0 with validity "x" updates only
            // Verifier_Validity. If every argument is empty, the address is still inserted when
            // new, but no update runs.
            if (verifierCode != 0)
                columnAndValue["Verifier_Code"] = verifierCode.ToString();

            if (!string.IsNullOrEmpty(verifierServer))
                columnAndValue["Verifier_Server"] = verifierServer;

            if (!string.IsNullOrEmpty(verifierResponses))
                columnAndValue["Verifier_Responses"] = verifierResponses;

            if (!string.IsNullOrEmpty(verifierValidity))
                columnAndValue["Verifier_Validity"] = verifierValidity;
            await ManageDatabase.Instance.InsertOrUpdateEmail(email, columnAndValue);
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
        }
    }

    // Extractor Type | Extractor Url | Extractor Depth
    public void InsertIntoExtractorData(string email, int extractorType, string? extractorUrl = null, int extractorDepth = 0)
    {
        var columnAndValue = new Dictionary<string, string>
        {
            ["Extractor_Type"] = extractorType.ToString()
        };

        // A null or empty URL and a depth of 0 are left out of the insert, so those columns get
        // whatever the table gives them by default.
        if (!string.IsNullOrEmpty(extractorUrl)) columnAndValue["Extractor_Url"] = extractorUrl;

        if (extractorDepth != 0) columnAndValue["Extractor_Depth"] = extractorDepth.ToString();

        // The bool result of the insert is not used here.
        ManageDatabase.Instance.InsertNewEmailOnly(email, columnAndValue);
    }
}
