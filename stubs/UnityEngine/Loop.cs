// Stand-in for the Unity engine's player loop (UnityEngine): Time, Input, coroutines and the
// Start/Update/OnGUI messages. Engine is the stand-in's own entry point: the host calls
// Engine.RunFrame to run one frame, Engine.LoadScene to load a scene and Engine.Reset between
// runs, and reads Engine.Started for the sounds and effects that began.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        /// <summary>What started sounding or playing since the host last cleared it.</summary>
        public static readonly List<string> Started = new List<string>();

        /// <summary>Advances time by one frame at 60 a second, with the given keys down for it.</summary>
        public static void RunFrame(params KeyCode[] keysDown)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = 1f / 60f;
            Time.unscaledTime += Time.unscaledDeltaTime;
            Input.keysDown = new HashSet<KeyCode>(keysDown);
            var behaviours = Object.Live.OfType<MonoBehaviour>().ToArray();
            foreach (var behaviour in behaviours)
            {
                if (!Runs(behaviour) || behaviour.started) continue;
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            foreach (var behaviour in behaviours) if (Runs(behaviour)) Send(behaviour, "Update");
            GUI.lines.Clear();
            foreach (var behaviour in behaviours) if (Runs(behaviour)) Send(behaviour, "OnGUI");
            foreach (var coroutine in Coroutines.ToArray())
            {
                if (coroutine.owner == null || !coroutine.owner.gameObject.activeInHierarchy) Coroutines.Remove(coroutine);
                else if (coroutine.Ready() && !Step(coroutine)) Coroutines.Remove(coroutine);
            }
            Input.keysDown.Clear();
            Input.mouseWasHeld = Input.mouseHeld;
        }

        /// <summary>Moves the mouse to a screen point (pixels, origin bottom left), with the left button held or not.</summary>
        public static void SetMouse(Vector3 position, bool leftButtonHeld)
        {
            Input.mousePosition = position;
            Input.mouseHeld = leftButtonHeld;
        }

        /// <summary>Destroys every root object not kept by DontDestroyOnLoad, then raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var gameObject in Object.Live.OfType<GameObject>().ToArray())
                if (!gameObject.destroyed && gameObject.transform.parent == null && !gameObject.keepOnLoad) Object.Destroy(gameObject);
            SceneManagement.SceneManager.Load(sceneName);
        }

        /// <summary>Forgets every object, coroutine, listener and the time, for a new run.</summary>
        public static void Reset()
        {
            foreach (var item in Object.Live.ToArray()) item.destroyed = true;
            Object.Live.Clear();
            Coroutines.Clear();
            Started.Clear();
            GUI.lines.Clear();
            Time.frameCount = 0;
            Time.unscaledTime = 0f;
            Input.keysDown.Clear();
            Input.mouseHeld = Input.mouseWasHeld = false;
            SceneManagement.SceneManager.Reset();
        }

        private static bool Runs(MonoBehaviour behaviour) =>
            !behaviour.destroyed && behaviour.awoken && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

        /// <summary>Calls the named message method, private too, as the engine does.</summary>
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            var type = behaviour.GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var current = type; method == null && current != typeof(MonoBehaviour); current = current.BaseType)
                    method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            if (Step(coroutine)) Coroutines.Add(coroutine);
            return coroutine;
        }

        private static bool Step(Coroutine coroutine)
        {
            coroutine.frame = Time.frameCount;
            return coroutine.routine.MoveNext();
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int frame;

        /// <summary>Null waits a frame, a realtime wait its time, an operation until it is done.</summary>
        internal bool Ready() => routine.Current switch
        {
            WaitForSecondsRealtime wait => Time.unscaledTime >= wait.resumeAt,
            AsyncOperation operation => operation.isDone,
            _ => Time.frameCount > frame
        };
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float resumeAt;
        public WaitForSecondsRealtime(float time) { resumeAt = Time.unscaledTime + time; }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale => 1f;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, UpArrow, DownArrow, RightArrow, LeftArrow, PageUp, PageDown,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        internal static HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        internal static bool mouseHeld, mouseWasHeld;
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        public static Vector3 mousePosition { get; internal set; }
        /// <summary>Only the left button (0) is stood in for.</summary>
        public static bool GetMouseButton(int button) => button == 0 && mouseHeld;
        public static bool GetMouseButtonDown(int button) => button == 0 && mouseHeld && !mouseWasHeld;
    }
}
