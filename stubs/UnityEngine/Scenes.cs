// Stand-in for the Unity engine's scenes, events, web requests and on-screen GUI
// (UnityEngine.SceneManagement, UnityEngine.Events, UnityEngine.Networking, UnityEngine.GUI), and
// for TextMeshPro's font and text types (TMPro). A web request reads a local file: URI. Unity
// itself is not on these machines.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public Scene(string name) { this.name = name; }
        public string name { get; }
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        private static string _activeScene = "Game-Main";

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene(_activeScene);

        internal static void Load(string sceneName)
        {
            _activeScene = sceneName;
            sceneLoaded?.Invoke(new Scene(sceneName), LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            _activeScene = "Game-Main";
            sceneLoaded = null;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { _listeners.Add(call); }
        public void Invoke() { foreach (var listener in _listeners.ToArray()) listener(); }
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }

        internal string uri;
        internal AudioClip clip;
        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>Reads the file at once; the operation is done when returned.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                File.ReadAllBytes(new Uri(uri).LocalPath);
                // The bytes are only read, never decoded as Unity would decode them, and audioType
                // is ignored, so any readable file succeeds and the clip carries nothing but the
                // file name.
                clip = new AudioClip { name = Path.GetFileNameWithoutExtension(uri) };
                result = Result.Success;
            }
            catch (Exception failure)
            {
                result = Result.ConnectionError;
                error = failure.Message;
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest { uri = uri };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest request) => request.result == UnityWebRequest.Result.Success ? request.clip : null;
    }
}

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    /// <summary>Draws nothing: it keeps the labels of the last frame's OnGUI, in order.</summary>
    public static class GUI
    {
        internal static readonly List<string> lines = new List<string>();
        public static IReadOnlyList<string> Drawn => lines;
        public static void Label(Rect position, string text) { lines.Add(text); }
    }
}

namespace TMPro
{
    public sealed class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}
