using System;
using System.Globalization;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    /// <summary>
    /// Writes a double rounded to four decimal places.
    /// </summary>
    public class FourDecimalPlacesConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(double);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Math.Round rounds midpoints to even by default, and 1.234567 is written as 1.2346.
            writer.WriteValue(Math.Round((double)value, 4));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Integer tokens arrive as long and text tokens as string, so Convert handles both; a
            // null token gives 0.
            return Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);
        }
    }
}
