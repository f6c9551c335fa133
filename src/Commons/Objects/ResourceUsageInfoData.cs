namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// One process of a resource-usage snapshot.
    /// </summary>
    public class ResourceUsageInfoData
    {
        public string ProcessName { get; set; }

        public string ProductName { get; set; }

        public string Description { get; set; }

        public string ImageName { get; set; }

        public uint BasePriority { get; set; }

        public string MainWindowTitle { get; set; }

        /// <summary>
        /// The monitor sums MemorySize and CPUUsage over merged rows, so 100 and 50 give 150.
        /// </summary>
        public double MemorySize { get; set; }

        public double CPUUsage { get; set; }
    }
}
