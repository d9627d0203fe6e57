/*
 * Boots the game and moves it between the main menu and a run, and is the one object that other
 * code reaches through Instance or GlobalSettings.GamePlaySettings.gameProgressScr. Awake keeps
 * the first instance alive across scenes and starts a coroutine. That coroutine loads every asset
 * labelled "AllAssets" into a static dictionary keyed by asset name, initialises the menu UI and
 * map grid, then waits for mapDone. Entering a run goes goInGameSet or GoTutorial, then
 * DelayedAction_InGame, then ChangeToInGame. Leaving goes InGameToMenu, then
 * DelayedAction_OutGame, then ChangeToOutGame. The int state tracks which side the game is on: 0
 * outside a run, 1 inside.
 */
using Pathfinding;
using Steamworks;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

/// <summary>
/// Holds scene references, shared prefabs, icons and audio clips set in the Inspector, and the flow
/// that switches the camera, root objects and heroes when a run starts or ends.
/// </summary>
public class GameProgressControll : MonoBehaviour
{

    #region 全局进度

    //Demo标签的开始
    [Tooltip("是DEMO版本")]
    public bool isDemo;

    /// <summary>
    /// Decides the hero-select rules in goInGameSet: when true only selectHeroP1 is required, and
    /// when false a second pick for selectHeroP2 is requested after the first.
    /// </summary>
    public bool isSinglePlayer;

    //Demo标签的结束

    AsyncOperationHandle loadHandle;

    //是首选项的脚本
    [Tooltip("语音首选项脚本")] public FirstLanguageManager firstLanguageManager;

    /// <summary>
    /// Set to 0 by ChangeToOutGame and to 1 by goInGameSet and Restart; goInGameSet checks it to
    /// decide whether a run may be (re)started.
    /// </summary>
    [Tooltip("当前状态:0局外，1局内")] public int state;

    [Tooltip("音频总控")] public AudioManager audioManager;

    public UnityEngine.InputSystem.PlayerInput playerInput;

    #endregion

    #region 镜头设置

    [Tooltip("局外主摄像机")] public GameObject mainCamera_Out;
    public Camera mainCamera_Out_Camera;

    [Tooltip("局内主摄像机")] public GameObject mainCamera_In;
    public Camera mainCamera_In_Camera;

    public Basic_Camera cameraInScr;

    [Tooltip("局内UI摄像机")] public Camera UICamera_In_Camera;

    #endregion

    #region 局外管理器

    [Tooltip("主界面画布")] public Canvas MenuCanvas;

    public OutGameUIMng outUIMng;

    [Tooltip("按键监听")] public GlobalListener globalListener;
    #endregion

    #region 局内管理器

    #region （进入局内）

    [Header("进入局内")] [Tooltip("配置管理器")] public GlobalSettingObj setObj;

    [Tooltip("局外的设定管理器")] public OptionManager optionManager;

    [Tooltip("局内事件管理")] public InGameEvents inGameEvents;

    [Tooltip("当前模式")] public int currentMode;

    [Tooltip("教程管理")] public TutorialManager tutorialMng;

    #endregion

    #region （切换时）

    [Tooltip("章节管理器")] public ChapterManager chapterManager;

    [Tooltip("难度管理器")] public DifficultyManager difficultyManager;

    [Tooltip("变异刷新管理器")] public UpgradeManager upgradeManager;
    #endregion

    #region 进入切换

    [Tooltip("局外根对象")] public GameObject outGameRoot;

    [Tooltip("局内根对象")] public GameObject inGameRoot;
    #endregion

    #endregion

    #region 地图生成器

    [Tooltip("局内地图生成器")] public MapCreator mapCreator;

    #endregion

    #region 选人界面

    #region 进入英雄选择界面

    [Tooltip("主界面根对象")] public GameObject mainMenuRoot;

    [Space]
    [Header("进入英雄选择界面")]
    [Tooltip("英雄物体列表")] public GameObject[] selectHeroList;
    [Header("双人选人管理")]
    public GameObject selectHeroP1;
    public GameObject selectHeroP2;
    /// <summary>
    /// Checked by GoTutorial, which continues only when this is non-null; the per-player picks are
    /// in selectHeroP1 and selectHeroP2.
    /// </summary>
    public GameObject selectHero; //全局已选择的英雄

    [Tooltip("英雄实体待命根节点")] public Transform heroListRoot; //1P的待命节点
    /// <summary>
    /// Indexed by a hero's heroID in QuitInGame, so every heroID in use must be a valid index here.
    /// </summary>
    [Tooltip("英雄待命根节点")] public Transform[] heroRoot; //1P的待命物体

    [Tooltip("英雄选择界面根对象")] public GameObject heroSelectRoot;

    #endregion

    #region 返回主菜单时

    #endregion

    #endregion

    #region 载入界面

    [Space]
    [Header("载入界面参数")]
    [Tooltip("载入界面根节点")] public GameObject loadingRoot;

