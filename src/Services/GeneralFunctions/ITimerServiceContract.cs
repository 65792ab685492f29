/*
 * What TimerService writes to: the shown running time of a screen's job.
 */
namespace Ultimate_Email_Manager.Services.GeneralFunctions
{
    public interface ITimerServiceContract
    {
        string ProcessTime { get; set; }
    }
}
