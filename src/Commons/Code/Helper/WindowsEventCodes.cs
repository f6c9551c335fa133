namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// Event ids of the entries the client writes to the Windows event log.
    /// </summary>
    public enum WindowsEventCodes
    {
        OoHDetails = 1000,
        WindowsProcessesProvider_General = 7240,
        WPMonitorProvider_General = 7430,
        WPMonitorProvider_ErrorGettingProcess = 7431
    }
}
