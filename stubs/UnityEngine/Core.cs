// Stand-in for UnityEngine's runtime services: coroutine yields, Time, Input, Screen, Debug, Application, SystemInfo.
using System;
using System.Collections;
using System.Collections.Generic;
using E = UnityEngine.StandIn.Engine;

namespace UnityEngine;

public class YieldInstruction { }
public sealed class Coroutine : YieldInstruction
{
    internal MonoBehaviour owner; internal Coroutine wait; internal bool done; internal int frame;
    internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
}
public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}
public class WaitForSecondsRealtime : CustomYieldInstruction
{
    double until = -1;
    public float waitTime { get; set; }
    public WaitForSecondsRealtime(float time) { waitTime = time; }
    public override bool keepWaiting
    {
        get { if (until < 0) until = E.unscaledTime + waitTime; bool w = E.unscaledTime + 1e-6 < until; if (!w) until = -1; return w; }
    }
    public override void Reset() => until = -1;
}

public static class Time
{
    public static float time => (float)(E.inFixed ? E.fixedTime : E.time);
    public static float deltaTime => E.inFixed ? E.fixedDt : (float)E.dt;
    public static float unscaledTime => (float)E.unscaledTime;
    public static float unscaledDeltaTime => (float)E.unscaledDt;
    /// <summary>
    /// Returns the simulated unscaled time, which moves only once per Engine.Frame, whereas Unity's
    /// realtimeSinceStartup follows the wall clock even within a frame.
    /// </summary>
    public static float realtimeSinceStartup => (float)E.unscaledTime;
    public static float fixedTime => (float)E.fixedTime;
    public static float timeScale { get => E.timeScale; set => E.timeScale = value; }
}

public static class Input
{
    public static bool GetKeyDown(KeyCode key) => E.keys.Contains(key);
}

public enum KeyCode { None = 0, Tab = 9, C = 99, K = 107, L = 108 }

public static class Screen
{
    public static int width => E.width;
    public static int height => E.height;
    /// <summary>
    /// The fullscreen argument is ignored and the size applies at once, while Unity makes the
    /// switch when the current frame finishes.
    /// </summary>
    public static void SetResolution(int width, int height, bool fullscreen) => E.SetScreen(width, height);
}

public struct Resolution
{
    public int width { get; set; }
    public int height { get; set; }
}

public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

public static class Debug
{
    public static void LogWarning(object message) => Write(LogType.Warning, message);
    public static void LogError(object message) => Write(LogType.Error, message);
    public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
    static void Write(LogType type, object message, string stack = "")
    {
        string text = message?.ToString() ?? "Null";
        Console.WriteLine(type == LogType.Exception ? text + "\n" + stack : type + ": " + text);
        Application.Raise(text, stack, type);
    }
}

public static class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static event LogCallback logMessageReceived;
    internal static void Raise(string condition, string stack, LogType type)
    {
        foreach (LogCallback h in logMessageReceived?.GetInvocationList() ?? Array.Empty<Delegate>())
            try { h(condition, stack, type); } catch (Exception e) { Console.WriteLine("Exception in log callback: " + e); }
    }
}

public static class SystemInfo
{
    public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
}
