using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using Newtonsoft.Json;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    public static class ProcessInfoUtils
    {
        /// <summary>File the resource-usage snapshot is written to.</summary>
        private const string ProcmonResultFileName = "ProcmonResult.json";

        /// <summary>
        /// Reads the resource-usage snapshot in the folder, or returns null when it is missing or
        /// unreadable.
        /// </summary>
        public static ProcessInfoList<ResourceUsageInfoData> GetProcmonResult(string folder)
        {
            try
            {
                string json = File.ReadAllText(Path.Combine(folder, ProcmonResultFileName));
                return JsonConvert.DeserializeObject<ProcessInfoList<ResourceUsageInfoData>>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
