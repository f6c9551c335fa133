using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.WindowsProcesses;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.WindowsProcesses
{
    /// <summary>
    /// Collects the live processes and scores them into WindowsProcessesDataClass records.
    /// </summary>
    public class WindowsProcessesProvider : Provider
    {
        #region Properties

        public override string Name
        {
            get { return "WindowsProcesses"; }
        }

        public override Type DataClassType
        {
            get { return typeof(WindowsProcessesDataClass); }
        }

        public override WindowsEventCodes DefaultErrorCode
        {
            get { return WindowsEventCodes.WindowsProcessesProvider_General; }
        }

        /// <summary>Gets or sets the score formula, such as "2*MemorySize + CpuTime". The host sets it.</summary>
        public string Formula { get; set; }

        /// <summary>Gets or sets the formula's version, written into every record. The host sets it.</summary>
        public int FormulaVersion { get; set; }
        #endregion

        /// <summary>
        /// Makes one record per live process, normalizes and ranks each scored property, scores the
        /// records by the formula, ranks the scores and hands each record to the collector.
        /// </summary>
        public override void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector)
        {
            // Each scored property needs matching "Normalized" and "Rank" double properties, or
            // the lookups below return null and SetValue throws.
            List<PropertyInfo> scoredProperties = WindowsProcessesDataClass.ScoredProperties;
            List<WindowsProcessesDataClass> processes = new List<WindowsProcessesDataClass>();
            ProviderDataQuery query = WindowsProcessesCommon.GetProviderDataQuery(WindowsProcessesCommon.WP_PROVIDER_DATA_QUERY);

            // The counter watches this process's own CPU use and is handed to PauseThread after
            // each row.
            using (PerformanceCounter ownCpuUsage = new PerformanceCounter("Process", "% Processor Time", Process.GetCurrentProcess().ProcessName, true))
            {
                while (query.MoveNext())
                {
                    WindowsProcessesDataClass process = new WindowsProcessesDataClass
                    {
                        DateTime = DateTime.Now,
                        FormulaVersion = FormulaVersion,
                        ImageName = query.ReadString("ImageName"),
                        ProductName = query.ReadString("ProductName"),
                        Description = query.ReadString("Description"),
                        Username = query.ReadString("Username"),
                        BasePriority = query.ReadUint("BasePriority"),
                        Status = query.ReadString("Status"),
                        Elevated = query.ReadBool("Elevated"),
                        StartTime = query.ReadDateTime("StartTime"),
                        HasWindow = query.ReadBool("HasWindow")
                    };
                    foreach (PropertyInfo property in scoredProperties)
                    {
                        // The value lambda below casts to double, so every scored property must be
                        // a double.
                        property.SetValue(process, query.ReadDouble(property.Name));
                    }
                    processes.Add(process);

                    WindowsProcessesCommon.PauseThread(ownCpuUsage);
                }
            }

            foreach (PropertyInfo property in scoredProperties)
            {
                // The largest value normalizes to 1. When every value is 0, 0 / 0 gives NaN.
                Func<WindowsProcessesDataClass, double> value = process => (double)property.GetValue(process);
                PropertyInfo normalizedProperty = typeof(WindowsProcessesDataClass).GetProperty(property.Name + "Normalized");
                // Max throws InvalidOperationException when there are no rows, so the query must
                // yield at least one process.
                double largest = processes.Max(value);
                foreach (WindowsProcessesDataClass process in processes)
                {
                    normalizedProperty.SetValue(process, value(process) / largest);
                }
                // Ranks come from the raw values: ties share a rank and 0 gets none.
                WindowsProcessesCommon.RankProcessesByFunction(processes, property,
                    typeof(WindowsProcessesDataClass).GetProperty(property.Name + "Rank"), value);
            }

            List<ScoreFormulaMember> formulaMembers = WindowsProcessesCommon.ParseFormula<WindowsProcessesDataClass>(Formula, scoredProperties);
            foreach (WindowsProcessesDataClass process in processes)
            {
                // With "2*MemorySize + CpuTime", normalized 0.5 and 0.25 give 1.25; a NaN
                // normalized value counts as 0.
                process.Score = formulaMembers.Sum(member => member.Calculate(process));
            }
            // Scores are ranked only after every record has a score, since ranks depend on the
            // whole list.
            WindowsProcessesCommon.RankProcessesByFunction(processes, typeof(WindowsProcessesDataClass).GetProperty("Score"),
                typeof(WindowsProcessesDataClass).GetProperty("ScoreRank"), process => process.Score);

            // Records are handed over only after all ranks are set.
            processes.ForEach(dataClassCollector.Collect);
        }
    }
}
