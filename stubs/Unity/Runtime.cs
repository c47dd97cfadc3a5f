// Stand-in for the engine's runtime services: coroutines, Time, Input, Application, Resources and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new();
        internal object wait;
        internal float resumeAt;
        internal int yieldFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Stop()
        {
            done = true;
            owner.coroutines.Remove(this);
        }

        // Runs the routine until its next yield, descending into nested routines at once.
        internal void Advance()
        {
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Host.Report(e); Stop(); return; }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0) { Stop(); return; }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                wait = current;
                yieldFrame = Time.frameCount;
                if (current is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                return;
            }
        }

        internal bool Ready()
        {
            if (done || Time.frameCount <= yieldFrame) return false;
            return wait switch
            {
                WaitForSeconds => Time.time >= resumeAt - 1e-6f,
                Coroutine c => c.done,
                _ => true
            };
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        // The stand-in has one level, loaded when the host starts.
        public static float timeSinceLevelLoad => time;
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class Application
    {
        public static string persistentDataPath => Path.Combine(Host.RootFolder, "persistent");
        /// <summary>
        /// Always true here; Unity returns false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;
        /// <summary>
        /// A fixed string here; Unity returns the version set in the project's player settings.
        /// </summary>
        public static string version => "1.0";
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => Host.resources.TryGetValue(path, out Object o) ? o as T : null;
        public static Object Load(string path) => Load<Object>(path);
        public static Object Load(string path, Type type) => Host.resources.TryGetValue(path, out Object o) && type.IsInstanceOfType(o) ? o : null;
        public static T[] LoadAll<T>(string path) where T : Object =>
            Host.resources.Where(kv => kv.Key.StartsWith(path)).Select(kv => kv.Value).OfType<T>().ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Host.FindAll(type).ToArray();
    }

    public static class Debug
    {
        public static void Log(object message) => Host.WriteLog("Log", message);
        /// <summary>
        /// The context object is dropped here; Unity uses it to point at that object from the
        /// console.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Host.WriteLog("Warning", message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Host.WriteLog("Error", message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception e) => Host.Report(e);
        public static void LogException(Exception e, Object context) => Host.Report(e);
    }
}
