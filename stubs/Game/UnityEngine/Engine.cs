// Stand-in for the Unity engine's loop, clock, log and keyboard (none can be had here).
// Engine.Step runs one frame: Start once, then Update, FixedUpdate and LateUpdate of every live
// behaviour, then coroutines. Input is a keyboard stand-in: the caller presses and releases keys.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Engine
    {
        public const float FrameTime = 0.02f;

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) StepOnce();
        }

        private static void StepOnce()
        {
            Time.deltaTime = Time.fixedDeltaTime = FrameTime;
            Time.time += FrameTime;
            Time.frameCount++;
            foreach (MonoBehaviour behaviour in GameObject.LiveBehaviours().ToArray())
                if (!behaviour.started && !behaviour.destroyed) { behaviour.started = true; Lifecycle.Call(behaviour, "Start"); }
            // Unlike Unity, which runs FixedUpdate on its own fixed clock, zero or more times per
            // frame and before Update, this stub calls FixedUpdate exactly once per frame, after
            // Update and before LateUpdate.
            foreach (string method in new[] { "Update", "FixedUpdate", "LateUpdate" })
                foreach (MonoBehaviour behaviour in GameObject.LiveBehaviours().ToArray())
                    if (!behaviour.destroyed) Lifecycle.Call(behaviour, method);
            foreach (MonoBehaviour behaviour in GameObject.LiveBehaviours().ToArray())
                foreach (var routine in behaviour.coroutines.ToArray())
                    if (!new Coroutine(routine).Step()) behaviour.coroutines.Remove(routine);
            Input.EndFrame();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = Engine.FrameTime;
        public static float fixedDeltaTime { get; internal set; } = Engine.FrameTime;
        public static int frameCount { get; internal set; }
    }

    /// <summary>The log: each message goes to Application.logMessageReceived, where BepInEx picks it up.</summary>
    public static class Debug
    {
        public static void Log(object message) => Application.Receive(message, LogType.Log);
        public static void LogWarning(object message) => Application.Receive(message, LogType.Warning);
        public static void LogError(object message) => Application.Receive(message, LogType.Error);
        public static void LogException(Exception exception) => Application.Receive(exception, LogType.Exception);
    }

    /// <summary>
    /// Unity's LogType also has Assert = 1, which this stub leaves out.
    /// </summary>
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// The stack trace passed on is always an empty string here, while Unity can pass a real
        /// one.
        /// </summary>
        internal static void Receive(object message, LogType type) => logMessageReceived?.Invoke(message?.ToString(), "", type);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new(), s_down = new();
        public static Vector2 mouseScrollDelta { get; set; }

        /// <summary>The keyboard stand-in: a key pressed now is down for this frame and held until released.</summary>
        public static void Press(KeyCode key) { if (s_held.Add(key)) s_down.Add(key); }
        public static void Release(KeyCode key) => s_held.Remove(key);

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        internal static void EndFrame()
        {
            s_down.Clear();
            mouseScrollDelta = Vector2.zero;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
