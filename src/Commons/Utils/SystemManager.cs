using System;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Paces the providers' work so that collecting does not load the machine.
    /// </summary>
    public class SystemManager
    {
        public static readonly SystemManager Instance = new SystemManager();

        public void SleepIfNotRunning(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        public void SleepIfNotRunning(TimeSpan time)
        {
            Thread.Sleep(time);
        }
    }
}
