// Stand-in for the host framework's logging: each line goes to standard error.
using System;
using BelreNia.DMCore;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Utilities.Services.Logging
{
    public static class Logger
    {
        public enum LogSeverity { Error, Information }

        public static void Log(LogSeverity severity, string message)
        {
            Console.Error.WriteLine(severity + ": " + message);
        }
    }
}

namespace BelreNia.DMCore.Utilities
{
    public static class SystemUtilities
    {
        public static void LogMethodEntry(DebugLoggingAgent agent, string methodName, bool hostFlag)
        {
            Logger.Log(Logger.LogSeverity.Information, "Entered " + methodName);
        }

        public static void LogMethodExit(DebugLoggingAgent agent, string methodName, bool hostFlag)
        {
            Logger.Log(Logger.LogSeverity.Information, "Exited " + methodName);
        }
    }
}
