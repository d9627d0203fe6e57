// The start's placeholder art: blank sprites, silent clips, animation clips with a length and the
// controllers built from them, materials and fonts. Nothing is drawn or heard; the game reads
// only names, sizes and lengths, which these carry.
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace Play
{
    public static class Placeholders
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        static T Cached<T>(string name, System.Func<T> make) where T : Object
        {
            string key = typeof(T).Name + ":" + name;
            if (cache.TryGetValue(key, out var o) && o != null) return (T)o;
            var made = make();
            made.name = name;
            cache[key] = made;
            return made;
        }

        public static Sprite Sprite(string name) => Cached(name, () =>
            UnityEngine.Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f));

        public static AudioClip Clip(string name, float seconds = 1f) => Cached(name, () =>
            AudioClip.Create(name, Mathf.Max(1, (int)(seconds * 44100)), 1, 44100, false));

        public static AnimationClip Anim(string name, float seconds = 0.5f, bool loop = false) => Cached(name, () =>
            new AnimationClip { length = seconds, isLooping = loop });

        /// <summary>A controller whose states are the clips given (the first is the default state).</summary>
        public static RuntimeAnimatorController Controller(string name, params AnimationClip[] clips)
            => new RuntimeAnimatorController(name, clips);

        public static Material Material(string name) => Cached(name, () => new Material(Shader.Find("Sprites/Default")));
        public static Font Font(string name) => Cached(name, () => new Font());
        public static TMP_FontAsset TmpFont(string name) => Cached(name, () => ScriptableObject.CreateInstance<TMP_FontAsset>());

        /// <summary>Adds an event to a clip: the named method is called on the animator's object at that time.</summary>
        public static AnimationClip WithEvent(this AnimationClip clip, float time, string function, int intParameter = 0)
        {
            clip.AddEvent(new AnimationEvent { time = time, functionName = function, intParameter = intParameter });
            return clip;
        }

        public static IEnumerable<T> All<T>() where T : Object
        {
            foreach (var o in cache.Values) if (o is T t && t != null) yield return t;
        }

        public static void Reset() => cache.Clear();
    }
}
