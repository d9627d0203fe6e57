// The start's stand-in for what a Unity scene file holds for each script: the references set in
// the editor. After the scene builder has made the objects and set the links between the game's
// own parts, the references still empty get what the editor would have given: placeholder art
// and sound named after the field, the script's Animator, a child UI element of the field's type,
// an (inactive) child for a plain GameObject or Transform field. Prefabs, data assets and links
// to the game's own scripts are the builder's, never filled here.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Play
{
    public static class AutoWire
    {
        static readonly Assembly game = typeof(GameProgressControll).Assembly;

        static readonly HashSet<Type> uiTypes = new HashSet<Type>
        {
            typeof(Text), typeof(Image), typeof(RawImage), typeof(TMP_Text), typeof(TextMeshProUGUI), typeof(Button),
            typeof(Toggle), typeof(Slider), typeof(Scrollbar), typeof(Dropdown), typeof(TMP_Dropdown), typeof(ScrollRect),
            typeof(CanvasGroup), typeof(RectTransform), typeof(LayoutElement), typeof(VerticalLayoutGroup),
            typeof(HorizontalLayoutGroup), typeof(GridLayoutGroup),
        };

        /// <summary>Fills every script under root, inactive ones too.</summary>
        public static void Fill(GameObject root)
        {
            foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb.GetType().Assembly == game) Fill(mb);
        }

        public static void Fill(MonoBehaviour c)
        {
            for (Type t = c.GetType(); t != null && t.Assembly == game; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!(f.IsPublic || f.IsDefined(typeof(SerializeField), false)) || f.IsNotSerialized) continue;
                    if (!typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType)) continue;
                    var current = f.GetValue(c) as UnityEngine.Object;
                    if (current != null) continue;
                    var made = Make(c, f.FieldType, f.Name);
                    if (made != null) f.SetValue(c, made);
                }
        }

        static UnityEngine.Object Make(MonoBehaviour c, Type type, string name)
        {
            if (type == typeof(AudioClip)) return Placeholders.Clip(name);
            if (type == typeof(Sprite)) return Placeholders.Sprite(name);
            if (type == typeof(AnimationClip)) return Placeholders.Anim(name);
            if (type == typeof(Material)) return Placeholders.Material(name);
            if (type == typeof(Font)) return Placeholders.Font(name);
            if (type == typeof(TMP_FontAsset)) return Placeholders.TmpFont(name);
            if (type == typeof(Animator)) return c.GetComponent<Animator>() ?? AnimatorFor(c);
            if (type == typeof(AudioSource)) return Child(c, name, false, true).AddComponent<AudioSource>();
            if (type == typeof(UnityEngine.Audio.AudioMixer)) return new UnityEngine.Audio.AudioMixer { name = name };
            if (type == typeof(UnityEngine.Audio.AudioMixerGroup)) return new UnityEngine.Audio.AudioMixerGroup { name = name };
            if (uiTypes.Contains(type)) return Child(c, name, true).AddComponent(type == typeof(TMP_Text) ? typeof(TextMeshProUGUI) : type);
            if (type == typeof(Transform)) return Child(c, name, false).transform;
            if (type == typeof(GameObject)) return Child(c, name, false);
            return null;
        }

        /// <summary>An Animator on the script's object whose states are the script's AnimationClip fields.</summary>
        static Animator AnimatorFor(MonoBehaviour c)
        {
            var clips = new List<AnimationClip>();
            foreach (var f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (f.FieldType == typeof(AnimationClip))
                {
                    var clip = f.GetValue(c) as AnimationClip ?? Placeholders.Anim(f.Name);
                    f.SetValue(c, clip);
                    clips.Add(clip);
                }
            var a = c.gameObject.AddComponent<Animator>();
            a.runtimeAnimatorController = Placeholders.Controller(c.name, clips.ToArray());
            return a;
        }

        static GameObject Child(MonoBehaviour c, string name, bool ui, bool active = false)
        {
            var go = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            go.transform.SetParent(c.transform, false);
            if (!ui && !active) go.SetActive(false);
            return go;
        }
    }
}
