// Stand-in for UnityEngine.SceneManagement: the host's scenes are built in code by the start,
// which registers a builder per scene name; loading runs the builder.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    [Serializable]
    public struct Scene
    {
        internal int handle;
        public string name => SceneManager.NameOf(handle);
        public int buildIndex => handle - 1;
        public bool isLoaded => handle > 0 && SceneManager.loaded.Contains(handle);
        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return GameObject.All.Where(g => g.transform.parent == null && g.sceneValue.handle == h).ToArray();
        }
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static readonly List<(string name, Action build)> buildScenes = new List<(string, Action)>();
        internal static readonly List<int> loaded = new List<int>();
        static int active;

        /// <summary>The start registers each scene of the build in order, with the code that builds it.</summary>
        public static void RegisterScene(string name, Action build)
        {
            buildScenes.Add((name, build));
            if (active == 0) { active = buildScenes.Count; loaded.Add(active); }
        }

        internal static string NameOf(int handle) => handle > 0 && handle <= buildScenes.Count ? buildScenes[handle - 1].name : null;
        public static Scene GetActiveScene() => new Scene { handle = active };
        public static Scene GetSceneAt(int index) => index >= 0 && index < loaded.Count ? new Scene { handle = loaded[index] } : default;
        public static Scene GetSceneByName(string name) => new Scene { handle = loaded.FirstOrDefault(h => NameOf(h) == name) };

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Load(buildScenes.FindIndex(s => s.name == sceneName) + 1, mode);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Load(sceneBuildIndex + 1, mode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) { LoadScene(sceneBuildIndex, mode); return new AsyncOperation(); }
        /// <summary>
        /// Any loaded scene is unloaded here, even the last one; Unity refuses to unload the last
        /// loaded scene.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(string sceneName) { Unload(GetSceneByName(sceneName)); return new AsyncOperation(); }

        /// <summary>
        /// Runs the scene's builder within the call, so its objects exist once LoadScene returns;
        /// in Unity a load completes only in a later frame.
        /// </summary>
        static void Load(int handle, LoadSceneMode mode)
        {
            if (handle <= 0 || handle > buildScenes.Count) { Debug.LogError("Scene couldn't be loaded because it has not been added to the build settings."); return; }
            if (mode == LoadSceneMode.Single)
            {
                foreach (var g in GameObject.All.Where(g => g.transform.parent == null && !g.dontDestroy).ToArray()) Object.Destroy(g);
                loaded.Clear();
            }
            if (!loaded.Contains(handle)) loaded.Add(handle);
            if (mode == LoadSceneMode.Single) active = handle;
            int keep = active; active = handle;
            buildScenes[handle - 1].build?.Invoke();
            active = keep;
            Time.LevelLoaded();
        }

        static void Unload(Scene scene)
        {
            if (!scene.isLoaded) return;
            foreach (var g in scene.GetRootGameObjects()) Object.Destroy(g);
            loaded.Remove(scene.handle);
            if (active == scene.handle) active = loaded.FirstOrDefault();
        }
    }
}
