// The start's host part: what the Unity player does before and around the game's code. It
// registers the content (placeholder assets under their addresses and labels), runs the
// [RuntimeInitializeOnLoadMethod] methods, loads the one scene built in code, and drives frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Play
{
    public static class Host
    {
        public const string SceneName = "Main";
        static bool sceneRegistered;

        /// <summary>Starts the game as the player does: content, BeforeSceneLoad, the scene, AfterSceneLoad.</summary>
        public static void Boot()
        {
            TakeInitialStatics();
            Physics2D.gravity = Vector2.zero;
            Content.Register();
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
            if (!sceneRegistered) { SceneManager.RegisterScene(SceneName, SceneBuilder.Build); sceneRegistered = true; }
            SceneManager.LoadScene(SceneName);
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>A fresh player for the next boot (tests): every object, clock and registry cleared.</summary>
        public static void Shutdown()
        {
            EngineLoop.Reset();
            ResetStatics();
        }

        static void RunInitializers(RuntimeInitializeLoadType when)
        {
            foreach (var m in typeof(GameProgressControll).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == when))
                m.Invoke(null, null);
        }

        /// <summary>The game's static fields as a new process has them, taken before the first boot.</summary>
        static List<(FieldInfo field, object value)> initialStatics;

        static IEnumerable<FieldInfo> GameStatics()
        {
            foreach (var t in typeof(GameProgressControll).Assembly.GetTypes())
            {
                if (t.IsGenericTypeDefinition) continue;
                foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsLiteral) yield return f;
            }
        }

        static void TakeInitialStatics()
        {
            if (initialStatics != null) return;
            initialStatics = new List<(FieldInfo, object)>();
            foreach (var f in GameStatics())
            {
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(f.DeclaringType.TypeHandle);
                initialStatics.Add((f, Copy(f.GetValue(null))));
            }
        }

        /// <summary>
        /// A new player process starts with the game's static fields at their initial values; the
        /// tests boot several times in one process, so the statics are set back to those values
        /// (collections refilled with what they held at the start).
        /// </summary>
        static void ResetStatics()
        {
            if (initialStatics == null) return;
            foreach (var (f, value) in initialStatics)
            {
                if (!f.IsInitOnly) { f.SetValue(null, Copy(value)); continue; }
                var current = f.GetValue(null);
                if (current is IDictionary d && value is IDictionary dv) { d.Clear(); foreach (DictionaryEntry e in dv) d.Add(e.Key, e.Value); }
                else if (current is Array a && value is Array av) Array.Copy(av, a, av.Length);
                else if (current is IList l && value is IList lv) { l.Clear(); foreach (var e in lv) l.Add(e); }
                else if (current != null && IsSet(current.GetType())) { current.GetType().GetMethod("Clear").Invoke(current, null); foreach (var e in (IEnumerable)value) current.GetType().GetMethod("Add").Invoke(current, new[] { e }); }
            }
        }

        static bool IsSet(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>);

        /// <summary>A fresh collection with the same elements; any other value as it is.</summary>
        static object Copy(object value)
        {
            if (value == null || value is string || value is Array) return value is Array a ? a.Clone() : value;
            var t = value.GetType();
            if (!(value is IEnumerable) || t.GetConstructor(Type.EmptyTypes) == null) return value;
            var copy = Activator.CreateInstance(t);
            if (value is IDictionary dv) foreach (DictionaryEntry e in dv) ((IDictionary)copy).Add(e.Key, e.Value);
            else if (value is IList lv) foreach (var e in lv) ((IList)copy).Add(e);
            else if (IsSet(t) || t.GetMethod("Add") != null && t.GetMethod("Add").GetParameters().Length == 1)
                foreach (var e in (IEnumerable)value) t.GetMethod("Add").Invoke(copy, new[] { e });
            else return value;
            return copy;
        }
    }
}
