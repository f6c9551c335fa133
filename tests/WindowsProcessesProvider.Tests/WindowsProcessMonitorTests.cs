using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.WindowsProcesses;
using Xunit;

namespace WindowsProcessesProvider.Tests
{
    public class WindowsProcessMonitorTests : IDisposable
    {
        /// <summary>
        /// The monitor reads this fixed file; each test writes or deletes it, and Dispose removes
        /// it.
        /// </summary>
        private readonly string _snapshot = Path.Combine(Path.GetTempPath(), "ProcmonResult.json");

        public void Dispose()
        {
            File.Delete(_snapshot);
        }

        private static string App(string processName, string productName, string description, uint basePriority, string title, double memory, double cpu)
        {
            // Strings are not escaped and numbers use the current culture, so the arguments must
            // hold no quotes, backslashes or decimal commas.
            return string.Format("{{\"ProcessName\":\"{0}\",\"ProductName\":{1},\"Description\":\"{2}\",\"ImageName\":\"{0}.exe\"," +
                "\"BasePriority\":{3},\"MainWindowTitle\":\"{4}\",\"MemorySize\":{5},\"CPUUsage\":{6}}}",
                processName, productName == null ? "null" : "\"" + productName + "\"", description, basePriority, title, memory, cpu);
        }

        private List<WindowsProcessMonitorDataClass> RunMonitor(params string[] apps)
        {
            File.WriteAllText(_snapshot, "{\"Apps\":[" + string.Join(",", apps) + "]}");
            WindowsProcessMonitor monitor = new WindowsProcessMonitor();
            monitor.Setup();
            List<WindowsProcessMonitorDataClass> records = monitor.Run();
            monitor.Close();
            return records;
        }

        [Fact]
        public void Run_AggregatesRowsByProductTypeAndProcess()
        {
            // Both "Text editor" rows merge into one record with priority 13, CPU 10+5 and memory
            // 100+50. The row without a product yields no record.
            List<WindowsProcessMonitorDataClass> records = RunMonitor(
                App("editor", "Editor", "Text editor", 8, "notes.txt", 100, 10),
                App("editor", "Editor", "Text editor", 13, "todo.txt", 50, 5),
                App("editor", "Editor", "Indexer", 4, "", 20, 1),
                App("helper", null, "No product", 8, "", 70, 7));

            Assert.Equal(2, records.Count);
            WindowsProcessMonitorDataClass app = records[0];
            Assert.Equal(new object[] { "Editor", "AppProcess", "Text editor", "editor.exe", 13, 15.0, 150.0 },
                new object[] { app.ProductName, app.ProcessType, app.Description, app.ImageName, app.BasePriority, app.CpuUsage, app.MemoryUsage });
            WindowsProcessMonitorDataClass background = records[1];
            Assert.Equal(new object[] { "Editor", "BackgroundProcess", "Indexer", 4, 1.0, 20.0 },
                new object[] { background.ProductName, background.ProcessType, background.Description, background.BasePriority, background.CpuUsage, background.MemoryUsage });
        }

        [Fact]
        public void Run_SkipsRowWithPriorityAboveIntMaxAndWritesItsEvent()
        {
            string eventLogFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Mono's EventLog then writes to this new folder, so the entry read back is the only
            // one.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLogFolder);
            try
            {
                List<WindowsProcessMonitorDataClass> records = RunMonitor(
                    App("broken", "Broken", "Overflow", uint.MaxValue, "", 10, 1),
                    App("editor", "Editor", "Text editor", 8, "notes.txt", 100, 10));

                Assert.Equal("Editor", records.Single().ProductName);
                EventLogEntry entry = new EventLog("Application").Entries.Cast<EventLogEntry>().Single();
                Assert.Equal(7431, entry.InstanceId);
                Assert.Equal(EventLogEntryType.Warning, entry.EntryType);
                Assert.StartsWith("Error getting process: ", entry.Message);
            }
            finally
            {
                // This is reset so later tests don't write events into the deleted folder.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                Directory.Delete(eventLogFolder, true);
            }
        }

        [Fact]
        public void Run_WithoutSnapshotGivesNoRecords()
        {
            // Setup is not called here, and Run still gives an empty list.
            File.Delete(_snapshot);
            WindowsProcessMonitor monitor = new WindowsProcessMonitor();

            Assert.Empty(monitor.Run());
        }
    }
}