    [Tooltip("载入界面动画器")] public MenuAnimaController loadingAnimator;

    [Tooltip("载入界面滚动条")] public Scrollbar loadingBar;

    public LoadingShaderEventProxy artLoadingScr;

    [Tooltip("载入条总长")] public float toLoadTotal;

    [Tooltip("载入当前进度")] public float toLoadCurrent;

    [Tooltip("载入文本")] public Text loadText;

    #endregion

    #region 音乐音频

    [Space]
    [Header("音乐音效")]
    [Tooltip("背景音乐")] public AudioClip backgroundMusic;

    [Tooltip("入场爆炸音")] public AudioClip introBomb;

    [Tooltip("英雄选择音乐")] public AudioClip heroMusic;
    [Tooltip("商店音乐")] public AudioClip storeMusic;
    [Tooltip("UI进入音效")] public AudioClip uiMove;

    [Tooltip("UI点击音效")] public AudioClip uiClick;

    [Tooltip("进入战斗音效")] public AudioClip buttonGo;

    [Tooltip("加载进入")] public AudioClip changInAudio;

    [Tooltip("加载进入")] public AudioClip negativeAudio;

    [Tooltip("加载出现")] public AudioClip changOutAudio;

    //全局音效列表-战役
    public AudioClip[] missAudio;

    //全局音效列表-战役
    public AudioClip reviveAudio;

    //全局音效列表-战役
    public AudioClip beatBackAudio;

    //全局音效列表-战役
    public AudioClip coinGetAudio;
    #endregion

    /// <summary>
    /// PreloadAllGameAssets stops polling the load when this becomes true and, after a successful
    /// load, waits for it before hiding the loading screen.
    /// </summary>
    public bool mapDone;

    private int _currentMapImageIndex;

    /// <summary>
    /// Assigned in Awake to the first instance; later copies destroy themselves, so this keeps
    /// pointing at the surviving object.
    /// </summary>
    public static GameProgressControll Instance { get; private set; }

    #region 全局预制体

    #region buff类预制体

    [Space]
    [Header("全局预制体管理")]
    [Tooltip("无特效无敌BUFF")] public GameObject invicibleNoEffect;

    [Tooltip("火焰buff")] public GameObject burnBuff;

    public Sprite burnIcon;

    [Tooltip("冰冻buff")] public GameObject iceBuff;

    public GameObject icefrozenBuff;

    public Sprite iceIcon;

    [Tooltip("闪电buff")] public GameObject lightBuff;

    public Sprite lightIcon;

    [Tooltip("辐射buff")] public GameObject nucBuff;

    public Sprite nucIcon;

    public Sprite windIcon;

    public Sprite normalIcon;

    [Tooltip("持续推力(风力)buff")] public GameObject forceBuff;

    [Tooltip("升级Buff(特效)")] public GameObject lvUpBuff;

    #endregion

    #region 产出实体模版

    [Header("产出实体模版")]
    //通用遗物模板
    public GameObject relicPrefab;

    //通用武器模板
    public GameObject weaponPrefab;

    //通用模组模板
    public GameObject modPrefab;

    public GameObject itemContainerPrefab;

    [Tooltip("颜色面板")] public Sprite redPanel;
    public Sprite greenPanel;
    public Sprite bluePanel;

    [Tooltip("颜色图标")] public Sprite redWindow;
    public Sprite greenWindow;
    public Sprite blueWindow;

    #endregion

    #endregion

    #region 主加载
    //进度文件
    void Awake()
    {
        //先创建一个单例再刷新进度
        if (Instance == null)
        {
            Instance = this;
            // The surviving instance and its whole GameObject persist across scene loads, so the
            // static dictionary and the load handle stay in use.
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            // Destroying the duplicate also runs its OnDestroy, which skips cleanup because
            // Instance is not that object, so the shared assets survive.
            Destroy(gameObject);
            return;
        }

        //开启异步

        mapDone = false;
        // Preloading runs as a coroutine so the loading bar can update each frame while
        // Addressables loads in the background.
        StartCoroutine(PreloadAllGameAssets());

        UnityEngine.Physics2D.queriesStartInColliders = true;
        // Turns off the default Unity logger, so the Debug.Log, LogWarning and LogError calls in
        // this class produce no output from here on.
        Debug.unityLogger.logEnabled = false;
    }

    public IEnumerator LoadMusic()
    {
        // 确保 AudioManager 单例就绪
        if (AudioManager.Instance != null)
        {
            // 调用新的预加载接口
            AudioManager.Instance.PreloadBGM(backgroundMusic.name);

            Debug.Log("加载初始音乐");
        }
        // The wait comes after the preload request; the request itself is only made when the
        // AudioManager singleton exists, and it uses the clip's name as the key.
        yield return PausableCoroutine.WaitForSeconds(0.1f);
    }
    #endregion


    #region 一次性加载
    /// <summary>
    /// Static, so it is shared across instances and reachable from the static GetPreloadedAsset; it
    /// is keyed only by asset name, without type or path.
    /// </summary>
    private static Dictionary<string, Object> preloadedResources = new Dictionary<string, Object>();

