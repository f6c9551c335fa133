using System;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.WindowsProcesses;
using log4net.Config;
using Newtonsoft.Json;

namespace RunProviders
{
    /// <summary>
    /// Does the part of the client's service that loads these providers, and no more: it runs the
    /// process monitor as a monitor module, then the processes provider with the formula given as
    /// the first argument, and prints what each gives.
    /// </summary>
    class Program
    {
        /// <summary>Prints each record it is handed as one line of JSON.</summary>
        private class PrintingCollector : IDataClassCollector
        {
            public void Collect(DataClass dataClass)
            {
                Console.WriteLine(JsonConvert.SerializeObject(dataClass));
            }
        }

        static void Main(string[] args)
        {
            BasicConfigurator.Configure();

            IServiceMonitorModule<List<WindowsProcessMonitorDataClass>> monitor = new WindowsProcessMonitor();
            monitor.Setup();
            foreach (WindowsProcessMonitorDataClass record in monitor.Run())
            {
                Console.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}", record.ProductName, record.ProcessType, record.ImageName,
                    record.BasePriority, record.CpuUsage, record.MemoryUsage);
            }
            monitor.Close();

            var provider = new IXVEVO.TouchpointAnalyticsClient.Providers.WindowsProcesses.WindowsProcessesProvider
            {
                Formula = args.Length > 0 ? args[0] : "MemorySize + CpuTime",
                FormulaVersion = 1
            };
            provider.CollectNewDataClasses(new ProviderStateFile(), new PrintingCollector());
        }
    }
}
