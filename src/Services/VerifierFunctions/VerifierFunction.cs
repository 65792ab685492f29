using Ultimate_Email_Manager.Services.GeneralFunctions.ViewModelHelpers;

namespace Ultimate_Email_Manager.Services.VerifierFunctions
{
    public class VerifierFunction
    {
        public VerifierFunction(IVerifierServiceContract contract, CancellationToken token, List<string> validDomainName, string level)
        {
        }

        public VerifierFunction(IVerifierServiceContract contract, CancellationToken token, List<string> validDomainName, string level, SmtpSettings smtpSettings, ImapSettings imapSettings)
        {
        }

        public Task<(int Code, string Server, string Responses)> ProcessEmailAsync(string email) => throw new NotImplementedException();
    }
}
