/*
 * One address found by an extractor, with where it was found.
 */
namespace Ultimate_Email_Manager.Models.EmailExtractorModels
{
    public class FoundEmailModel
    {
        public int? No { get; set; }
        public string? Email { get; set; }
        public string? Server { get; set; }
        public string? File { get; set; }
        public string? Url { get; set; }
        public int? Depth { get; set; }
    }
}