    private IEnumerator PreloadAllGameAssets()
    {
        Debug.Log("### 开始一次性预加载所有游戏资源... ###");

        // 1. 显示加载界面
        loadingRoot.SetActive(true);
        loadingBar.size = 0f;
        loadText.text = "Loading Game Assets...";

        // 2. 启动加载任务 (使用新的单一加载方法)
        loadHandle = Addressables.LoadAssetsAsync<Object>("AllAssets", asset =>
        {
            // 这个回调会在每个资源被加载出来时触发
            // 我们将它加入到我们的总字典中
            if (asset != null && !preloadedResources.ContainsKey(asset.name))
            {
                // The first asset loaded under a given name is kept and later ones with the same
                // name are skipped. For example, if a Sprite and an AudioClip are both named "Hit"
                // and the Sprite arrives first, GetPreloadedAsset<AudioClip>("Hit") returns null
                // with a warning.
                preloadedResources.Add(asset.name, asset);
            }
        });

        // 3. 等待加载完成并更新进度条
        while (!loadHandle.IsDone && !mapDone)
        {
            // PercentComplete runs from 0 to 1, which matches the scrollbar size range; the text
            // shows it rounded, e.g. 0.456 becomes "Loading... 46%".
            loadingBar.size = loadHandle.PercentComplete;
            loadText.text = $"Loading... {Mathf.RoundToInt(loadHandle.PercentComplete * 100)}%";
            yield return null;
        }

        // 4. 加载完成后处理
        if (loadHandle.Status == AsyncOperationStatus.Succeeded)
        {
            Debug.Log($"### 所有资源预加载完毕！总共加载了 {preloadedResources.Count} 个资源。 ###");
            loadText.text = "Load Complete!";
            loadingBar.size = 1f;

            // Menu UI and map grid setup happen only after a successful load, because the
            // preloaded assets must already be in the dictionary.
            InitializeGame();
            MapManager.Instance.InitializeGrid();

            yield return PausableCoroutine.WaitForSeconds(0.5f);
            // Keeps the loading screen up until the map side reports completion; language setup
            // and music loading start only after that.
            yield return new WaitUntil(() => mapDone == true);

            // 隐藏加载UI，初始化游戏
            loadingRoot.SetActive(false);
            firstLanguageManager.GameStart();
            StartCoroutine(LoadMusic());
        }
        else
        {
            // On failure the loading screen stays visible with "Error!" and none of the
            // initialisation above runs.
            Debug.LogError($"加载 'AllAssets' 标签的资源失败: {loadHandle.OperationException}");
            loadText.text = "Error!";
        }
    }
    /// <summary>
    /// Looks up an asset by the name it was stored under in PreloadAllGameAssets. It returns null
    /// both when the name is absent and when the stored object is not of type T, so callers must
    /// handle null.
    /// </summary>
    public static T GetPreloadedAsset<T>(string assetName) where T : Object
    {
        if (preloadedResources.TryGetValue(assetName, out Object asset))
        {
            if (asset is T castedAsset)
            {
                return castedAsset;
            }
            Debug.LogWarning($"资源 '{assetName}' 找到了，但类型不是 {typeof(T)}，而是 {asset.GetType()}。");
        }
        else
        {
            Debug.LogError($"预加载的资源中未找到名为 '{assetName}' 的资源！请检查：1.拼写是否正确 2.该资源是否已标记为可寻址 3.是否已打了'AllAssets'标签。");
        }
        return null;
    }
    void OnDestroy()
    {
        // Only the registered instance releases the Addressables handle and clears the shared
        // dictionary; a destroyed duplicate leaves both alone.
        if (Instance == this)
        {
            Debug.Log("### GameProgressControll 销毁：释放所有预加载资源 ###");
            if (loadHandle.IsValid())
            {
                Addressables.Release(loadHandle);
            }
            // 清空静态字典
            preloadedResources.Clear();
        }
    }
    public void DeletePlayerSave()
    {
        GlobalSettings.GamePlaySettings.DeletePlayerSave();
    }
    private void InitializeGame()
    {
        Debug.Log("游戏初始化...");
        optionManager.InitializeUI();
        // The input system is pointed at the menu camera, because the game starts outside a run.
        playerInput.camera = mainCamera_Out_Camera;
    }
    #endregion


    #region 动画逻辑

    public void PlayUIMove()
    {
        // 添加空值检查
        if (AudioManager.Instance == null) return;

        if (uiMove == null) return;
        // Does nothing when the AudioManager singleton or the clip is missing; the clip is played
        // by its name at half volume.
        AudioManager.Instance.PlaySFX(uiMove.name, 0.5f); // 移动音效小声点
    }
    public void PlayUIClick()
    {
        // 添加空值检查
        if (AudioManager.Instance == null) return;

        if (uiClick == null) return;
        AudioManager.Instance.PlaySFX(uiClick.name, 1f);
    }

