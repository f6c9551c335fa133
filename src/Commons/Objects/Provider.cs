using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// A source of records that the host loads and asks for new records.
    /// </summary>
    public abstract class Provider
    {
        public abstract string Name { get; }

        /// <summary>Gets the type of the records this provider makes.</summary>
        public abstract Type DataClassType { get; }

        /// <summary>Gets the event code the host writes when this provider fails.</summary>
        public abstract WindowsEventCodes DefaultErrorCode { get; }

        /// <summary>
        /// Makes the provider's new records and hands each one to the collector.
        /// </summary>
        public abstract void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector);
    }
}
