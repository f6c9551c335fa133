using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// A record that a provider hands to the host.
    /// </summary>
    public abstract class DataClass
    {
        /// <summary>Gets the version of the record's layout.</summary>
        public abstract string ClassVersion { get; }

        /// <summary>Gets or sets the time the record was taken.</summary>
        public virtual DateTime DateTime { get; set; }
    }
}
