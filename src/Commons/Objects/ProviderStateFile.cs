namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// The state the host keeps for a provider between collections. The host hands it in.
    /// </summary>
    public class ProviderStateFile
    {
    }
}
