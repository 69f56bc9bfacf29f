// Stand-in for BepInEx 5's logging (ManualLogSource, Logger, LogLevel): lines go to the console and BepInEx/LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        /// <summary>
        /// In BepInEx this raises a log event that registered listeners filter by level and then
        /// write; here every line, at any level, goes straight to the console and the log file.
        /// </summary>
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        private static readonly object Lock = new object();
        public static ICollection<ManualLogSource> Sources { get; } = new List<ManualLogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            lock (Lock) Sources.Add(source);
            return source;
        }

        // Where the lines are written besides the console; set by the Chainloader.
        internal static string LogFile;

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = $"[{level,-7}:{source,10}] {data}";
            lock (Lock)
            {
                Console.WriteLine(line);
                if (LogFile != null) File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
    }
}
