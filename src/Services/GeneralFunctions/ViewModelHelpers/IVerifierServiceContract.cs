namespace Ultimate_Email_Manager.Services.GeneralFunctions.ViewModelHelpers
{
    public interface IVerifierServiceContract
    {
        bool RepairEmailCheckBox { get; }
    }
}
