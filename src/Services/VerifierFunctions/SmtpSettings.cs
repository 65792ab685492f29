/*
 * Holds outgoing mail server details, which the settings dialog fills from its bound properties
 * and hands back to the caller.
 */
namespace Ultimate_Email_Manager.Services.VerifierFunctions
{
    public class SmtpSettings
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public bool UseSsl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string FromAddress { get; set; }
        public string FromName { get; set; }
    }
}
