namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute
{
    /// <summary>
    /// Marks a property whose values split the host's monitor samples into groups.
    /// </summary>
    public class GroupByAttribute : System.Attribute
    {
    }

    /// <summary>
    /// Marks a property the host aggregates over its samples, and the key the result is sent under.
    /// </summary>
    public abstract class StatisticAttribute : System.Attribute
    {
        protected StatisticAttribute(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }
    }

    /// <summary>How long the group has been seen running.</summary>
    public class TimeRunningAttribute : StatisticAttribute
    {
        public TimeRunningAttribute(string key) : base(key)
        {
        }
    }

    public class MeanAttribute : StatisticAttribute
    {
        public MeanAttribute(string key) : base(key)
        {
        }
    }

    public class MedianAttribute : StatisticAttribute
    {
        public MedianAttribute(string key) : base(key)
        {
        }
    }

    public class FirstQuartileAttribute : StatisticAttribute
    {
        public FirstQuartileAttribute(string key) : base(key)
        {
        }
    }

    public class ThirdQuartileAttribute : StatisticAttribute
    {
        public ThirdQuartileAttribute(string key) : base(key)
        {
        }
    }
}
