/*
 * Holds incoming mail server details plus the polling delay, filled by the settings dialog when it
 * saves.
 */
namespace Ultimate_Email_Manager.Services.VerifierFunctions
{
    public class ImapSettings
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public bool UseSsl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int Delay { get; set; }
    }
}
