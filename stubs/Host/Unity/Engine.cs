// Stand-in for Unity's player loop and clock (EngineLoop is stand-in only: tests and the console
// start drive frames by hand), plus Time, Screen, SystemInfo, Debug, KeyCode and Rendering enums.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Drives frames: clock, Start/Update/LateUpdate, Invoke timers, deferred Destroy.</summary>
    public static class EngineLoop
    {
        internal sealed class Timer { public MonoBehaviour target; public string method; public float due, rate; }
        internal static readonly List<Timer> invokes = new List<Timer>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();

        /// <summary>True: SystemInfo.graphicsDeviceType is Null (a dedicated server).</summary>
        public static bool Headless { get; set; }

        /// <summary>Runs one frame of `deltaTime` seconds.</summary>
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;

            List<MonoBehaviour> live = Running();
            foreach (MonoBehaviour b in live)
                if (!b.started && b.onEnabled && !b.destroyed) { b.started = true; b.Send("Start"); }
            foreach (MonoBehaviour b in live)
                if (b.onEnabled && !b.destroyed) b.Send("Update");
            foreach (MonoBehaviour b in live)
                if (b.onEnabled && !b.destroyed) b.Send("LateUpdate");

            foreach (Timer t in invokes.Where(i => i.due <= Time.time).ToList())
            {
                if (!invokes.Contains(t)) continue;
                if (t.rate > 0) t.due += Math.Max(t.rate, 1e-4f); else invokes.Remove(t);
                if (!t.target) { invokes.Remove(t); continue; }
                if (!t.target.gameObject.activeInHierarchy) continue;
                if (Behaviour.Find(t.target.GetType(), t.method) == null)
                    Debug.LogError("Invoke: " + t.target.GetType().Name + " has no method " + t.method);
                else t.target.Send(t.method);
            }

            foreach (Object o in pendingDestroy.ToArray()) Object.DestroyImmediate(o);
            pendingDestroy.Clear();
        }

        /// <summary>Behaviours that have been enabled (Awake + OnEnable done), in registry order.</summary>
        static List<MonoBehaviour> Running()
        {
            var r = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.all.ToArray())
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour b && b.onEnabled) r.Add(b);
            return r;
        }
    }

    /// <summary>Stand-in for Time: the clock EngineLoop.Step advances.</summary>
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>Stand-in for Screen: a fixed 1920x1080 display.</summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>Stand-in for SystemInfo: the graphics device follows EngineLoop.Headless.</summary>
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => EngineLoop.Headless ? GraphicsDeviceType.Null : GraphicsDeviceType.Direct3D11;
    }

    /// <summary>Stand-in for Debug: writes to the process console.</summary>
    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => System.Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => System.Console.Error.WriteLine(exception);
    }

    /// <summary>Key codes (only the ones named by callers).</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        LeftShift = 304, RightShift = 303, LeftControl = 306, RightControl = 305,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325,
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Graphics APIs; Null means no GPU (dedicated server / batch mode).</summary>
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Direct3D12 = 18, Vulkan = 21, OpenGLCore = 17, Metal = 16 }

    /// <summary>How a renderer casts shadows.</summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
