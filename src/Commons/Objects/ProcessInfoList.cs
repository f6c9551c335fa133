using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// A resource-usage snapshot: one entry per process.
    /// </summary>
    public class ProcessInfoList<T>
    {
        public List<T> Apps { get; set; }
    }
}
