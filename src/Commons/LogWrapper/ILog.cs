namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    /// <summary>
    /// The logger that the providers write to. Every call is handed on to log4net.
    /// </summary>
    public interface ILog : log4net.ILog
    {
    }
}
