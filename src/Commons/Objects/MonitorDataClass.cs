namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// A record that a monitor module returns from Run.
    /// </summary>
    public abstract class MonitorDataClass : DataClass
    {
        /// <summary>Gets the identifier of the record's class.</summary>
        public abstract string ClassID { get; }
    }
}
