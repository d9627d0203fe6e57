// The start's stand-in for the game's built content: the assets the code loads by address and
// label through Addressables (fonts, sounds, the tables' SOAddress assets), registered as the
// Addressables build would have them. Each part of the content lives in its own file.
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Play
{
    public static partial class Content
    {
        static partial void RegisterMenu();
        static partial void RegisterHeroes();
        static partial void RegisterWorld();
        static partial void RegisterItems();

        public static void Register()
        {
            foreach (var path in new[] { "zwzt4.ttf", "zwzt2.ttf", "jf-openhuninn-2.1.ttf", "jf-openhuninn-2.0.ttf", "Bangers-Regular.ttf", "Anton-Regular.ttf" })
                Add("Assets/_GameAssets/Fonts/" + path, Placeholders.Font(path));
            RegisterMenu();
            RegisterHeroes();
            RegisterWorld();
            RegisterItems();
        }

        /// <summary>An asset under its address, also in the "AllAssets" label the boot preloads.</summary>
        public static void Add(string address, Object asset, params string[] labels)
        {
            var all = new string[labels.Length + 1];
            labels.CopyTo(all, 0);
            all[labels.Length] = "AllAssets";
            Addressables.Register(address, asset, all);
        }

        /// <summary>Every sound of the scene, by its name, in the "Sound" and "Music" labels AudioManager loads.</summary>
        public static void RegisterPlaceholderAudio()
        {
            foreach (var clip in Placeholders.All<AudioClip>()) Add(clip.name, clip, "Sound", "Music");
        }
    }
}
