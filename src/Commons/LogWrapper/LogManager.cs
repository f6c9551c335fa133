using System;
using log4net.Core;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    /// <summary>
    /// Hands out loggers named after a type, backed by log4net's logger of the same name.
    /// </summary>
    public static class LogManager
    {
        public static ILog GetLogger(Type type)
        {
            return new Log(log4net.LogManager.GetLogger(type).Logger);
        }

        private class Log : LogImpl, ILog
        {
            public Log(ILogger logger) : base(logger)
            {
            }
        }
    }
}