    //回到主界面
    public void InGameToMenu()
    {
        // Time scale is reset first so that a game left paused (time scale 0) does not freeze the
        // scaled-time work that follows.
        Time.timeScale = 1;
        if (inGameEvents != null)
        {
            inGameEvents.isGameOver = false;
            inGameEvents.isGameCompleted = false;
            inGameEvents.GameOverMenu.SetActive(false);
        }

        chapterManager.currentStage = 0;
        // QuitInGame returns the heroes to the selection roster and resets tutorial, map and event
        // state before the menu transition starts.
        QuitInGame();

        loadingAnimator.ShowIn();
        AudioManager.Instance.PlaySFX(changInAudio.name);
        //重置暂停按钮

        if (inGameEvents != null && inGameEvents.isPause)
        {
            // Clears an active in-run pause before leaving, so the menu does not open in a paused
            // state.
            inGameEvents.ForcePauseBack();
        }

        // DelayedAction_OutGame clears the map, waits 0.4 s for the loading animation, then calls
        // ChangeToOutGame.
        StartCoroutine(DelayedAction_OutGame());

        AudioManager.Instance.StopBGM(0.25f);
    }

    public void SetVolume()
    {
        // 从存档获取数据时总是提供一个默认值
        string musicVolumeString = GlobalSettings.GamePlaySettings.GetSettingValue("music");
        // 关键：使用 float.TryParse 进行安全的类型转换
        float musicVolumeFloat = 0.8f; // 设置一个默认值
        // On a failed parse TryParse writes 0 to the out variable, so the 0.8 default must be
        // reassigned. For example, a stored value of "abc" ends as 0.8 rather than 0.
        if (!float.TryParse(musicVolumeString, out musicVolumeFloat))
        {
            Debug.LogWarning($"音乐音量值 '{musicVolumeString}' 无效，使用默认值 0.8。");
            musicVolumeFloat = 0.8f;
        }
        string soundVolumeString = GlobalSettings.GamePlaySettings.GetSettingValue("sound");
        // 关键：使用 float.TryParse 进行安全的类型转换
        float soundVolumeFloat = 0.8f; // 设置一个默认值
        if (!float.TryParse(soundVolumeString, out soundVolumeFloat))
        {
            Debug.LogWarning($"音效音量值 '{soundVolumeString}' 无效，使用默认值 0.8。");
            soundVolumeFloat = 0.8f;
        }

        Debug.Log("设置UI初始化完成！");
        SetMusicVolume(musicVolumeFloat);
        SetSoundVolume(soundVolumeFloat);
    }


    public void clearHeroSelcet()
    {
        selectHeroP1 = null;
        selectHeroP2 = null;
    }


    /// <summary>
    /// Opens the hero-select screen, unless player 1 already has a hero; first-time players
    /// (setting "beginner" equal to "0") are sent to the tutorial instead.
    /// </summary>
    public void goHeroSelect()
    {
        //如果单人已经有英雄选择就不用继续进入英雄选择
        if (selectHeroP1 != null)
        {
            return;
        }

        if (GlobalSettings.GamePlaySettings.GetSettingValue("beginner") == "0")
        {
            GoTutorial();
            return;
        }

        //动画触发

        globalListener.menuAnimaCtl.ShowOut();
        globalListener.heroHomeAnimaCtl.ShowIn();
    }


    /// <summary>
    /// Switches rendering back to the menu camera: the in-run camera object is disabled, and the
    /// menu camera is tagged so Camera.main resolves to it. It is then stored in the global
    /// settings, and the loading animator is refreshed against it before the loading screen plays
    /// out.
    /// </summary>
    public void SetNewMainCamera()
    {
        // 禁用旧的主摄像机
        mainCamera_In.SetActive(false);

        Debug.Log($"已禁用局内摄像机{mainCamera_In}");

        // 激活新的主摄像机
        mainCamera_Out.SetActive(true);
        Camera camera = mainCamera_Out_Camera;
        // 将新摄像机设置为主摄像机
        camera.tag = "MainCamera";
        camera.enabled = true;

        //赋值
        GlobalSettings.GamePlaySettings.camera = camera;
        GlobalSettings.GamePlaySettings.gameProgressScr.loadingAnimator.FreshCamera();

        //开始动画和音效
        loadingAnimator.ShowOut();
        AudioManager.Instance.PlaySFX(GlobalSettings.GamePlaySettings.gameProgressScr.changOutAudio.name);


        globalListener.menuAnimaCtl.ShowIn();

        // Input is pointed at the same camera so that pointer input is read through the menu
        // camera.
        playerInput.camera = GlobalSettings.GamePlaySettings.camera;
    }

