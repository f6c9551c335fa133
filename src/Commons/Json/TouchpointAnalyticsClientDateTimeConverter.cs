using System.Globalization;
using Newtonsoft.Json.Converters;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    /// <summary>
    /// Writes and reads dates in one fixed format, whatever the machine's culture.
    /// </summary>
    public class TouchpointAnalyticsClientDateTimeConverter : IsoDateTimeConverter
    {
        public TouchpointAnalyticsClientDateTimeConverter()
        {
            DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
            Culture = CultureInfo.InvariantCulture;
        }
    }
}
