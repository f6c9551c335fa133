/*
 * Checks two behaviours of the process record class. Its JSON uses numbered keys instead of
 * property names, rounds doubles, and writes dates in a fixed format. Its equality and hash code
 * ignore `DateTime` but still notice other fields.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.WindowsProcesses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WindowsProcessesProvider.Tests
{
    public class WindowsProcessesDataClassTests
    {
        /// <summary>
        /// Builds records that differ only in `DateTime`.
        /// </summary>
        private static WindowsProcessesDataClass Record(DateTime dateTime)
        {
            return new WindowsProcessesDataClass
            {
                DateTime = dateTime,
                ImageName = "svc.exe",
                Username = @"NT AUTHORITY\SYSTEM",
                StartTime = new DateTime(2026, 1, 2, 3, 4, 5),
                CpuUsage = 1.234567,
                ScoreRank = 2
            };
        }

        [Fact]
        public void Serialize_WritesNumberedKeysRoundedDoublesAndFixedDateFormat()
        {
            // `DateTime.Now` is used because the assertions below never read that field.
            JObject json = JObject.Parse(JsonConvert.SerializeObject(Record(DateTime.Now)));

            Assert.Equal("svc.exe", (string)json["1"]);
            // 1.234567 is written rounded to four places, as 1.2346.
            Assert.Equal(1.2346, (double)json["13"]);
            Assert.Equal("2026-01-02 03:04:05", (string)json["8"]);
            Assert.Equal(2, (int)json["11"]);
            // Property names must not appear as keys.
            Assert.Null(json["ImageName"]);
            Assert.Null(json["IsSystemProcess"]);
        }

        [Fact]
        public void Equals_IgnoresDateTime()
        {
            WindowsProcessesDataClass first = Record(new DateTime(2026, 1, 1));
            WindowsProcessesDataClass second = Record(new DateTime(2026, 6, 1));

            Assert.Equal(first, second);
            // Equal records must hash alike, or lookups by hash would miss them.
            Assert.Equal(first.GetHashCode(), second.GetHashCode());
            second.CpuUsage = 2;
            Assert.NotEqual(first, second);
        }
    }
}