    /// <summary>
    /// Picks the loading-screen picture for the current stage from the active chapter's map images,
    /// falling back to the base-camp chapter data when the map creator has none. The index wraps
    /// with modulo so stages past the end reuse images. For example, stage 5 with 3 images shows
    /// image 2; an empty or null image array leaves the current picture unchanged.
    /// </summary>
    public void UpdateLoadingArtSprite()
    {
        // 获取必要的引用
        var chapterManager = GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager;
        var mapCreator = GlobalSettings.GamePlaySettings.mapScr;

        // --- 核心逻辑：确保数据源的正确性 ---
        // 检查地图生成器当前使用的数据是否正确
        if (mapCreator.chapterData == null)
        {
            mapCreator.chapterData = chapterManager.baseCampData;
        }

        // 从正确的数据源中获取地图图片数组
        Sprite[] mapImages = mapCreator.chapterData.envirData.mapImage;

        if (mapImages == null || mapImages.Length == 0)
        {
            return;
        }

        // --- 使用最稳健的 currentStage 来计算索引 ---
        // 关键：加入取模运算，防止数组越界，让资源可以循环使用
        int safeImageIndex = chapterManager.currentStage % mapImages.Length;

        // 更新加载界面图片
        artLoadingScr.loadDrawImage.sprite = mapImages[safeImageIndex];
    }



    /// <summary>
    /// Tears down run state without changing roots or cameras, and is shared by leaving to the menu
    /// and by starting a new run. It resets the tutorial step to -1, the tutorial progress to 0 and
    /// the hero pick counter to 1, then parks each present hero.
    /// </summary>
    public void QuitInGame()
    {
        Debug.Log("回到主界面1");
        Time.timeScale = 1;

        GlobalSettings.GamePlaySettings.gameProgressScr.tutorialMng.currentStepIndex = -1;
        GlobalSettings.GamePlaySettings.gameProgressScr.tutorialMng.speakText.text = "";
        GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.tutorialProgressIndex = 0;
        nowChooseHeroInt = 1;

        //把英雄挪回左边
        if (mapCreator.heroP1 != null)
        {
            mapCreator.hero1Scr = mapCreator.heroP1.GetComponent<Basic_CharactorController>();
            _ = mapCreator.hero1Scr.keyListener;
            // A hero is parented back under the roster root and placed at the roster slot matching
            // its heroID, then paused and cleared, so it is ready to be picked again.
            mapCreator.heroP1.transform.SetParent(heroListRoot);
            mapCreator.heroP1.transform.position = heroRoot[mapCreator.hero1Scr.heroID].transform.position;
            mapCreator.heroP1.SetActive(true);
            mapCreator.hero1Scr.Reset();
            mapCreator.hero1Scr.isPause = true;
            mapCreator.hero1Scr.QuitClear();

        }

        if (mapCreator.heroP2 != null)
        {
            mapCreator.hero2Scr = mapCreator.heroP2.GetComponent<Basic_CharactorController>();
            _ = mapCreator.hero2Scr.keyListener;
            mapCreator.heroP2.transform.SetParent(heroListRoot);
            mapCreator.heroP2.transform.position = heroRoot[mapCreator.hero2Scr.heroID].transform.position;
            mapCreator.heroP2.SetActive(true);
            mapCreator.hero2Scr.Reset();
            mapCreator.hero2Scr.isPause = true;
            mapCreator.hero2Scr.QuitClear();

        }

        //调试解决战斗界面
        mapCreator.Reset();
        // Map, enemy value and in-game events are reset after the heroes are parked; the ambience
        // clip is stopped only if one is playing, and BGM volume is refreshed.
        chapterManager.enemyValue = 0;
        inGameEvents.Reset();
        if (mapCreator.atSound != null)
        {
            AudioManager.Instance.StopAtmosphere();
            mapCreator.atSound = null;
        }
        AudioManager.Instance.FreshBGMVolume();
    }

