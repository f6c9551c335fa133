namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// A module the host's service runs on a schedule: Setup once, Run for each sample, Close at the end.
    /// </summary>
    public interface IServiceMonitorModule<T>
    {
        void Setup();

        T Run();

        void Close();
    }
}
