/*
 * Gathers per-process snapshots into lists of string-keyed dictionaries, each list wrapped in a
 * ProviderDataQuery, and supplies helpers that rank and score those snapshots.
 * GetProviderDataQuery walks the WMI process query and joins each row with the matching Process
 * object, GetUsername and the kernel32 I/O counters. It then makes duplicate process names unique
 * and takes two CPU samples one second apart through performance counters, so those three phases
 * must run in that order. GetProviderDataQueryWPMonitor builds a smaller set of keys from a
 * ProcessInfoUtils result instead. A static map of hidden user names is shared by every call and
 * grows for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helpers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json.Linq;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using WindowsProcessesProvider.Win32;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.WindowsProcesses

{
    class WindowsProcessesCommon
    {
        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error read the error this call leaves
        /// behind.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessIoCounters(IntPtr hProcess, out IO_COUNTERS lpIoCounters);

        /// <summary>
        /// Used only to reset the thread's last error to 0 before GetProcessIoCounters.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern void SetLastError(uint dwErrCode);

        private static readonly ILog LOG = LogManager.GetLogger(typeof(WindowsProcessesCommon));

        /// <summary>
        /// Held in lower case, so every comparison against it must lower-case the other side as
        /// well.
        /// </summary>
        private static String[] BlackListServices = { TouchpointAnalyticsClientConstants.ExeName.ToLower(), TouchpointAnalyticsClientConstants.ServiceExeName.ToLower()};

        public const String NT_AUTHORITY = "NT AUTHORITY";
        public const string NOT_RESPONDING = "Not Responding";
        public const string ACCESS_DENIED = "Access Denied";
        public const string TERMINATED = "Terminated";
        public const string RUNNING = "Running";
        public const string APP_PROCESS = "AppProcess";
        public const string BACKGROUND_PROCESS = "BackgroundProcess";

        /// <summary>
        /// Set once when the class is first used: user names are kept unless HpsaUtils reports HPSA
        /// installed and LighthouseInformation reports not installed.
        /// </summary>
        public static bool CanCollectUserName = !HpsaUtils.HpsaInstalled || LighthouseInformation.Installed;

        private static Dictionary<String, String> _obfuscatedUsernames = new Dictionary<string, string>();

        public const String WP_PROVIDER_DATA_QUERY = "SELECT * FROM Win32_Process";

        public static String GetUsername(ProviderDataQuery wmi, String processName)
        {
            String[] outParameters = { String.Empty, String.Empty };
            try
            {
                // GetOwner fills outParameters with the user in slot 0 and the domain in slot 1,
                // and returns 0 on success.
                if (Convert.ToInt32(wmi.InvokeMethod("GetOwner", outParameters)) == 0)
                {
                    // For example, slot 1 "NT AUTHORITY" and slot 0 "SYSTEM" give "NT
                    // AUTHORITY\SYSTEM".
                    String username = outParameters[1] + "\\" + outParameters[0];
                    if (!CanCollectUserName && username.StartsWith(WindowsProcessesCommon.NT_AUTHORITY))
                    {
                        // collect username for SYSTEM processes (they are not related to private user)
                        return username;
                    }
                    else if (CanCollectUserName)
                    {
                        return username;
                    }
                    else
                    {
                        //  Resolve usernames that cannot be collected
                        string obfuscatedUsername = null;
                        if (!_obfuscatedUsernames.TryGetValue(username, out obfuscatedUsername))
                        {
                            // Labels follow the order in which users are first seen: the first
                            // hidden user becomes User1 and the second User2.
                            obfuscatedUsername = "User" + (_obfuscatedUsernames.Count + 1).ToString();
                            _obfuscatedUsernames[username] = obfuscatedUsername;
                        }
                        return obfuscatedUsername;
                    }
                }
            }
            catch (Exception)
            {
                LOG.DebugFormat("Could not get username for process {0}", processName);
            }

            return "unknown";
        }

        /// <summary>
        /// Consumes the whole WMI enumeration, sleeps for one second to sample CPU, and returns a
        /// new in-memory ProviderDataQuery built from the dictionaries.
        /// </summary>
        public static ProviderDataQuery GetProviderDataQuery(String providerQuery)
        {
            List<Dictionary<String, Object>> res = new List<Dictionary<String, Object>>();
            ProviderDataQuery wmi = new ProviderDataQuery(providerQuery);

            while (wmi.MoveNext())
            {
                int processId = wmi.ReadInt("ProcessId");
                // IDs up to 4 are skipped. On Windows these include the Idle (0) and System (4)
                // pseudo-processes.
                if (processId > 4)
                {
                    Process thisProcess;
                    Dictionary<String, Object> dict = new Dictionary<String, Object>();

                    try
                    {
                        thisProcess = Process.GetProcessById(processId);
                    }
                    catch (Exception)
                    {
                        // process that finished between the call to create Process object list and the try to add process info to dictionary
                        continue;
                    }

                    try
                    {
                        // The WMI row is still positioned on this process, so GetOwner is invoked
                        // for the same PID.
                        String username = GetUsername(wmi, wmi.ReadString("Name"));

                        if (!String.IsNullOrEmpty(username))
                        {
                            // Upper-casing here makes the NT AUTHORITY test below
                            // case-insensitive. GetUsername never returns null, so that later call
                            // is always safe.
                            username = username.ToUpper();
                        }
                        dict["Username"] = username;

                        if (thisProcess.Responding)
                        {
                            // Refresh drops cached data so HasExited and the MainModule reads
                            // reflect the current state.
                            thisProcess.Refresh();
                            try
                            {
                                if (thisProcess.HasExited)
                                {
                                    dict["Status"] = TERMINATED;
                                    dict["ImageName"] = "";
                                    dict["ProductName"] = "";
                                    dict["Description"] = "";
                                }
                                else
                                {
                                    dict["Status"] = RUNNING;
                                    // MainModule throws for processes this account cannot open.
                                    // The catch below then records the entry as ACCESS_DENIED with
                                    // empty strings.
                                    String processName = thisProcess.MainModule.ModuleName;

                                    if (BlackListServices.Where(item => item.ToLower().Equals(processName.ToLower())).Count() > 0)
                                    {
                                        // Excludes this client's own executables: the dictionary
                                        // is never added, and the finally block still disposes the
                                        // Process.
                                        continue;
                                    }

                                    dict["ImageName"] = processName;
                                    dict["ProductName"] = thisProcess.MainModule.FileVersionInfo.ProductName;
                                    dict["Description"] = thisProcess.MainModule.FileVersionInfo.FileDescription;
                                }
                            }
                            catch (Exception)
                            {
                                dict["Status"] = ACCESS_DENIED;
                                dict["ImageName"] = "";
                                dict["ProductName"] = "";
                                dict["Description"] = "";
                            }
                        }
                        else
                        {
                            dict["Status"] = NOT_RESPONDING;
                            dict["ImageName"] = "";
                            dict["ProductName"] = "";
                            dict["Description"] = "";
                        }

                        // Account names under NT AUTHORITY are marked elevated without asking the
                        // verifier.
                        if (username.ToUpper().StartsWith(NT_AUTHORITY))
                        {
                            dict["Elevated"] = true;
                        }
                        else if (thisProcess.ProcessName == "dwm")
                        {
                            dict["Elevated"] = false;
                        }
                        else
                        {
                            try
                            {
                                dict["Elevated"] = ElevatedProcessVerifier.IsProcessElevated(thisProcess);
                            }
                            catch (Exception)
                            {
                                // When the elevation check fails, the process is reported as
                                // elevated.
                                dict["Elevated"] = true;
                            }
                        }

                        // Any exception from these property reads, StartTime for example, skips
                        // the whole entry through the outer catch blocks.
                        dict["HasWindow"] = !String.IsNullOrEmpty(thisProcess.MainWindowTitle);
                        dict["BasePriority"] = thisProcess.BasePriority;
                        dict["StartTime"] = thisProcess.StartTime;
                        dict["MemorySize"] = (double)thisProcess.WorkingSet64;
                        dict["PeakMemory"] = (double)thisProcess.PeakWorkingSet64;
                        dict["CpuTime"] = thisProcess.TotalProcessorTime.TotalSeconds;
                        // Seconds since start, measured against local time. This value orders
                        // duplicate names below.
                        dict["TimeRunning"] = (DateTime.Now - thisProcess.StartTime).TotalSeconds;
                        dict["ProcessName"] = thisProcess.ProcessName;

                        try
                        {
                            IO_COUNTERS ioCounters;
                            // Because the import sets SetLastError, the last error is checked even
                            // after a true return. A true return leaves an earlier error in place, so
                            // it is cleared first; any non-zero value after the call zeroes the counters.
                            SetLastError(0);
                            if (GetProcessIoCounters(thisProcess.Handle, out ioCounters))
                            {
                                int error = Marshal.GetLastWin32Error();
                                if (error == 0)
                                {
                                    dict["IOReads"] = (double)ioCounters.ReadOperationCount;
                                    dict["IOReadsBytes"] = (double)ioCounters.ReadTransferCount;
                                    dict["IOWrites"] = (double)ioCounters.WriteOperationCount;
                                    dict["IOWritesBytes"] = (double)ioCounters.WriteTransferCount;
                                }
                                else
                                {
                                    LOG.DebugFormat("Unable to get IO counters from process {0}. Error Code {1}: {2}", thisProcess.ProcessName,
                                        error, new Win32Exception(error).Message);
                                    dict["IOReads"] = 0;
                                    dict["IOReadsBytes"] = 0;
                                    dict["IOWrites"] = 0;
                                    dict["IOWritesBytes"] = 0;
                                }
                            }
                            else
                            {
                                // A false return is logged and the counters are zeroed, so all
                                // four IO keys exist on every added entry.
                                LOG.DebugFormat("Unable to get IO counters for process {0} (Win32 call returned false)", thisProcess.ProcessName);
                                dict["IOReads"] = 0;
                                dict["IOReadsBytes"] = 0;
                                dict["IOWrites"] = 0;
                                dict["IOWritesBytes"] = 0;
                            }
                        }
                        catch (Exception)
                        {
                            // Reading Handle can throw for protected or exited processes. The
                            // counters then fall back to zero instead of dropping the entry.
                            dict["IOReads"] = 0;
                            dict["IOReadsBytes"] = 0;
                            dict["IOWrites"] = 0;
                            dict["IOWritesBytes"] = 0;
                        }

                        res.Add(dict);
                    }
                    catch (ArgumentException ae)
                    {
                        // Process properties throw ArgumentException when the process has exited
                        // after GetProcessById succeeded.
                        LOG.InfoFormat("Process already terminated: {0}", ae);
                    }
                    catch (Exception e)
                    {
                        LOG.InfoFormat("Error retrieving process id = {0}: {1}", processId, e);
                        // Errors other than ArgumentException are also written to the Windows
                        // event log.
                        EventLogUtils.WriteEntryInEvents($"Error retrieving process: {e.Message}", EventLogEntryType.Information, WindowsEventCodes.OoHDetails);
                    }
                    finally
                    {
                        thisProcess.Dispose();
                    }
                }
            }

            // Groups equal names together, with the longest-running instance first within each
            // group.
            res = res.OrderBy(dict => dict["ProcessName"]).ThenByDescending(dict => dict["TimeRunning"]).ToList();

            String previous = String.Empty;
            int count = 0;
            // The first instance keeps its plain name and later ones get #1, #2 and so on. For
            // example, three "svchost" entries become svchost, svchost#1 and svchost#2. The
            // counter resets whenever the name changes.
            foreach (var dict in res)
            {
                String currentName = (String)dict["ProcessName"];
                if (currentName == previous)
                {
                    dict["ProcessName"] = currentName + "#" + (++count);
                }
                else
                {
                    previous = currentName;
                    count = 0;
                }
            }

            foreach (var dict in res)
            {
                try
                {
                    // The suffixed name is used as the counter instance name, read-only (true).
                    PerformanceCounter pcCpuUsage = new PerformanceCounter("Process", "% Processor Time",
                        (String)dict["ProcessName"], true);

                    dict["PerformanceCounter"] = pcCpuUsage;
                    // The first NextValue of a rate counter has no earlier sample to compare with,
                    // so it only sets the baseline for the second read after the sleep.
                    pcCpuUsage.NextValue();
                }
                catch (Exception ex)
                {
                    LOG.DebugFormat("Unable to get CPU % information for {0}: {1}\n{2}",
                        dict["ProcessName"], ex.Message, ex.StackTrace);
                    // Entries without a counter get CpuUsage 0 here. The second loop then fails on
                    // the missing key and sets 0 again.
                    dict["CpuUsage"] = 0;
                }
            }

            // The one-second gap between the two samples is the interval that CPU usage is
            // measured over.
            SystemManager.Instance.SleepIfNotRunning(1000);

            foreach (var dict in res)
            {
                try
                {
                    // The using block releases the counter, also when the second sample fails.
                    using (PerformanceCounter pcCpuUsage = (PerformanceCounter)dict["PerformanceCounter"])
                    {
                        // Processor Time is summed over all cores, so dividing by the core count
                        // scales it to 0 to 100. For example, 200 on 8 cores gives 25.
                        dict["CpuUsage"] = pcCpuUsage.NextValue() / Environment.ProcessorCount;
                        // The counter entry is set to null so no disposed object stays in the
                        // returned data.
                        dict["PerformanceCounter"] = null;
                    }
                }
                catch (Exception ex)
                {
                    LOG.DebugFormat("Unable to get CPU % information for {0}: {1}\n{2}",
                        dict["ProcessName"], ex.Message, ex.StackTrace);
                    dict["CpuUsage"] = 0;
                }
            }

            return new ProviderDataQuery(res);
        }

        /// <summary>
        /// Builds entries from the ProcessInfoUtils result for the temp directory. It uses
        /// MemoryUsage instead of MemorySize and has no Username, Status or IO keys. A missing
        /// result or app list returns an empty query instead of throwing.
        /// </summary>
        public static ProviderDataQuery GetProviderDataQueryWPMonitor() {

            List<Dictionary<string, object>> res = new List<Dictionary<string, object>>();

            ProcessInfoList<ResourceUsageInfoData> result = ProcessInfoUtils.GetProcmonResult(Path.GetTempPath());

            if (result == null)
            {
                LOG.Error("Failed to obtain processes resource usage");
                return new ProviderDataQuery(res);
            }
            if (result.Apps == null)
            {
                LOG.Error("Failed to obtain processes resource usage apps");
                return new ProviderDataQuery(res);
            }

            foreach (ResourceUsageInfoData item in result.Apps)
            {
                try
                {
                    Dictionary<String, Object> dict = new Dictionary<String, Object>();
                    dict["ProcessName"] = item.ProcessName;
                    dict["ProductName"] = item.ProductName;
                    dict["Description"] = item.Description;
                    dict["ImageName"] = item.ImageName;
                    dict["BasePriority"] = item.BasePriority;
                    dict["HasWindow"] = !String.IsNullOrEmpty(item.MainWindowTitle);
                    dict["MemoryUsage"] = item.MemorySize;
                    dict["CpuUsage"] = item.CPUUsage;

                    res.Add(dict);
                }
                catch (Exception ex)
                {
                    // A failing item is logged and skipped, and the rest of the list is still
                    // returned.
                    LOG.Error("Failed to read process with exception " + ex.Message);
                }
            }

            return new ProviderDataQuery(res);
        }

        //   Help function to control the black list processes
        private static bool GetIsBlackListProcess(String processName)
        {
            bool bGetIsBlackList = false;

            try
            {
                bGetIsBlackList = BlackListServices.Contains(processName.ToLower());
            }
            catch (Exception)
            {
            }

            return bGetIsBlackList;
        }

        /// <summary>
        /// Dense ranking by descending selector value: equal values share a rank and the next
        /// distinct value gets the next integer. Zero values get a null rank but still use up a
        /// rank number. For example, the values 5, 5, 3, 0 give ranks 1, 1, 2 and null.
        /// </summary>
        public static void RankProcessesByFunction<T>(List<T> processes, PropertyInfo valueProperty, PropertyInfo rankProperty, Func<T, Double> selectorFunc)
        {
            int rank = 0;
            processes.OrderByDescending(selectorFunc).GroupBy(selectorFunc).ToList().ForEach(groupedList =>
            {
                rank++;

                foreach (T processDetails in groupedList)
                {
                    // valueProperty must hold a boxed double. Any other type makes this cast
                    // throw.
                    if (((double)valueProperty.GetValue(processDetails)) == 0)
                    {
                        rankProperty.SetValue(processDetails, null);
                    }
                    else
                    {
                        rankProperty.SetValue(processDetails, rank);
                    }
                }

            });
        }

        /// <summary>
        /// Parses a formula such as "2*Cpu + Memory" into members: Cpu with multiplier 2, and
        /// Memory with multiplier 1. Each member is tied to the type's CpuRank/CpuNormalized
        /// properties, and so on for the others.
        /// </summary>
        public static List<ScoreFormulaMember> ParseFormula<T>(string formula, List<PropertyInfo> properties)
        {
            List<ScoreFormulaMember> formulaMembers = new List<ScoreFormulaMember>();
            string[] members = formula.Split('+');
            foreach (string member in members)
            {
                string propertyName;
                string[] multipleMembers = member.Split('*');
                // A term with more than one '*' is dropped without a warning.
                if (multipleMembers.Length > 2)
                {
                    continue;
                }
                if (multipleMembers.Length == 2)
                {
                    propertyName = multipleMembers[1].Trim();
                }
                else
                {
                    propertyName = multipleMembers[0].Trim();
                }

                // Names not found in the allowed property list are logged and skipped, so the
                // result can hold fewer members than the formula has terms.
                if (!properties.Exists(property => property.Name == propertyName))
                {
                    LOG.WarnFormat("The formula contains a property called {0} but it is not legal", propertyName);
                    continue;
                }

                // Parsed with the invariant culture, so "0.5" works under any locale. A
                // non-numeric multiplier throws FormatException, which this method does not catch.
                var multiplier = multipleMembers.Length == 2 ? double.Parse(multipleMembers[0].Trim(), CultureInfo.InvariantCulture) : 1;
                // GetProperty returns null when T has no property with the suffixed name, so the
                // member's Rank or Normalized property can be null.
                formulaMembers.Add(new ScoreFormulaMember
                {
                    RankProperty = typeof(T).GetProperty(propertyName + "Rank"),
                    NormalizedProperty = typeof(T).GetProperty(propertyName + "Normalized"),
                    Multiplier = multiplier
                });
            }

            return formulaMembers;
        }

        /// <summary>
        /// Calls SleepIfNotRunning(1000) when the counter, averaged over the cores, reads above 5.
        /// The counter should already have been sampled once, because the first NextValue of a rate
        /// counter returns 0.
        /// </summary>
        public static void PauseThread(PerformanceCounter perfCounter)
        {
            try
            {
                if ((perfCounter.NextValue() / Environment.ProcessorCount) > 5)
                {
                    SystemManager.Instance.SleepIfNotRunning(1000);
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
