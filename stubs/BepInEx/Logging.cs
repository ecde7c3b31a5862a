// Stand-in for BepInEx.Logging: a named log source written to the console as BepInEx writes it.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info }

    public class ManualLogSource
    {
        /// Every line any source logs: level, source name, text. Tests listen here.
        public static event Action<LogLevel, string, string> MessageLogged;

        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString();
            Console.WriteLine($"[{level,-7}:{SourceName}] {text}");
            MessageLogged?.Invoke(level, SourceName, text);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
