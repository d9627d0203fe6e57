/*
 * Loads fonts once at startup through Addressables and publishes them as public title and body
 * font fields for each language. Awake keeps only the first instance, keeps it alive across scene
 * loads, and starts a coroutine. The coroutine requests six fonts, waits for all of them, fills
 * the slots with fallbacks, copies fonts into the remaining language slots, and then raises the
 * language-change notification. Every handle it requests is recorded so that OnDestroy can release
 * it.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using System.Collections;
using GlobalSettings;
using System.Collections.Generic;

namespace GlobalSettings
{
    public class GameSettingsLoader : MonoBehaviour
    {

        public Font legacyFontCNS_Title;
        public Font legacyFontCNT_Title;
        public Font legacyFontEN_Title;
        public Font legacyFontJP_Title;
        public Font legacyFontGE_Title;
        public Font legacyFontRU_Title;
        public Font legacyFontKR_Title;
        public Font legacyFontPT_Title;
        public Font legacyFontSP_Title;
        public Font legacyFontIT_Title;
        public Font legacyFontFR_Title;

        public Font legacyFontCNS_Body;
        public Font legacyFontCNT_Body;
        public Font legacyFontEN_Body;
        public Font legacyFontJP_Body;
        public Font legacyFontGE_Body;
        public Font legacyFontRU_Body;
        public Font legacyFontKR_Body;
        public Font legacyFontPT_Body;
        public Font legacyFontSP_Body;
        public Font legacyFontIT_Body;
        public Font legacyFontFR_Body;

        /// <summary>
        /// Every requested handle is kept here for the object's lifetime, which keeps the loaded
        /// Font assets in memory. Each call to LoadAllFontsAsync adds six entries.
        /// </summary>
        private readonly List<AsyncOperationHandle> _loadedAssetHandles = new List<AsyncOperationHandle>();

        public static GameSettingsLoader Instance { get; private set; }

        private void Awake()
        {
            // A duplicate instance destroys its whole game object and returns before any load
            // starts. Its OnDestroy then runs over an empty list and releases nothing.
            if (Instance != null && Instance != this) { Destroy(this.gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(this.gameObject);
            Debug.Log("GameSettingsLoader Awake: 字体加载器已初始化，准备开始加载字体。");
            // The coroutine runs on this object, so it stops if the object is destroyed partway
            // through loading.
            StartCoroutine(LoadAllFontsAsync());
        }

        public IEnumerator LoadAllFontsAsync()
        {
            Debug.Log("GameSettingsLoader: 开始异步加载所有字体 (区分标题/正文)...");

            string path_CNS_Title = "Assets/_GameAssets/Fonts/zwzt4.ttf";
            string path_CNS_Body = "Assets/_GameAssets/Fonts/zwzt2.ttf";

            string path_CNT_Title = "Assets/_GameAssets/Fonts/jf-openhuninn-2.1.ttf";
            string path_CNT_Body = "Assets/_GameAssets/Fonts/jf-openhuninn-2.0.ttf";

            string pathEN_T = "Assets/_GameAssets/Fonts/Bangers-Regular.ttf";
            string pathEN_Body = "Assets/_GameAssets/Fonts/Anton-Regular.ttf";

            // 1. 向 Addressables 请求所有需要的字体资源 (这时候还是后台请求，不会阻塞游戏画面)
            var opCNS_T = Addressables.LoadAssetAsync<Font>(path_CNS_Title);
            // The path strings are used as Addressables keys, so they must match the addresses of
            // the assets exactly.
            var opCNS_B = Addressables.LoadAssetAsync<Font>(path_CNS_Body);
            var opCNT_T = Addressables.LoadAssetAsync<Font>(path_CNT_Title);
            var opCNT_B = Addressables.LoadAssetAsync<Font>(path_CNT_Body);
            var opEN_T = Addressables.LoadAssetAsync<Font>(pathEN_T);
            var opEN_B = Addressables.LoadAssetAsync<Font>(pathEN_Body);

            _loadedAssetHandles.Add(opCNS_T); _loadedAssetHandles.Add(opCNS_B);
            _loadedAssetHandles.Add(opCNT_T); _loadedAssetHandles.Add(opCNT_B);
            _loadedAssetHandles.Add(opEN_T); _loadedAssetHandles.Add(opEN_B);

            // 2. 等待所有资源加载完毕
            yield return opCNS_T;
            // All six requests are already running. Yielding on them one after another waits about
            // as long as the slowest load, not the sum of all six.
            yield return opCNS_B;
            yield return opCNT_T;
            yield return opCNT_B;
            yield return opEN_T;
            yield return opEN_B;

            // 3. 将真正的 Unity Font 对象赋值给对应的插槽
            if (opCNS_T.Status == AsyncOperationStatus.Succeeded) legacyFontCNS_Title = opCNS_T.Result;
            // The simplified Chinese slots have no fallback. If a load fails, the field keeps its
            // previous value, which may be an inspector-assigned font or null.
            if (opCNS_B.Status == AsyncOperationStatus.Succeeded) legacyFontCNS_Body = opCNS_B.Result;

            // If the traditional Chinese title font fails to load, it uses whatever the simplified
            // Chinese title slot holds at this point.
            if (opCNT_T.Status == AsyncOperationStatus.Succeeded) legacyFontCNT_Title = opCNT_T.Result;
            else legacyFontCNT_Title = legacyFontCNS_Title; // 兜底

            if (opCNT_B.Status == AsyncOperationStatus.Succeeded) legacyFontCNT_Body = opCNT_B.Result;
            else legacyFontCNT_Body = legacyFontCNS_Body; // 兜底

            // A failed English load is only logged. The field keeps its old value, and that value
            // spreads to the seven languages copied below.
            if (opEN_T.Status == AsyncOperationStatus.Succeeded) legacyFontEN_Title = opEN_T.Result;
            else Debug.LogError("加载失败: " + pathEN_T);

            if (opEN_B.Status == AsyncOperationStatus.Succeeded) legacyFontEN_Body = opEN_B.Result;
            else Debug.LogError("加载失败: " + pathEN_Body);

            // This runs after the traditional Chinese fallback, so Japanese can end up with the
            // simplified Chinese font.
            legacyFontJP_Title = legacyFontCNT_Title;
            legacyFontJP_Body = legacyFontCNT_Body;

            // 其余语言统一映射到英文字体兜底
            legacyFontGE_Title = legacyFontRU_Title = legacyFontKR_Title = legacyFontPT_Title = legacyFontSP_Title = legacyFontIT_Title = legacyFontFR_Title = legacyFontEN_Title;
            legacyFontGE_Body = legacyFontRU_Body = legacyFontKR_Body = legacyFontPT_Body = legacyFontSP_Body = legacyFontIT_Body = legacyFontFR_Body = legacyFontEN_Body;

            // 4. 字体全部下载并赋值完毕后，触发游戏切换语言的事件
            GamePlaySettings.TriggerLanguageChange();
            Debug.Log("GameSettingsLoader: 字体加载及跨语言映射完成！");
        }

        private void OnDestroy()
        {
            Debug.Log("GameSettingsLoader: 释放已加载的字体资源...");
            // Releasing a handle lets Addressables unload the font, so the Font fields may then
            // point to unloaded assets.
            foreach (var handle in _loadedAssetHandles) { if (handle.IsValid()) Addressables.Release(handle); }
            _loadedAssetHandles.Clear();
        }
    }
}
