/*
 * What VerifierFunction reads from the verifier screen: whether each address is repaired (trimmed
 * and lower-cased) before it is checked.
 */
namespace Ultimate_Email_Manager.Services.GeneralFunctions.ViewModelHelpers
{
    public interface IVerifierServiceContract
    {
        bool RepairEmailCheckBox { get; }
    }
}
