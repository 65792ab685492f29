/*
 * Counts the running time of a screen's job and writes it, as "N seconds", to the screen's
 * ProcessTime once a second. ToggleTimer pauses and resumes the count; StopTimer ends it and
 * leaves the last time shown.
 */
using System.Diagnostics;

namespace Ultimate_Email_Manager.Services.GeneralFunctions
{
    public class TimerService
    {
        private readonly ITimerServiceContract contract;
        private readonly Stopwatch stopwatch = new();
        private readonly System.Threading.Timer timer;

        public TimerService(ITimerServiceContract contract)
        {
            this.contract = contract;
            timer = new System.Threading.Timer(_ => UpdateProcessTime());
        }

        public void StartTimer()
        {
            stopwatch.Restart();
            UpdateProcessTime();
            timer.Change(1000, 1000);
        }

        public void StopTimer()
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            stopwatch.Stop();
            UpdateProcessTime();
        }

        public void ToggleTimer()
        {
            if (stopwatch.IsRunning) stopwatch.Stop();
            else stopwatch.Start();
            UpdateProcessTime();
        }

        private void UpdateProcessTime()
        {
            contract.ProcessTime = $"{(int)stopwatch.Elapsed.TotalSeconds} seconds";
        }
    }
}
