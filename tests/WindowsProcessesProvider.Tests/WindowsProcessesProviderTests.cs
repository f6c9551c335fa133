/*
 * Tests scoring and ranking. `CollectNewDataClasses` runs against live processes and hands records
 * to a collector that keeps them. `RankProcessesByFunction` ranks values that tie, and values of
 * zero. `ParseFormula` turns a formula string into weighted terms, and `Calculate` works out each
 * term's share of the score.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.WindowsProcesses;
using IXVEVO.TouchpointAnalyticsClient.Providers.WindowsProcesses;
using Xunit;

namespace WindowsProcessesProvider.Tests
{
    public class WindowsProcessesProviderTests
    {
        /// <summary>The host's part: keeps what the provider hands it.</summary>
        private class KeepingCollector : IDataClassCollector
        {
            public readonly List<WindowsProcessesDataClass> Records = new List<WindowsProcessesDataClass>();

            public void Collect(DataClass dataClass)
            {
                Records.Add((WindowsProcessesDataClass)dataClass);
            }
        }

        private static PropertyInfo Property(string name)
        {
            return typeof(WindowsProcessesDataClass).GetProperty(name);
        }

        [Fact]
        public void CollectNewDataClasses_ScoresAndRanksLiveProcesses()
        {
            // The type is fully qualified because, inside this namespace, the simple name
            // `WindowsProcessesProvider` resolves to the namespace.
            var provider = new IXVEVO.TouchpointAnalyticsClient.Providers.WindowsProcesses.WindowsProcessesProvider { Formula = "2*MemorySize + CpuTime", FormulaVersion = 3 };
            KeepingCollector collector = new KeepingCollector();

            provider.CollectNewDataClasses(new ProviderStateFile(), collector);

            List<WindowsProcessesDataClass> records = collector.Records;
            Assert.NotEmpty(records);
            Assert.All(records, record => Assert.Equal(3, record.FormulaVersion));
            // For each scored property, the record with the largest value must be normalized to 1
            // and ranked 1. If the largest value is 0, it must instead have `NaN` and no rank.
            foreach (PropertyInfo property in WindowsProcessesDataClass.ScoredProperties)
            {
                double largest = records.Max(record => (double)property.GetValue(record));
                // Among ties, the first record is taken; ties share rank 1, so any of them passes.
                WindowsProcessesDataClass top = records.First(record => (double)property.GetValue(record) == largest);
                Assert.Equal(largest == 0 ? double.NaN : 1, Property(property.Name + "Normalized").GetValue(top));
                Assert.Equal(largest == 0 ? null : (object)1, Property(property.Name + "Rank").GetValue(top));
            }
            // Each score must equal the formula's weighted sum of normalized values, compared to
            // 10 decimal places.
            Assert.All(records, record => Assert.Equal(2 * record.MemorySizeNormalized + record.CpuTimeNormalized, record.Score, 10));
            Assert.Equal(records.Max(record => record.Score), records.First(record => record.ScoreRank == 1).Score);
        }

        [Fact]
        public void RankProcessesByFunction_SharesRanksOfTiesAndGivesZeroNoRank()
        {
            List<WindowsProcessesDataClass> records = new[] { 5.0, 9, 0, 9 }.Select(cpu => new WindowsProcessesDataClass { CpuUsage = cpu }).ToList();

            WindowsProcessesCommon.RankProcessesByFunction(records, Property("CpuUsage"), Property("CpuUsageRank"), record => record.CpuUsage);

            // The two 9s share rank 1, and the 5 gets rank 2 rather than 3. The 0 gets no rank.
            Assert.Equal(new int?[] { 2, 1, null, 1 }, records.Select(record => record.CpuUsageRank));
        }

        [Fact]
        public void ParseFormula_WeighsTermsAndDropsUnknownOrDoubleMultipliedOnes()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // German culture writes decimals with a comma, so parsing `2.5` as 2.5 shows the
            // parser does not depend on the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                List<ScoreFormulaMember> members = WindowsProcessesCommon.ParseFormula<WindowsProcessesDataClass>(
                    "CpuTime + 2.5*MemorySize + 3*Unknown + 2*3*IOReads", WindowsProcessesDataClass.ScoredProperties);

                // `Unknown` is not a scored property, and `2*3*IOReads` has two multipliers, so
                // both terms are dropped. Order of the remaining terms is kept.
                Assert.Equal(new[] { "CpuTimeNormalized", "MemorySizeNormalized" }, members.Select(member => member.NormalizedProperty.Name));
                Assert.Equal(new[] { "CpuTimeRank", "MemorySizeRank" }, members.Select(member => member.RankProperty.Name));
                // A term without a multiplier weighs 1.
                Assert.Equal(new[] { 1, 2.5 }, members.Select(member => member.Multiplier));
            }
            finally
            {
                // Restored in `finally`, so other tests on this thread keep their culture even if
                // an assertion fails.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Calculate_CountsNaNNormalizedValueAsZero()
        {
            ScoreFormulaMember member = new ScoreFormulaMember { Multiplier = 2, NormalizedProperty = Property("CpuUsageNormalized") };

            // A `NaN` normalized value adds 0 to the score. A value of 0.8 adds 2 × 0.8 = 1.6.
            Assert.Equal(0, member.Calculate(new WindowsProcessesDataClass { CpuUsageNormalized = double.NaN }));
            Assert.Equal(1.6, member.Calculate(new WindowsProcessesDataClass { CpuUsageNormalized = 0.8 }));
        }
    }
}
