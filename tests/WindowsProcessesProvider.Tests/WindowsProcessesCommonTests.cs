/*
 * Tests the live process query by starting real `sleep` processes, reading every row as text keyed
 * by start time, and finding each started process's row by its own `StartTime`. Each started
 * process is recorded so `Dispose` can kill it after the test. `Dispose` also turns the static
 * `CanCollectUserName` switch back on, because the second test turns it off and the switch is
 * shared by every test that runs later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Providers.WindowsProcesses;
using Xunit;

namespace WindowsProcessesProvider.Tests
{
    public class WindowsProcessesCommonTests : IDisposable
    {
        /// <summary>
        /// Every column that `QueryLiveProcesses` reads through `ReadString`, so a column the query
        /// cannot read fails both tests.
        /// </summary>
        private static readonly string[] Columns = { "Username", "Status", "ImageName", "ProductName", "Description", "Elevated",
            "HasWindow", "BasePriority", "StartTime", "MemorySize", "PeakMemory", "CpuTime", "TimeRunning", "ProcessName",
            "IOReads", "IOReadsBytes", "IOWrites", "IOWritesBytes", "CpuUsage" };

        private readonly List<Process> _started = new List<Process>();

        public void Dispose()
        {
            // Restored first, so the flag is reset even if a kill below throws.
            WindowsProcessesCommon.CanCollectUserName = true;
            foreach (Process process in _started)
            {
                // Kill then wait, so no `sleep` outlives the test run.
                process.Kill();
                process.WaitForExit();
            }
        }

        private Process Start(string fileName, string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
            _started.Add(process);
            return process;
        }

        /// <summary>The live query's rows by StartTime, each with every column read as text.</summary>
        private static Dictionary<DateTime, Dictionary<string, string>> QueryLiveProcesses()
        {
            Dictionary<DateTime, Dictionary<string, string>> rows = new Dictionary<DateTime, Dictionary<string, string>>();
            ProviderDataQuery query = WindowsProcessesCommon.GetProviderDataQuery(WindowsProcessesCommon.WP_PROVIDER_DATA_QUERY);
            while (query.MoveNext())
            {
                Dictionary<string, string> row = new Dictionary<string, string>();
                foreach (string column in Columns)
                {
                    row[column] = query.ReadString(column);
                }
                // Rows that share a start time overwrite each other, which is why the tests pause
                // between starts.
                rows[query.ReadDateTime("StartTime")] = row;
            }
            return rows;
        }

        [Fact]
        public void GetProviderDataQuery_ReadsLiveProcessesAndNumbersSameNames()
        {
            Process older = Start("sleep", "30");
            // Gives the two `sleep` processes clearly different start times, so the expected
            // numbering (the older keeps the plain name, the newer gets `#1`) cannot be swapped.
            Thread.Sleep(1000);
            Process newer = Start("sleep", "30");

            Dictionary<DateTime, Dictionary<string, string>> rows = QueryLiveProcesses();

            Dictionary<string, string> olderRow = rows[older.StartTime];
            Assert.Equal("sleep", olderRow["ProcessName"]);
            Assert.Equal("sleep#1", rows[newer.StartTime]["ProcessName"]);
            // Expects the owner as `MACHINE\USER` in upper case.
            Assert.Equal((Environment.MachineName + "\\" + Environment.UserName).ToUpper(), olderRow["Username"]);
            // Drops cached process data, so `WorkingSet64` is read fresh for comparison with the
            // query's value.
            older.Refresh();
            Assert.Equal(older.WorkingSet64.ToString(), olderRow["MemorySize"]);
        }

        [Fact]
        public void GetProviderDataQuery_ReplacesUsernamesThatMayNotBeCollected()
        {
            Process rootSleep = Start("sleep", "30");
            // StartTime, the rows' key here, counts in ticks of 10 ms.
            Thread.Sleep(100);
            // `setpriv` runs `sleep` as user `nobody`, so this row has a different owner than the
            // test process.
            Process nobodySleep = Start("setpriv", "--reuid=nobody --regid=nogroup --clear-groups sleep 30");
            Thread.Sleep(200);
            // Set only after both processes exist and just before the query.
            WindowsProcessesCommon.CanCollectUserName = false;

            Dictionary<DateTime, Dictionary<string, string>> rows = QueryLiveProcesses();

            // The test process and `rootSleep` share an owner, so they must get the same `USER<n>`
            // replacement, while `nobody` must get another.
            string ownUsername = rows[Process.GetCurrentProcess().StartTime]["Username"];
            Assert.Matches("^USER[0-9]+$", ownUsername);
            Assert.Equal(ownUsername, rows[rootSleep.StartTime]["Username"]);
            string nobodyUsername = rows[nobodySleep.StartTime]["Username"];
            Assert.Matches("^USER[0-9]+$", nobodyUsername);
            Assert.NotEqual(ownUsername, nobodyUsername);
        }
    }
}
