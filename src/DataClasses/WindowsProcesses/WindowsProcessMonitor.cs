/*
 * Collects running-process rows from a provider query and rolls them up into one
 * WindowsProcessMonitorDataClass per product name, process type and process name. Run gets the
 * query through GetWindowsProcessMonitorDataQuery, which returns null on failure; in that case Run
 * returns an empty list. Rows with no product name are skipped. Rows whose key is already present
 * add their CPU and memory to the existing entry and raise its base priority to the highest seen.
 * Each row ends with a 50 ms pause, and the entries come back in the order their keys were first
 * seen.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Providers.WindowsProcesses;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;

namespace IXVEVO.TouchpointAnalyticsClient.DataClasses.WindowsProcesses
{
    /// <summary>
    /// The Windows Process Monitor
    /// </summary>
    public class WindowsProcessMonitor : Provider, IServiceMonitorModule<List<WindowsProcessMonitorDataClass>>
    {
        #region Variables
        /// <summary>
        /// Shared by every instance of the monitor; Run and the two private helpers log errors and
        /// warnings through it.
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WindowsProcessMonitor));
        #endregion

        #region Properties

        /// <summary>
        /// Fixed identifier for this provider, returned regardless of instance state.
        /// </summary>
        public override string Name
        {
            get { return "WindowsProcessMonitor"; }
        }

        /// <summary>
        /// Points the Provider base at the monitor data class declared below, so records of that
        /// type are associated with this provider.
        /// </summary>
        public override Type DataClassType
        {
            get { return typeof(WindowsProcessMonitorDataClass); }
        }

        /// <summary>
        /// Event-log code used by the base class when no more specific code applies;
        /// GetWindowsProcessMonitorDataQuery also writes its warning under this same code.
        /// </summary>
        public override WindowsEventCodes DefaultErrorCode
        {
            get { return WindowsEventCodes.WPMonitorProvider_General; }
        }
        #endregion

        /// <summary>
        /// Setup method
        /// </summary>
        public void Setup()
        {
        }

        /// <summary>
        /// Run monitor method. Collects windows processes data and stores it in the list of 'WindowsProcessMonitorDataClass'
        /// </summary>
        /// <returns>List{WindowsProcessMonitorDataClass}</returns>
        public List<WindowsProcessMonitorDataClass> Run()
        {
            // The dictionary finds an existing entry by key, and the list keeps first-seen order
            // for the return value; both hold the same instances, so updating an entry through the
            // dictionary also changes the list element.
            var hashProcesses = new Dictionary<string, WindowsProcessMonitorDataClass>();
            List<WindowsProcessMonitorDataClass> lstWPMDataClass = new List<WindowsProcessMonitorDataClass>();

            // Milliseconds passed to SleepIfNotRunning after each row, including rows that are
            // skipped or throw.
            const int sleepTimeAfterEachQuery = 50;

            // Null here means fetching the query threw and was logged, so the loop is skipped and
            // an empty list is returned.
            ProviderDataQuery query = GetWindowsProcessMonitorDataQuery();

            if (query != null)
            {
                while (query.MoveNext())
                {
                    try
                    {
                        string productName = query.ReadString("ProductName");
                        string processName = query.ReadString("ProcessName");
                        // HasWindow selects between the two process-type constants. An application
                        // process and a background process of the same product therefore never
                        // merge.
                        string processType = (query.ReadBool("HasWindow")) ? WindowsProcessesCommon.APP_PROCESS : WindowsProcessesCommon.BACKGROUND_PROCESS;

                        // The continue is inside the try, so the finally block still runs and
                        // skipped rows are also followed by the pause.
                        if (string.IsNullOrEmpty(productName)) continue;

                        // Bug 98 (JIRA THC-151) Having ImageName in the key avoids that that milestone products overwrite processes
                        string key = productName + processType;
                        // Appending the process name keeps different executables of one product
                        // apart. With an empty process name, the key is just product name plus
                        // process type.
                        if (!String.IsNullOrEmpty(processName))
                            key += processName;

                        WindowsProcessMonitorDataClass dataClass;

                        // The first row for a key sets every field. Later rows only change CPU,
                        // memory and priority, so Description, ImageName and DateTime keep the
                        // first row's values.
                        if (!hashProcesses.TryGetValue(key, out dataClass))
                        {
                            dataClass = new WindowsProcessMonitorDataClass();

                            dataClass.DateTime = DateTime.Now;
                            dataClass.ProductName = productName;
                            dataClass.ProcessType = processType;
                            dataClass.Description = query.ReadString("Description");
                            dataClass.ImageName = query.ReadString("ImageName");
                            // Convert.ToInt32 on a uint above int.MaxValue throws
                            // OverflowException. The catch below logs it and the row is dropped.
                            dataClass.BasePriority = Convert.ToInt32(query.ReadUint("BasePriority"));
                            dataClass.CpuUsage = query.ReadDouble("CpuUsage");
                            dataClass.MemoryUsage = query.ReadDouble("MemoryUsage");

                            // Adding to both collections together keeps them in step. Removing
                            // either line would break either the merge lookup or the returned
                            // output.
                            hashProcesses[key] = dataClass;
                            lstWPMDataClass.Add(dataClass);
                        }
                        else
                        {
                            //Bug 104 - Processes with same product name in scenarios lead to incorrect aggregation
                            dataClass.MemoryUsage += query.ReadDouble("MemoryUsage");
                            // Summed rather than averaged, so two rows showing 10 and 15 CPU give
                            // 25 for the merged entry.
                            dataClass.CpuUsage += query.ReadDouble("CpuUsage");

                            // Keeps the maximum. Rows with priorities 8, 13 and 4 under one key
                            // leave BasePriority at 13.
                            int priority = Convert.ToInt32(query.ReadUint("BasePriority"));
                            if (priority > dataClass.BasePriority)
                                dataClass.BasePriority = priority;
                        }
                    }
                    catch (Exception exc)
                    {
                        // A failing row is logged and reported to the event log as a warning, then
                        // the loop moves on to the next row instead of aborting Run.
                        LOG.Error("Error getting process", exc);
                        EventLogUtils.WriteEntryInEvents("Error getting process: " + exc.Message, EventLogEntryType.Warning, WindowsEventCodes.WPMonitorProvider_ErrorGettingProcess);
                    }
                    finally
                    {
                        // Runs after every row, whether it was added, merged, skipped or failed.
                        SystemManager.Instance.SleepIfNotRunning(TimeSpan.FromMilliseconds(sleepTimeAfterEachQuery));
                    }
                }
            }

            // Empty when the query was null, had no rows, or every row was skipped or failed.
            return lstWPMDataClass;
        }

        /// <summary>
        /// Returns the first list entry matching product name and process type, ignoring process
        /// name. It returns null when nothing matches or when the lookup throws, for example on an
        /// entry whose ProductName is null.
        /// </summary>
        private WindowsProcessMonitorDataClass GetWPMDataClassInstance(List<WindowsProcessMonitorDataClass> lstWPMDataClass, string productName, string processName, string processType)
        {
            WindowsProcessMonitorDataClass wpMonitorDataClass = null;
            try
            {
                List<WindowsProcessMonitorDataClass> filteredLstWPMDataClass = lstWPMDataClass.Where(item => item.ProductName.Equals(productName) && item.ProcessType.Equals(processType)).ToList();
                if (filteredLstWPMDataClass != null && filteredLstWPMDataClass.Count > 0)
                    wpMonitorDataClass = filteredLstWPMDataClass.FirstOrDefault();
            }
            catch (Exception exc)
            {
                LOG.Error(string.Format("Error occurred for process : [{0}] & processtype : [{1}]", productName, processType), exc);
            }

            return wpMonitorDataClass;
        }

        /// <summary>
        /// Wraps the query fetch so that any exception becomes a logged warning plus an event-log
        /// entry, and the caller gets null instead.
        /// </summary>
        private ProviderDataQuery GetWindowsProcessMonitorDataQuery()
        {
            ProviderDataQuery query = null;

            try
            {
                query = WindowsProcessesCommon.GetProviderDataQueryWPMonitor();
            }
            catch (Exception exc)
            {
                string message = "Error while fetching values from WMI: " + exc.Message;
                LOG.Warn(message, exc);
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Warning, WindowsEventCodes.WPMonitorProvider_General);
            }

            return query;
        }

        /// <summary>
        /// Close, Setup and CollectNewDataClasses have empty bodies, so Run needs no earlier call
        /// to work.
        /// </summary>
        public void Close()
        {
            
        }

        public override void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector)
        {
        }
    }
    /// <summary>
    /// Windows process monitor data class.
    /// </summary>
    [DataClassKey("7.43")]
    [JsonObject(ItemRequired = Required.Always)]
    public class WindowsProcessMonitorDataClass : MonitorDataClass
    {
        #region Properties

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>The version.</value>
        public override string ClassVersion
        {
            // Version string of this record layout, reported alongside ClassID.
            get { return "1.1"; }
        }

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public override string ClassID
        {
            // Same value as the DataClassKey attribute on the class.
            get { return "7.43"; }
        }

        /// <summary>Gets or sets the monitor group.</summary>
        /// <value>Name of the monitor group.</value>
        [GroupBy()]
        [JsonProperty("1")]
        public string MonitorGroup { get; set; }

        /// <summary>Gets or sets the product name.</summary>
        /// <value>Name of the product.</value>
        [GroupBy()]
        [JsonProperty("2")]
        public string ProductName { get; set; }

        /// <summary>Gets or sets the description.</summary>
        /// <value>Description of the process.</value>
        [GroupBy()]
        [JsonProperty("3")]
        public string Description { get; set; }

        /// <summary>Gets or sets the image name.</summary>
        /// <value>Image name of the process.</value>
        [GroupBy()]
        [JsonProperty("4")]
        public string ImageName { get; set; }

        /// <summary>Defines the priority of process.</summary>
        [GroupBy()]
        [JsonProperty("5")]
        public int BasePriority { get; set; }

        /// <summary>Gets or sets the process type.</summary>
        /// <value>Type of the process.</value>
        [GroupBy()]
        [JsonProperty("6")]
        public string ProcessType { get; set; }

        /// <summary>Amount of time app has been running.</summary>
        [TimeRunning("7")]
        public double TimeRunning { get; set; }

        /// <summary>Gets or sets the mean CPU usage.</summary>
        [Mean("8"), Median("9"), FirstQuartile("10"), ThirdQuartile("11")]
        public double CpuUsage { get; set; }

        /// <summary>Gets or sets the CPU usage rank.</summary>
        [JsonProperty("12")]
        public int CPURank { get; set; }

        /// <summary>Gets or sets the mean process memory usage.</summary>
        [Mean("13"), Median("14"), FirstQuartile("15"), ThirdQuartile("16")]
        public double MemoryUsage { get; set; }

        /// <summary>Gets or sets the memory usage rank.</summary>
        [JsonProperty("17")]
        public int MemoryRank { get; set; }

        /// <summary>
        /// Unlike the properties above it, this carries only a JSON key, with no GroupBy or
        /// statistic attribute. Under the class-level ItemRequired Always setting, Newtonsoft
        /// requires it, like the other serialized properties, to be non-null when serialized.
        /// </summary>
        [JsonProperty("18")]
        public string SamplePointsActual { get; set; }
        #endregion
    }
}
