/*
 * Holds one Windows process record: identity fields (image, product, description, user, priority,
 * status, elevation, start time, window) and, for each of nine metrics, a raw value, a normalized
 * value and a nullable rank, plus an overall score and rank. Every persisted property is
 * serialized under a numeric JSON key, and every double goes through FourDecimalPlacesConverter.
 * IsSystemProcess is computed from the user name and is excluded from JSON. ScoredProperties hands
 * out the nine raw metric properties by reflection. Equals and GetHashCode cover all of the
 * numbered properties, so two records compare equal only when every serialized value matches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.DataClasses.WindowsProcesses
{
    /// <summary>
    /// Registers this record under key "7.24"; its layout version is "1.1".
    /// </summary>
    [DataClassKey("7.24")]
    public class WindowsProcessesDataClass : Commons.Objects.DataClass
    {
        /// <summary>
        /// Prefix tested by IsSystemProcess. StartsWith(string) compares using the current culture.
        /// </summary>
        private const string _NT_AUTHORITY = "NT AUTHORITY";

        public override string ClassVersion
        {
            get { return "1.1"; }
        }

        /// <summary>
        /// Has no JSON key attribute and takes no part in Equals or GetHashCode, so records
        /// differing only in DateTime are treated as equal.
        /// </summary>
        public override DateTime DateTime { get; set; }

        /// <summary>
        /// The numeric keys "1" to "39" are the serialized field names, so renumbering any of them
        /// changes the output format.
        /// </summary>
        [JsonProperty("1")]
        public string ImageName { get; set; }

        [JsonProperty("2")]
        public string ProductName { get; set; }

        [JsonProperty("3")]
        public string Description { get; set; }

        [JsonProperty("4")]
        public string Username { get; set; }

        /// <summary>
        /// Unsigned here, whereas the monitor record stores BasePriority as int.
        /// </summary>
        [JsonProperty("5")]
        public uint BasePriority { get; set; }

        [JsonProperty("6")]
        public string Status { get; set; }

        [JsonProperty("7")]
        public bool Elevated { get; set; }

        /// <summary>
        /// StartTime is written and read through the project's own date converter rather than
        /// Newtonsoft's default date handling.
        /// </summary>
        [JsonProperty("8")]
        [JsonConverter(typeof(TouchpointAnalyticsClientDateTimeConverter))]
        public DateTime StartTime { get; set; }

        [JsonProperty("9")]
        public bool HasWindow { get; set; }

        [JsonProperty("10")]
        public int FormulaVersion { get; set; }

        /// <summary>
        /// Rank fields are nullable. With Newtonsoft's default null handling, an unset rank is
        /// written as null rather than left out.
        /// </summary>
        [JsonProperty("11")]
        public int? ScoreRank { get; set; }

        [JsonProperty("12")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double Score { get; set; }

        [JsonProperty("13")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double CpuUsage { get; set; }

        /// <summary>
        /// From here to key 39, each metric repeats the same triple of raw value, Normalized value
        /// and nullable Rank. The Normalized values must stay double because ScoreFormulaMember
        /// casts their reflected value to double.
        /// </summary>
        [JsonProperty("14")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double CpuUsageNormalized { get; set; }

        [JsonProperty("15")]
        public int? CpuUsageRank { get; set; }

        [JsonProperty("16")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double CpuTime { get; set; }

        [JsonProperty("17")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double CpuTimeNormalized { get; set; }

        [JsonProperty("18")]
        public int? CpuTimeRank { get; set; }

        [JsonProperty("19")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double MemorySize { get; set; }

        [JsonProperty("20")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double MemorySizeNormalized { get; set; }

        [JsonProperty("21")]
        public int? MemorySizeRank { get; set; }

        [JsonProperty("22")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double PeakMemory { get; set; }

        [JsonProperty("23")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double PeakMemoryNormalized { get; set; }

        [JsonProperty("24")]
        public int? PeakMemoryRank { get; set; }

        [JsonProperty("25")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double TimeRunning { get; set; }

        [JsonProperty("26")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double TimeRunningNormalized { get; set; }

        [JsonProperty("27")]
        public int? TimeRunningRank { get; set; }

        [JsonProperty("28")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double IOWrites { get; set; }

        [JsonProperty("29")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double IOWritesNormalized { get; set; }

        [JsonProperty("30")]
        public int? IOWritesRank { get; set; }

        [JsonProperty("31")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double IOReads { get; set; }

        [JsonProperty("32")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double IOReadsNormalized { get; set; }

        [JsonProperty("33")]
        public int? IOReadsRank { get; set; }

        [JsonProperty("34")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double IOWritesBytes { get; set; }

        [JsonProperty("35")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double IOWritesBytesNormalized { get; set; }

        [JsonProperty("36")]
        public int? IOWritesBytesRank { get; set; }

        [JsonProperty("37")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double IOReadsBytes { get; set; }

        [JsonProperty("38")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double IOReadsBytesNormalized { get; set; }

        [JsonProperty("39")]
        public int? IOReadsBytesRank { get; set; }

        /// <summary>
        /// JsonIgnore keeps this computed flag out of the output. A null Username gives false, and
        /// a name such as "NT AUTHORITY\SYSTEM" gives true.
        /// </summary>
        [JsonIgnore]
        public bool IsSystemProcess
        {
            get { return Username != null && Username.StartsWith(_NT_AUTHORITY); }
        }

        /// <summary>
        /// List of scored WindowsProcessesDataClass Properties
        /// </summary>
        public static List<PropertyInfo> ScoredProperties
        {
            // Builds a new list on every read, in the fixed order of the names array. GetProperty
            // returns null for a name with no matching public property, so each string must match
            // a property exactly.
            get
            {
                // Note: Types of these properties shouldn't ever change! This is expected below
                string[] scoredPropNames = {"CpuUsage", "CpuTime", "MemorySize", "PeakMemory", "TimeRunning", "IOWrites",
                    "IOReads", "IOWritesBytes", "IOReadsBytes"};
                return new List<PropertyInfo>(Array.ConvertAll(
                    scoredPropNames, propStr => typeof(WindowsProcessesDataClass).GetProperty(propStr)));
            }
        }

        /// <summary>
        /// The caller must pass a non-null argument; Equals(object) guarantees this. Fields
        /// compared with == (MemorySize, PeakMemory and the four IO counts) treat two NaN values as
        /// unequal, while fields compared with Equals treat NaN as equal to NaN.
        /// </summary>
        protected bool Equals(WindowsProcessesDataClass other)
        {
            return string.Equals(ImageName, other.ImageName) &&
               string.Equals(ProductName, other.ProductName) &&
               string.Equals(Description, other.Description) &&
               string.Equals(Username, other.Username) &&
               BasePriority == other.BasePriority &&
               string.Equals(Status, other.Status) &&
               Elevated == other.Elevated &&
               StartTime.Equals(other.StartTime) &&
               HasWindow == other.HasWindow &&
               FormulaVersion == other.FormulaVersion &&
               ScoreRank.Equals(other.ScoreRank) &&
               Score.Equals(other.Score) &&
               CpuUsage.Equals(other.CpuUsage) &&
               CpuUsageNormalized.Equals(other.CpuUsageNormalized) &&
               CpuUsageRank.Equals(other.CpuUsageRank) &&
               CpuTime.Equals(other.CpuTime) &&
               CpuTimeNormalized.Equals(other.CpuTimeNormalized) &&
               CpuTimeRank.Equals(other.CpuTimeRank) &&
               MemorySize == other.MemorySize &&
               MemorySizeNormalized.Equals(other.MemorySizeNormalized) &&
               MemorySizeRank.Equals(other.MemorySizeRank) &&
               PeakMemory == other.PeakMemory &&
               PeakMemoryNormalized.Equals(other.PeakMemoryNormalized) &&
               PeakMemoryRank.Equals(other.PeakMemoryRank) &&
               TimeRunning.Equals(other.TimeRunning) &&
               TimeRunningNormalized.Equals(other.TimeRunningNormalized) &&
               TimeRunningRank.Equals(other.TimeRunningRank) &&
               IOWrites == other.IOWrites &&
               IOWritesNormalized.Equals(other.IOWritesNormalized) &&
               IOWritesRank.Equals(other.IOWritesRank) &&
               IOReads == other.IOReads &&
               IOReadsNormalized.Equals(other.IOReadsNormalized) &&
               IOReadsRank.Equals(other.IOReadsRank) &&
               IOWritesBytes == other.IOWritesBytes &&
               IOWritesBytesNormalized.Equals(other.IOWritesBytesNormalized) &&
               IOWritesBytesRank.Equals(other.IOWritesBytesRank) &&
               IOReadsBytes == other.IOReadsBytes &&
               IOReadsBytesNormalized.Equals(other.IOReadsBytesNormalized) &&
               IOReadsBytesRank.Equals(other.IOReadsBytesRank);
        }

        /// <summary>
        /// Null gives false and the same reference gives true. Because the runtime types must match
        /// exactly, an instance of a derived type never equals a base-type instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((WindowsProcessesDataClass) obj);
        }

        /// <summary>
        /// Uses the same fields as the typed Equals, so equal records hash alike. Every property is
        /// settable, so changing a field after storing the record in a hashed collection leaves it
        /// under its old hash.
        /// </summary>
        public override int GetHashCode()
        {
            // Unchecked lets each multiplication by 397 and the uint-to-int cast wrap silently
            // instead of throwing OverflowException.
            unchecked
            {
                // Null strings and empty ranks add 0. With ImageName null, the seed is 0, and the
                // next step gives (0*397) ^ the ProductName hash.
                int hashCode = (ImageName != null ? ImageName.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (ProductName != null ? ProductName.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Description != null ? Description.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Username != null ? Username.GetHashCode() : 0);
                // A priority above int.MaxValue becomes negative through the unchecked cast, which
                // still produces a stable hash.
                hashCode = (hashCode*397) ^ (int) BasePriority;
                hashCode = (hashCode*397) ^ (Status != null ? Status.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ Elevated.GetHashCode();
                hashCode = (hashCode*397) ^ StartTime.GetHashCode();
                hashCode = (hashCode*397) ^ HasWindow.GetHashCode();
                hashCode = (hashCode*397) ^ FormulaVersion;
                // For a nullable with a value, GetHashCode returns the hash of the underlying int.
                // A null rank adds 0, the same as Nullable's own result for an empty value.
                hashCode = (hashCode*397) ^ (ScoreRank.HasValue ? ScoreRank.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ Score.GetHashCode();
                hashCode = (hashCode*397) ^ CpuUsage.GetHashCode();
                hashCode = (hashCode*397) ^ CpuUsageNormalized.GetHashCode();
                hashCode = (hashCode*397) ^ (CpuUsageRank.HasValue ? CpuUsageRank.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ CpuTime.GetHashCode();
                hashCode = (hashCode*397) ^ CpuTimeNormalized.GetHashCode();
                hashCode = (hashCode*397) ^ (CpuTimeRank.HasValue ? CpuTimeRank.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ MemorySize.GetHashCode();
                hashCode = (hashCode*397) ^ MemorySizeNormalized.GetHashCode();
                hashCode = (hashCode*397) ^ (MemorySizeRank.HasValue ? MemorySizeRank.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ PeakMemory.GetHashCode();
                hashCode = (hashCode*397) ^ PeakMemoryNormalized.GetHashCode();
                hashCode = (hashCode*397) ^ (PeakMemoryRank.HasValue ? PeakMemoryRank.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ TimeRunning.GetHashCode();
                hashCode = (hashCode*397) ^ TimeRunningNormalized.GetHashCode();
                hashCode = (hashCode*397) ^ (TimeRunningRank.HasValue ? TimeRunningRank.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ IOWrites.GetHashCode();
                hashCode = (hashCode*397) ^ IOWritesNormalized.GetHashCode();
                hashCode = (hashCode*397) ^ (IOWritesRank.HasValue ? IOWritesRank.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ IOReads.GetHashCode();
                hashCode = (hashCode*397) ^ IOReadsNormalized.GetHashCode();
                hashCode = (hashCode*397) ^ (IOReadsRank.HasValue ? IOReadsRank.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ IOWritesBytes.GetHashCode();
                hashCode = (hashCode*397) ^ IOWritesBytesNormalized.GetHashCode();
                hashCode = (hashCode*397) ^ (IOWritesBytesRank.HasValue ? IOWritesBytesRank.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ IOReadsBytes.GetHashCode();
                hashCode = (hashCode*397) ^ IOReadsBytesNormalized.GetHashCode();
                hashCode = (hashCode*397) ^ (IOReadsBytesRank.HasValue ? IOReadsBytesRank.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