    /// <summary>
    /// Runs after the 0.4 s delay of DelayedAction_InGame. It reparks the heroes, clears game-over,
    /// swaps the out-of-game root for the in-game root and points input at the in-run camera. It
    /// then resets loot history, events and upgrades before mapCreator.Restart builds the new run.
    /// </summary>
    private void ChangeToInGame()
    {
        QuitInGame();

        // 场景加载完成后关闭加载界面
        inGameEvents.isGameOver = false;
        inGameEvents.GameOverMenu.SetActive(false);
        inGameRoot.SetActive(true);
        playerInput.camera = mainCamera_In_Camera;
        //重置历史！！！
        if (LootManager.Instance != null)
        {
            LootManager.Instance.ResetHistory();
        }
        // 禁用其他相机
        outGameRoot.SetActive(false);
        inGameEvents.GameOverMenu.SetActive(false);
        inGameEvents.Reset();
        upgradeManager.Reset();
        // Map restart is last, so it runs after every other subsystem has been reset.
        mapCreator.Restart();

    }
    /// <summary>
    /// Finishes returning to the menu: it sets state to 0, shows the cursor, swaps roots and clears
    /// both hero picks. It then restores the menu camera, hides every selectable hero object and
    /// restarts menu music with the intro sound.
    /// </summary>
    private void ChangeToOutGame()
    {
        // 场景加载完成后关闭加载界面

        //触发状态变化
        state = 0;

        Cursor.visible = true;

        outGameRoot.SetActive(true);
        inGameRoot.SetActive(false);
        AudioManager.Instance.FreshBGMVolume();
        selectHeroP1 = null;
        selectHeroP2 = null;

        SetNewMainCamera();

        for (int i = 0; i < selectHeroList.Length; i++)
        {
            selectHeroList[i].SetActive(false);
        }

        AudioManager.Instance.PlaySFX(GlobalSettings.GamePlaySettings.gameProgressScr.introBomb.name);

        AudioManager.Instance.PlayBGM(backgroundMusic.name, true, 0.15f);

        // 初始化菜单UI
        optionManager.InitializeUI();

        // Pools are cleared before unloading unused assets and forcing a collection, so pooled run
        // objects no longer hold references when memory is reclaimed.
        ObjectPoolManager.Instance.ClearAllPools();
        Resources.UnloadUnusedAssets();
        System.GC.Collect();

        // Chapter -1 together with goCamp true marks that no chapter is active; with goCamp true,
        // Restart will go straight to goInGameSet.
        GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter = -1;
        chapterManager.goCamp = true;
        inGameEvents.inGameUI.closeGrowthPanel();
    }

    //延时启动游戏
    private IEnumerator DelayedAction_InGame()
    {
        //开始等待
        yield return PausableCoroutine.WaitForSeconds(0.4f);
        ChangeToInGame();
    }

    private IEnumerator DelayedAction_OutGame()
    {
        //开始等待
        Time.timeScale = 1;
        chapterManager.enemyValue = 0;
        // The map is cleared and time restored before the wait, so the teardown happens while the
        // loading animation covers the screen.
        mapCreator.MapClear();
        yield return PausableCoroutine.WaitForSeconds(0.4f);
        ChangeToOutGame();
    }

    /// <summary>
    /// Copies the current picks into the map creator. A hero script is fetched only for a present
    /// hero, so when selectHeroP2 is null heroP2 becomes null but hero2Scr keeps whatever it held
    /// before.
    /// </summary>
    public void ChooseHero()
    {
        // 单双人都要重新给出引用

        mapCreator.heroP1 = selectHeroP1;
        if (mapCreator.heroP1)
        {
            GlobalSettings.GamePlaySettings.mapScr.hero1Scr = selectHeroP1.GetComponent<Basic_CharactorController>();
        }
        mapCreator.heroP2 = selectHeroP2;

        if (mapCreator.heroP2)
        {
            GlobalSettings.GamePlaySettings.mapScr.hero2Scr = selectHeroP2.GetComponent<Basic_CharactorController>();
        }
    }

    /// <summary>
    /// Starts the tutorial run with the first entry of selectHeroList as player 1. The tutorial
    /// brick style is applied before the selectHero check, so it changes even when the method
    /// returns early.
    /// </summary>
    public void GoTutorial()
    {
        MapManager.Instance.FreshBrickStyle(GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.tutorialData.managerPack.brickStylePackage);

        selectHeroP1 = selectHeroList[0];
        if (selectHero == null)
        {
            return;
        }
        Time.timeScale = 1;
        //播放音效
        AudioManager.Instance.PlaySFX(buttonGo.name);
        ChooseHero();
        // This relies on ChooseHero having found a Basic_CharactorController on the tutorial hero;
        // otherwise hero1Scr may be null or left from an earlier pick.
        GlobalSettings.GamePlaySettings.mapScr.hero1Scr.isPause = true;

        GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentStage = 0;
        GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter = 0;

        GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.maxFireThreshold = difficultyManager.maxFireThreshold;

        inGameEvents.isGameOver = false;

        if (GlobalSettings.GamePlaySettings.isPause)
        {
            inGameEvents.Pause(GlobalSettings.GamePlaySettings.mapScr.hero1Scr);
        }
        // Enemies are kept from attacking at chapter 0 stage 0, which is also the state
        // goInGameSet's early-return guard tests for.
        GlobalSettings.GamePlaySettings.SetEnemyCanAttack(false);
        inGameEvents.GameOverMenu.SetActive(false);

        // 开始加载条
        loadingAnimator.ShowIn();
        AudioManager.Instance.PlaySFX(GlobalSettings.GamePlaySettings.gameProgressScr.changInAudio.name);

        AudioManager.Instance.StopBGM(0.4f);

        // 重置环境音
        if (mapCreator.atSound != null)
        {
            AudioManager.Instance.StopAtmosphere();
            mapCreator.atSound = null;
        }


        // The switch into the run happens after the 0.4 s coroutine delay, while the loading
        // animation plays.
        StartCoroutine(DelayedAction_InGame());

    }

