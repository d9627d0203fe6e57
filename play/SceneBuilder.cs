// The start's stand-in for the game's one Unity scene (and its prefabs): the objects the code
// finds or is handed, built in code with placeholder art. Each part of the scene is built in its
// own file (Scene*.cs); this file holds the order, the helpers and the objects every part uses.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Play
{
    public static partial class SceneBuilder
    {
        /// <summary>The scene's roots in activation order, and the ones the scene keeps inactive.</summary>
        static readonly List<GameObject> roots = new List<GameObject>();
        /// <summary>
        /// Roots listed here are skipped by the last step of Build, so they stay inactive until
        /// game code turns them on.
        /// </summary>
        static readonly HashSet<GameObject> inactiveRoots = new HashSet<GameObject>();

        /// <summary>
        /// Set by BuildCore, which Build runs before every other part, so the later builders can
        /// already read these references.
        /// </summary>
        public static GameProgressControll Gpc;
        public static Camera OutCamera, InCamera, UICamera;
        public static Canvas MenuCanvas, InGameCanvas;
        public static Transform PrefabRoot;

        static partial void BuildMenu();
        static partial void BuildMap();
        static partial void BuildHeroes();
        static partial void BuildEnemies();
        static partial void BuildInGame();
        static partial void BuildItems();

        public static void Build()
        {
            // Both lists are cleared so that a second boot in the same process activates only the
            // roots of the new scene.
            roots.Clear();
            inactiveRoots.Clear();
            // BuildCore must come first: it sets PrefabRoot, which Prefab needs, and Gpc and the
            // cameras that the other parts link to.
            BuildCore();
            BuildMenu();
            BuildMap();
            BuildHeroes();
            BuildEnemies();
            BuildInGame();
            BuildItems();
            // Wiring runs only after every part is built, because AutoWire fills only references
            // that are still empty and so leaves the builder's links alone.
            foreach (var r in roots) AutoWire.Fill(r);
            // PrefabRoot is made with new GameObject rather than Root, so it is not in roots and
            // has to be filled on its own.
            AutoWire.Fill(PrefabRoot.gameObject);
            // This runs after wiring so that the clips AutoWire has just cached through
            // Placeholders are registered under the audio labels as well.
            Content.RegisterPlaceholderAudio();
            // Activation comes last and follows list order, so each root wakes only after the
            // whole scene, prefabs included, has its references.
            foreach (var r in roots) if (!inactiveRoots.Contains(r)) r.SetActive(true);
        }

        // ---------------- helpers ----------------
        /// <summary>A scene root, built inactive and activated when the whole scene is wired.</summary>
        public static GameObject Root(string name, bool activeInScene = true, params Type[] components)
        {
            var go = new GameObject(name);
            // The root is deactivated before any component is added, so no script wakes before
            // Build activates the roots.
            go.SetActive(false);
            foreach (var t in components) go.AddComponent(t);
            roots.Add(go);
            if (!activeInScene) inactiveRoots.Add(go);
            return go;
        }

        /// <summary>
        /// The child keeps its own active flag, so under a root that is still inactive it stays
        /// inactive in the hierarchy along with that root.
        /// </summary>
        public static GameObject Child(GameObject parent, string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        public static GameObject UI(GameObject parent, string name, params Type[] components)
        {
            // The RectTransform is passed to the constructor, so UI components added next find it
            // already in place of the plain Transform.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        public static T UI<T>(GameObject parent, string name) where T : Component => UI(parent, name, typeof(T)).GetComponent<T>();

        /// <summary>A prefab: kept under an inactive root, cloned by the game with Instantiate.</summary>
        public static GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            // PrefabRoot must already exist, so this is only called after BuildCore; the inactive
            // parent keeps the prefab from waking.
            go.transform.SetParent(PrefabRoot, false);
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        public static Text Label(GameObject parent, string name, string text = "")
        {
            var t = UI<Text>(parent, name);
            t.text = text;
            return t;
        }

        public static Button ButtonOn(GameObject parent, string name, Action onClick)
        {
            var b = UI(parent, name, typeof(Image), typeof(Button)).GetComponent<Button>();
            // A null onClick leaves the button with no listener.
            if (onClick != null) b.onClick.AddListener(() => onClick());
            return b;
        }

        public static Animator AnimatorWith(GameObject go, params AnimationClip[] clips)
        {
            // An Animator already on the object is reused, and its controller is replaced with one
            // named after the object.
            var a = go.GetComponent<Animator>() ?? go.AddComponent<Animator>();
            a.runtimeAnimatorController = Placeholders.Controller(go.name, clips);
            return a;
        }

        public static Canvas CanvasRoot(string name, Camera camera, bool activeInScene = true)
        {
            var go = Root(name, activeInScene, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var c = go.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.worldCamera = camera;
            return c;
        }

        // ---------------- the core of the scene ----------------
        static void BuildCore()
        {
            // Prefabs is kept out of roots and is never activated by Build; DontDestroyOnLoad
            // keeps it alive across scene loads.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(prefabs);
            PrefabRoot = prefabs.transform;

            var progress = Root("ProgressController", true, typeof(GameProgressControll), typeof(GlobalSettingObj), typeof(ChapterManager),
                typeof(DifficultyManager), typeof(PlayerInput));
            Gpc = progress.GetComponent<GameProgressControll>();
            Gpc.setObj = progress.GetComponent<GlobalSettingObj>();
            Gpc.chapterManager = progress.GetComponent<ChapterManager>();
            Gpc.difficultyManager = progress.GetComponent<DifficultyManager>();
            Gpc.playerInput = progress.GetComponent<PlayerInput>();
            Gpc.playerInput.actions = new GameInput().asset;

            var managers = Root("Managers", true, typeof(AudioManager), typeof(ObjectPoolManager), typeof(UnlockDataManager),
                typeof(InputManager), typeof(AchievementManager), typeof(WeaponDataManager), typeof(WeaponModDatabase),
                typeof(HitStopController), typeof(LootManager), typeof(SteamManager));
            Gpc.audioManager = managers.GetComponent<AudioManager>();
            Child(managers, "Music");
            Child(managers, "Sound");

            Root("DontDestroy");

            OutCamera = CameraRoot("MainCamera_Out", true, new Vector3(0, 0, -10));
            // Only the out-of-game camera is active at start; the in-game camera root is listed as
            // inactive.
            InCamera = CameraRoot("MainCamera_In", false, new Vector3(0, 0, -10));
            // The UI camera is a child of the in-game camera, so it is active only when that
            // camera is.
            UICamera = Child(InCamera.gameObject, "UICamera_In", typeof(Camera)).GetComponent<Camera>();
            Gpc.mainCamera_Out = OutCamera.gameObject;
            Gpc.mainCamera_Out_Camera = OutCamera;
            Gpc.mainCamera_In = InCamera.gameObject;
            Gpc.mainCamera_In_Camera = InCamera;
            Gpc.UICamera_In_Camera = UICamera;
            Gpc.cameraInScr = InCamera.gameObject.AddComponent<Basic_Camera>();
            InCamera.gameObject.AddComponent<CameraShaker>();
            Gpc.cameraInScr.targetCamera = InCamera;

            var events = Root("EventSystem", true, typeof(EventSystem), typeof(InputSystemUIInputModule));
            events.GetComponent<InputSystemUIInputModule>().actionsAsset = Gpc.playerInput.actions;

            Gpc.outGameRoot = Root("OutGame");
            // InGame is a root kept inactive, while OutGame is active from the start.
            Gpc.inGameRoot = Root("InGame", false);
        }

        static Camera CameraRoot(string name, bool active, Vector3 position)
        {
            var go = Root(name, active, typeof(Camera));
            go.transform.position = position;
            var cam = go.GetComponent<Camera>();
            cam.orthographic = true;
            cam.orthographicSize = 10f;
            // Only an active camera gets the MainCamera tag, so at start only MainCamera_Out
            // carries it.
            if (active) go.tag = "MainCamera";
            return cam;
        }
    }
}
