namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    public static class TouchpointAnalyticsClientConstants
    {
        /// <summary>File name of the client's executable.</summary>
        public const string ExeName = "TouchpointAnalyticsClient.exe";

        /// <summary>File name of the client's service executable.</summary>
        public const string ServiceExeName = "TouchpointAnalyticsClientService.exe";
    }
}
