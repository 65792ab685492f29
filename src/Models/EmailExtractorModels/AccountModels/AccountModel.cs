/*
 * One mail account to extract addresses from: ServerType 1 is IMAP, 2 is POP.
 */
namespace Ultimate_Email_Manager.Models.EmailExtractorModels.AccountModels
{
    public class AccountModel
    {
        public int No { get; set; }
        public int ServerType { get; set; }
        public string? ImapServer { get; set; }
        public int ImapPort { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public bool IsSslTls { get; set; }
    }
}
