// Stand-in for the game engine's scene management (UnityEngine.SceneManagement): scenes are built by
// the builders that play/ registers for their paths.
using System;
using System.IO;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public string path { get; internal set; }
        public string name => Path.GetFileNameWithoutExtension(path ?? "");
    }

    public static class SceneManager
    {
        private static Scene _active;
        private static string _pending;
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>Loads at the end of the frame, as the engine does.</summary>
        public static void LoadScene(string path)
        {
            if (!Engine.scenes.ContainsKey(path)) throw new ArgumentException($"Scene '{path}' is not registered.");
            _pending = path;
        }

        internal static void LoadPending()
        {
            if (_pending == null) return;
            string path = _pending;
            _pending = null;
            Scene old = _active;
            Engine.ClearScene();
            _active = new Scene { path = path };
            Engine.BuildScene(Engine.scenes[path]);
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
            activeSceneChanged?.Invoke(old, _active);
        }
    }
}
