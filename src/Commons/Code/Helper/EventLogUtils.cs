using System.Diagnostics;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper
{
    public static class EventLogUtils
    {
        /// <summary>Source of the client's entries in the event log.</summary>
        private const string Source = "TouchpointAnalyticsClient";

        /// <summary>
        /// Writes an entry to the event log, with the code as its event id.
        /// </summary>
        public static void WriteEntryInEvents(string message, EventLogEntryType type, WindowsEventCodes code)
        {
            EventLog.WriteEntry(Source, message, type, (int)code);
        }
    }
}