    /// <summary>
    /// Restart starts a fresh run right away after a game over, a completed game, or from camp. In
    /// an ongoing run with at least one living hero, it instead lifts the pause and sets every
    /// present hero's healthReal to 0, and the run is not restarted in this call.
    /// </summary>
    public void Restart()
    {
        if (inGameEvents.isGameOver || inGameEvents.isGameCompleted)
        {
            state = 1;
            GlobalSettings.GamePlaySettings.EnemyCanAttack = true;
            goInGameSet();
        }
        else
        {
            if (chapterManager.goCamp)
            {
                state = 1;
                GlobalSettings.GamePlaySettings.EnemyCanAttack = true;
                goInGameSet();
            }
            else
            {

                // flaggg stays true only when no present hero is alive; for example, if hero1 is
                // dead and hero2 is alive it becomes false and the heroes are killed instead of
                // restarting.
                bool flaggg = true;
                if (mapCreator.hero1Scr && mapCreator.hero1Scr.isAlive)
                {
                    flaggg = false;

                }
                if (mapCreator.hero2Scr && mapCreator.hero2Scr.isAlive)
                {
                    flaggg = false;
                }
                if (!flaggg)
                {
                    inGameEvents.ForcePauseBack();
                    if (mapCreator.hero1Scr)
                    {
                        mapCreator.hero1Scr.healthReal = 0;
                    }
                    if (mapCreator.hero2Scr)
                    {
                        mapCreator.hero2Scr.healthReal = 0;
                    }
                }
                else
                { 
                    state = 1;
                    GlobalSettings.GamePlaySettings.EnemyCanAttack = true;
                    goInGameSet();
                }

            }
        }
    }


    /// <summary>
    /// 1 while player 1 is picking and 2 once two-player selection has moved to player 2; reset to
    /// 1 in QuitInGame.
    /// </summary>
    public int nowChooseHeroInt = 1;

    /// <summary>
    /// Starts a run from the menu (state 0) or restarts from a paused or game-over run (state 1).
    /// In the menu it first checks the hero picks, then resets run state, chapter and stage to 0,
    /// and the loading screen. It then applies the brick style and schedules ChangeToInGame.
    /// </summary>
    public void goInGameSet()
    {
        if (state == 0 || (state == 1 && (inGameEvents.isPause || inGameEvents.isGameOver)))
        {
            //等于0时强制选择不能空n
            if (state == 0)
            {
                // On the first pick any stale player-2 hero is dropped, so a single confirm never
                // carries over an old second hero.
                if (nowChooseHeroInt == 1)
                {
                    selectHeroP2 = null;
                }
                if (isSinglePlayer)
                {
                    //如果英雄没有选择，且二人没有按下确认键
                    if (selectHeroP1 == null)
                    {
                        state = 0;
                        return;
                    }
                }
                else
                {
                    // Two-player with only player 1 chosen: the method moves the picker to player
                    // 2, hides the go panel, focuses the first hero slot and returns. The next
                    // call with a player-2 hero then passes through.
                    if (selectHeroP2 == null)
                    {
                        if (selectHeroP1 != null)
                        {
                            if (!isSinglePlayer)
                            {
                                //如果是双人，则尝试让2P上线
                                state = 0;
                                nowChooseHeroInt = 2;
                                outUIMng.heroChooseMng.OnChooseOnHero();
                                outUIMng.heroChooseMng.goMng.gameObject.SetActive(false);
                                EventSystem.current.SetSelectedGameObject(outUIMng.heroChooseMng.heroSlots[0].gameObject);
                                var bm = outUIMng.heroChooseMng.heroSlots[0].GetComponent<ButtonManager>();
                                if (bm != null)
                                {
                                    bm.HandleHighlight();
                                }
                                return;
                            }

                        }
                        else
                        {
                            state = 0;
                            return;
                        }

                    }
                }

            }

            // Prevents a second entry while a run set up at chapter 0 stage 0 still has attacks
            // disabled; Restart sets EnemyCanAttack to true beforehand so its call is not blocked
            // here.
            if ((!GlobalSettings.GamePlaySettings.EnemyCanAttack && GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentStage == 0 && GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter == 0))
            {
                return;
            }
            state = 1;
            inGameEvents.StopAllCoroutines();

            // Marks the run as over and stops event coroutines so nothing from the previous run
            // keeps running during the transition; ChangeToInGame clears the flag again.
            inGameEvents.isGameOver = true;
            //重置历史！！！
            if (LootManager.Instance != null)
            {
                LootManager.Instance.ResetHistory();
            }

            mapCreator.Reset();

            Time.timeScale = 1;

            AudioManager.Instance.PlaySFX(buttonGo.name);

            //刷新全体英雄列表
            ChooseHero();


            // Tutorial state is reset and both heroes are paused before the chapter is reset to 0.
            tutorialMng.Reset();
            if (GlobalSettings.GamePlaySettings.mapScr.hero1Scr != null)
            {
                GlobalSettings.GamePlaySettings.mapScr.hero1Scr.isPause = true;
            }
            if (GlobalSettings.GamePlaySettings.mapScr.hero2Scr != null)
            {
                GlobalSettings.GamePlaySettings.mapScr.hero2Scr.isPause = true;
            }

            //刷新当前关卡
            GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentStage = 0;
            GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter = 0;

            GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.maxFireThreshold = difficultyManager.maxFireThreshold;

            inGameEvents.GameOverMenu.SetActive(false);
            chapterManager.goCamp = true;
            inGameEvents.inGameUI.closeGrowthPanel();

            // A global pause left on from the previous run is undone before the new one is
            // prepared.
            if (GlobalSettings.GamePlaySettings.isPause)
            {
                inGameEvents.PauseBack();
            }

            GlobalSettings.GamePlaySettings.SetEnemyCanAttack(false);
            // Stage is already 0 here, so the loading picture becomes the first map image of the
            // current chapter data.
            GlobalSettings.GamePlaySettings.gameProgressScr.UpdateLoadingArtSprite();

            // 开始加载条
            loadingAnimator.ShowIn();
            AudioManager.Instance.PlaySFX(GlobalSettings.GamePlaySettings.gameProgressScr.changInAudio.name);

            // 停止BGM
            AudioManager.Instance.StopBGM(0.4f);

            // 重置环境音
            if (mapCreator.atSound != null)
            {
                AudioManager.Instance.StopAtmosphere();
                mapCreator.atSound = null;
            }

            if (inGameEvents.inTutorial)
            {
                MapManager.Instance.FreshBrickStyle(GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.tutorialData.managerPack.brickStylePackage);
            }
            else
            {
                // Because currentChapter was just set to 0, this uses the brick style of
                // chapterData[0].
                MapManager.Instance.FreshBrickStyle(GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.chapterData[GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter].managerPack.brickStylePackage);
            }

            StartCoroutine(DelayedAction_InGame());
        }
    }

