/*
 * Sends one message or exception to a log4net logger and to the Trace listeners, with the level's
 * name as the trace category.
 */
using System;
using System.Diagnostics;
using log4net;
using log4net.Core;

namespace Brimerel.SiiForEmpower.Common.Utils
{
    /// <summary>
    /// Writes a message both to the log and to the trace listeners.
    /// </summary>
    public static class DebuggingMessagingUtils
    {
        public static void LogAndTrace(string message, ILog logger, Level level)
        {
            logger.Logger.Log(typeof(DebuggingMessagingUtils), level, message, null);
            Trace.WriteLine(message, level.Name);
        }

        public static void LogAndTrace(Exception exception, ILog logger, Level level)
        {
            logger.Logger.Log(typeof(DebuggingMessagingUtils), level, exception.Message, exception);
            // The trace gets ToString(), with exception type and stack trace, not only the
            // message.
            Trace.WriteLine(exception.ToString(), level.Name);
        }
    }
}