    //全局进度管理器
    public void globalProgressSet(int i)
    {
        // Stores the value in the static InGameData.nowProgress, where it is visible to every
        // reader without an instance.
        InGameData.nowProgress = i;
    }
    public void quitGame()
    {
        Debug.Log("### 正在退出游戏并释放资源... ###");
        // The handle is released only if it is still valid, and the shared dictionary is cleared
        // before the application quits.
        if (loadHandle.IsValid())
        {
            Addressables.Release(loadHandle);
        }
        preloadedResources.Clear(); // 清空字典以帮助垃圾回收

        // 再次强制一次垃圾回收，这次是为了彻底清理。
        System.GC.Collect();
        Application.Quit();
    }
    #endregion
    #region 局外状态

    /// <summary>
    /// 激活DontDestroy根节点下指定名称的子物体
    /// </summary>
    public void openOnDontDes(string Name)
    {
        // 查找名为DontDestroy的GameObject
        GameObject root = GameObject.Find("DontDestroy");
        // GameObject.Find returns only an active object named "DontDestroy". Only its direct
        // children are searched, and the first child whose name matches exactly is activated.
        if (root == null)
        {
            Debug.LogError("未找到名为'Root'的GameObject");
            return;
        }

        // 遍历Root直接子节点
        foreach (Transform child in root.transform)
        {
            // 匹配名称
            if (child.name == Name)
            {
                // 切换激活状态
                child.gameObject.SetActive(true);
                // 找到后可退出循环
                return;
            }
        }

        // 未找到时提示
        Debug.LogError("在'Root'下未找到名为'" + Name + "'的GameObject");
    }

    public void OnLanguageDropdownChanged(int index)
    {
        setObj.ChangeLanguage(index);
    }

    public void SetFullScreen(bool bl)
    {
        setObj.ChangeFullScreen(bl);
    }

    public void OnFpsChanged(int index)

    {
        setObj.ChangeFps(index);
    }
    public void SetAutoChangeToBaseWeapon(bool bl)

    {
        setObj.ChangeAutoWeaponSwitch(bl);
    }



    public void SetResolution(int index)
    {
        setObj.ChangeResolution(index);
    }

    public void SetMusicVolume(float flt)
    {
        // The value goes to the AudioManager reached through the global settings, is saved under
        // "music" as the float's string form, then BGM volume is refreshed; SetVolume reads the
        // same key back.
        GlobalSettings.GamePlaySettings.gameProgressScr.audioManager.bgmVolume = flt;
        GlobalSettings.GamePlaySettings.WriteSetting("music", flt.ToString());

        GlobalSettings.GamePlaySettings.gameProgressScr.audioManager.FreshBGMVolume();
    }

    public void SetSoundVolume(float flt)
    {
        // Mirrors SetMusicVolume for sound effects, using the "sound" key and refreshing the SFX
        // volume.
        GlobalSettings.GamePlaySettings.gameProgressScr.audioManager.sfxVolume = flt;

        GlobalSettings.GamePlaySettings.WriteSetting("sound", flt.ToString());

        GlobalSettings.GamePlaySettings.gameProgressScr.audioManager.FreshSoundVolume();
    }

    #endregion
}
