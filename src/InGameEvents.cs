/*
 * Runs the in-run game loop for a stage: it relays unit events (teeter, interaction, HP zero,
 * enemy death, ammo gain) to subscribers. It tracks the run clock, kills and research points, and
 * drives the pause, bullet-time, boss-kill, game-over and victory sequences as coroutines on this
 * object. Time.timeScale is shared state: bullet time stores its target scale in GlobalSettings,
 * so unpausing returns to that scale rather than to 1. Awake registers this object in
 * GlobalSettings, and Reset clears counters and stops leftover coroutines before a new run. Update
 * advances the clock, throttles HUD text and reads debug keys, which only work after the OnGUI
 * console unlocks them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;     // Included for LINQ usage
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;


/// <summary>
/// 游戏内事件管理器 - 负责处理游戏的核心逻辑、生命周期与状态管理
/// </summary>
public class InGameEvents : MonoBehaviour
{
    #region 事件定义 (Events)
    /// <summary>
    /// Raised from RemoveEnemyAndCheck only while inTutorial is true and the removed unit is on
    /// team 2; outside the tutorial the kill rewards run instead.
    /// </summary>
    public event System.Action onEnemyDead;
    /// <summary>
    /// Raised by OneHP0 with the unit whose HP reached zero; invoking with no subscribers is a
    /// no-op.
    /// </summary>
    public event System.Action<Basic_CharactorController> onUnitHP0;
    /// <summary>
    /// Raised by CallInteraction with the interacting unit, the interaction position and an integer
    /// ID passed through unchanged.
    /// </summary>
    public event System.Action<Basic_CharactorController, Vector3, int> onInteractionSuccess;
    /// <summary>
    /// Raised by CallUnitTeeter.
    /// </summary>
    public event System.Action<Basic_CharactorController> onUnitTeeter;

    // 静态引用或跨场景通用事件
    public static event System.Action OnPointsSaveChanged;
    #endregion

    #region Inspector 暴露配置 (Configuration)
    /// <summary>
    /// Reset overwrites this from the difficulty manager, so an Inspector value only holds until
    /// the first Reset.
    /// </summary>
    [Tooltip("火力权值")]
    public float maxFireThreshold;

    /// <summary>
    /// Grows on each rewarded kill in RemoveEnemyAndCheck: +1 for Malou, +5 for Elite, +100 for
    /// Boss. Every change fires OnPointsSaveChanged, and Reset sets it back to 0.
    /// </summary>
    [Tooltip("研究点数暂存")]
    public int rPointSave;

    [Tooltip("局内UI管理器")]
    public float timeScale;
    /// <summary>
    /// Supplies the HUD text, boss bar, KO overlay and floating text; Update skips the HUD refresh
    /// while it is null.
    /// </summary>
    public InGameUIManager inGameUI;
    public RectTransform inGameCanvas;

    /// <summary>
    /// Pause and PauseBack add a CanvasGroup to this object if it lacks one, and fade that group's
    /// alpha over 0.15 s.
    /// </summary>
    [Tooltip("暂停UI界面")]
    public GameObject PausUI;
    /// <summary>
    /// PauseBack only closes the menu when nowLayer is 0, so Esc inside a nested pause submenu does
    /// not resume the game.
    /// </summary>
    public HomeUIManager pauseScr;
    /// <summary>
    /// Receives the hero whose Esc opened the menu, through SetHero in Pause.
    /// </summary>
    public PauseMenuCharacterInfo pauseMng;

    /// <summary>
    /// Shown and hidden as the opposite of PausUI.
    /// </summary>
    [Tooltip("战斗UI界面")]
    public GameObject FightUI;

    /// <summary>
    /// Activated by the defeat sequence in GameOver and by the victory branch in OnDeadFucntion;
    /// each calls a different refresh on its GameOverUIManager.
    /// </summary>
    [Tooltip("战斗UI界面")]
    public GameObject GameOverMenu;

    [Tooltip("选技能UI界面")]
    public GameObject SkillUI;

    /// <summary>
    /// Enabled by FuncSet from OnEnable; OnDisable does not disable it.
    /// </summary>
    public InputActionAsset playerInputActions;
    public InputAction anyKeyAction;

    /// <summary>
    /// While false, OnEnable calls FuncSet, which leaves this false. The action asset is therefore
    /// enabled on every enable unless this is set true elsewhere.
    /// </summary>
    [Tooltip("开关")]
    public bool isActive;

    [Header("游戏进程相关")]
    [Tooltip("升级UI界面")]
    public GameObject UpgradeUI;

    /// <summary>
    /// Reset calls its Reset, and ShowUpgradeUI clears its SelectedSkill.
    /// </summary>
    [Tooltip("升级管理脚本")]
    public UpgradeManager upgradeManager;

    [Tooltip("升级UI界面动画器")]
    public MenuAnimaController UpUIAnima;

    /// <summary>
    /// While its GameObject is active in the hierarchy, OnEscKeyPressed ignores Esc.
    /// </summary>
    [Tooltip("BOSS出场UI")]
    public MenuAnimaController bossIntroUI;
    #endregion

    #region 运行时状态 (Runtime State)
    // 状态机
    public bool areaClear = false;
    /// <summary>
    /// Local pause flag. Pause, PauseBack and ForcePauseBack set
    /// GlobalSettings.GamePlaySettings.isPause together with it for other components, but PauseBack
    /// clears both only when its fade-out finishes.
    /// </summary>
    public bool isPause = false;
    /// <summary>
    /// Set by the five-minute timeout, by all heroes dying, or by the final victory. While true,
    /// playtime stops, Esc is ignored and kills give no rewards.
    /// </summary>
    public bool isGameOver = false;
    /// <summary>
    /// Set only on the victory-chapter boss kill; BossKill then skips the boss-dead music and the
    /// later background music restart.
    /// </summary>
    public bool isGameCompleted = false;
    /// <summary>
    /// Set when a boss dies, unless the run is already over; cleared by Reset.
    /// </summary>
    public bool isBossDead = false;


    // 统计数据
    public float playtime = 0f;
    /// <summary>
    /// Advances with playtime while the game is neither paused nor over; Reset does not touch it.
    /// </summary>
    public float stageTime = 0f;
    public float score = 0f;
    /// <summary>
    /// Counts only Malou, Elite and Boss kills outside the tutorial, the same cases that add
    /// research points.
    /// </summary>
    public int kills = 0;
    public int slashs = 0;
    /// <summary>
    /// Reset starts this at 1, not 0.
    /// </summary>
    public int sectionCount = 0;

    [Tooltip("失败音效")]
    public AudioClip defeatClip;

    [Tooltip("击杀BOSS音效")]
    public AudioClip beatBossImpact;

    [Tooltip("升级音效")]
    public AudioClip lvUpAudio;

    [Tooltip("胜利音乐")]
    public AudioClip victoryClip;

    [Tooltip("失败")]
    public AudioClip loseClip;

    /// <summary>
    /// Reset sets this from the "beginner" setting: true only when it equals "0". While true, the
    /// HUD shows a tutorial string, playtime stays 0, and enemy deaths raise onEnemyDead instead of
    /// giving rewards.
    /// </summary>
    public bool inTutorial = false;
    public int tutorialProgressIndex = 0;

    // 性能优化：UI 更新计时器
    private float uiUpdateTimer = 0f;
    private const float UI_UPDATE_INTERVAL = 0.25f; // 每秒更新 4 次

    // 内部引用
    private Coroutine fadeCoroutine;
    #endregion

    /// <summary>
    /// Relays to onUnitTeeter; with no subscribers nothing happens.
    /// </summary>
    public void CallUnitTeeter(Basic_CharactorController unit)
    {
        onUnitTeeter?.Invoke(unit);
    }
    /// <summary>
    /// Relays to onInteractionSuccess with the same three arguments.
    /// </summary>
    public void CallInteraction(Basic_CharactorController opener, Vector3 pos, int nameID)
    {
        onInteractionSuccess?.Invoke(opener, pos, nameID);
    }

    #region 战斗与表现 (Combat & Presentation)
    // --- 新增：供武器调用的加成回调 ---
    public System.Action<Basic_CharactorController> onAmmoGained; // 每次特定击杀/处决时的回调

    /// <summary>
    /// onAmmoGained is a public delegate field, not an event, so any code may invoke it directly,
    /// and assigning it with = replaces every earlier subscriber.
    /// </summary>
    public void CallAmmoGained(Basic_CharactorController hero)
    {
        onAmmoGained?.Invoke(hero);
    }

    /// <summary>
    /// Holds the running BulletTimeSequence, or null. Reset reads it after StopAllCoroutines, which
    /// does not null it, to undo a slowdown that was cut off.
    /// </summary>
    private Coroutine _bulletTimeCoroutine;

    /// <summary>
    /// Starting again cancels the running sequence, so the latest call's scale and duration win,
    /// counted from this call. Example: DoBulletTime(0.3, 1) followed 0.2 s later by
    /// DoBulletTime(0.5, 0.5) gives 0.2 s at 0.3 and then 0.5 s at 0.5.
    /// </summary>
    public void DoBulletTime(float scale, float duration)
    {
        if (_bulletTimeCoroutine != null) StopCoroutine(_bulletTimeCoroutine);
        _bulletTimeCoroutine = StartCoroutine(BulletTimeSequence(scale, duration));
    }

    /// <summary>
    /// Reapplies the scale every unpaused frame, so another writer of Time.timeScale is overridden
    /// on the next frame. fixedDeltaTime shrinks with the scale to keep physics steps matching the
    /// slowed time: scale 0.2 gives 0.02 × 0.2 = 0.004.
    /// </summary>
    private IEnumerator BulletTimeSequence(float scale, float duration)
    {
        // 通过配置管理器锁定目标缩放，防止受源头逻辑直接影响
        GlobalSettings.GamePlaySettings.bulletTimeTargetScale = scale;
        // Counts unscaled seconds, so the slowdown lasts its duration in real time, not in slowed
        // game time.
        float elapsed = 0f;
        while (elapsed < duration)
        {
            // While paused the frame is skipped entirely: the timeScale of 0 set by Pause is kept,
            // and paused time does not use up the duration.
            if (!isPause)
            {
                Time.timeScale = scale;
                Time.fixedDeltaTime = 0.02f * Time.timeScale;
                elapsed += Time.unscaledDeltaTime;
            }
            yield return null;
        }
        // Resets the shared target first, so an unpause that happens later restores normal speed
        // instead of the finished slowdown.
        GlobalSettings.GamePlaySettings.bulletTimeTargetScale = 1.0f;
        // If the game is paused when the duration ends, timeScale stays 0, and PauseBack later
        // applies the target of 1 set just above.
        if (!isPause)
        {
            Time.timeScale = 1.0f;
            Time.fixedDeltaTime = 0.02f;
        }

        _bulletTimeCoroutine = null;
    }
    #endregion

    #region 暂停系统 (Pause System)

    private float _lastFps = 0;
    private int _frameCount = 0;
    private float _fpsTimer = 0f;
    private float _uiRefreshTimer = 0f;
    private const float UI_REFRESH_INTERVAL = 0.1f; // 每 0.1 秒刷新一次 UI 字符串

    private Coroutine _pauseFadeCoroutine;
    private static readonly System.Text.StringBuilder _uiStringBuilder = new(200);

    private GameInput _gameInput;
    public int runMaxProgress;
    public bool canCheat;
    public bool isHeroInvicible;

    /// <summary>
    /// Player input is re-enabled at once, but the flags, time scale and heroes' pause states are
    /// restored only in the callback after the 0.15 s fade-out. The game therefore stays frozen
    /// during the fade, and isPause is still true, which makes Pause ignore a press during it.
    /// </summary>
    public void PauseBack()
    {
        if (isPause && pauseScr.nowLayer == 0)
        {
            SetPlayersInputState(true, true);
            var cg = PausUI.GetComponent<CanvasGroup>();
            if (cg == null) cg = PausUI.AddComponent<CanvasGroup>();
            // Cancels a fade-in still running from Pause, so two fades do not fight over alpha;
            // the new fade starts from the current alpha.
            if (_pauseFadeCoroutine != null) StopCoroutine(_pauseFadeCoroutine);
            _pauseFadeCoroutine = StartCoroutine(DoPauseFade(cg, 0f, 0.15f, () => {
                PausUI.SetActive(false);
                FightUI.SetActive(true);
                // 逻辑恢复
                if (GlobalSettings.GamePlaySettings.mapScr.hero1Scr)
                    GlobalSettings.GamePlaySettings.mapScr.hero1Scr.isPause = false;
                if (GlobalSettings.GamePlaySettings.mapScr.hero2Scr)
                    GlobalSettings.GamePlaySettings.mapScr.hero2Scr.isPause = false;

                // 通过 GlobalSettings 通知其他组件（如 BackgroundScroller）解除暂停
                GlobalSettings.GamePlaySettings.isPause = false;
                GlobalSettings.GamePlaySettings.SayNoPause();

                // 恢复当前战斗期望的时间缩放（通常为 1.0f）
                Time.timeScale = GlobalSettings.GamePlaySettings.bulletTimeTargetScale;
                Time.fixedDeltaTime = 0.02f * Time.timeScale;
                Cursor.visible = false;
                isPause = false;
                if (AudioManager.Instance != null) AudioManager.Instance.FreshBGMVolume();
            }));
        }
    }

    /// <summary>
    /// Advances with unscaled time because timeScale is 0 while paused. Mathf.Lerp clamps t, so a
    /// last frame past the duration lands on the target, and a zero duration skips the loop and
    /// snaps straight to it. The callback runs before the handle is cleared.
    /// </summary>
    private IEnumerator DoPauseFade(CanvasGroup cg, float targetAlpha, float duration, System.Action onComplete = null)
    {
        float startAlpha = cg.alpha;
        float timer = 0;
        while (timer < duration)
        {
            timer += Time.unscaledDeltaTime;
            cg.alpha = Mathf.Lerp(startAlpha, targetAlpha, timer / duration);
            yield return null;
        }
        cg.alpha = targetAlpha;
        onComplete?.Invoke();
        // Nulling the handle tells Pause and PauseBack that no fade is in progress.
        _pauseFadeCoroutine = null;
    }

    // 强制关闭暂停（用于场景强制退出等情况）
    public void ForcePauseBack()
    {
        // Does the same restore as PauseBack's fade callback, but at once and with no fade, and
        // only when isPause is set.
        if (isPause)
        {
            if (_pauseFadeCoroutine != null)
            {
                StopCoroutine(_pauseFadeCoroutine);
            }

            SetPlayersInputState(true, true);
            PausUI.SetActive(false);
            FightUI.SetActive(true);

            // 与 PauseBack 一致：恢复为 bulletTimeTargetScale，而不是简单硬编码 1.0f
            GlobalSettings.GamePlaySettings.isPause = false;
            GlobalSettings.GamePlaySettings.SayNoPause();
            Time.timeScale = GlobalSettings.GamePlaySettings.bulletTimeTargetScale;
            Time.fixedDeltaTime = 0.02f * Time.timeScale;
            Cursor.visible = false;
            isPause = false;

            // 重置 CanvasGroup
            var cg = PausUI.GetComponent<CanvasGroup>();
            // Zeroing alpha makes the next Pause fade in from fully transparent instead of from
            // wherever the stopped fade left off.
            if (cg != null) cg.alpha = 0f;
        }
    }
    #endregion
#region 游戏生命周期：重置与结束 (Lifecycle: Reset & GameOver)
    /// <summary>
    /// Prepares a new run. StopAllCoroutines also ends any bullet time, pause fade, boss or death
    /// sequence still running on this object; a bullet time stopped here is undone (target scale
    /// and, unless paused, timeScale back to 1).
    /// </summary>
    public void Reset()
    {
        StopAllCoroutines(); // 停止所有可能存在的计时或震动协程
        // This check still works after StopAllCoroutines, because stopping a coroutine leaves the
        // field holding its handle.
        if (_bulletTimeCoroutine != null)
        {
            GlobalSettings.GamePlaySettings.bulletTimeTargetScale = 1.0f;
            if (!isPause)
            {
                Time.timeScale = 1.0f;
                Time.fixedDeltaTime = 0.02f;
            }
            _bulletTimeCoroutine = null;
        }

        // 我们去源头 Camera 对象上找 Basic_Camera 组件
        if (GlobalSettings.GamePlaySettings.camera != null)
        {
            // GameOver disables this camera component, so it is re-enabled here before refocusing
            // at 1.0.
            Basic_Camera camScr = GlobalSettings.GamePlaySettings.camera.GetComponent<Basic_Camera>();
            if (camScr != null)
            {
                camScr.Reset();
                camScr.enabled = true; // 记得开启组件
                camScr.CameraFoucus(1.0f);
            }
        }

        // 强制重置音频状态
        if (AudioManager.Instance != null)
        {
            AudioManager.Instance.StopBGM(0f);
            AudioManager.Instance.FreshBGMVolume();
        }
        SkillUI.SetActive(false);
        inGameUI.bossUIObj.SetActive(false);
        inGameUI.BossKOUI.GetComponent<CanvasGroup>().alpha = 0f;
        upgradeManager.Reset();
        playtime = 0f;
        runMaxProgress = 0;
        score = 0f;
        rPointSave = 0;
        isBossDead = false;
        isGameOver = false;
        isGameCompleted = false;
        kills = 0;
        // Sections count from 1 at the start of a run.
        sectionCount = 1;
        slashs = 0;
        runExecutions = 0;
        heroGetDamage = 0;
        GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.enemyValue = 0;
        GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter = 0;
        // Restores the enemy spawner's default count to 25 for the new run.
        GlobalSettings.GamePlaySettings.mapScr.enemyPutter.defaultCounts = 25f;
        maxFireThreshold = GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.maxFireThreshold;
        // Only the exact setting value "0" starts the tutorial; any other value starts a normal
        // run.
        if (GlobalSettings.GamePlaySettings.GetSettingValue("beginner") == "0")
        {
            inTutorial = true;
        }
        else
        {
            inTutorial = false;
        }
        // Re-enables both players, in case the last run ended while Pause had cut one player's
        // input.
        SetPlayersInputState(true, true);
    }

    /// <summary>
    /// Debug routine: loads each Relic entry's asset through Addressables one at a time, spawns the
    /// relic prefab in a grid above player 1, initialises its container with the loaded data,
    /// parents it under the drop container and launches it upward. It ends early with a warning if
    /// there is no player or no relic entry.
    /// </summary>
    [ContextMenu("Cheat/Drop All Relics")]
    IEnumerator Cheat_DropAllRelicsRoutine()
    {
        GameObject player = GlobalSettings.GamePlaySettings.mapScr.heroP1;
        if (player == null)
        {
            Debug.LogWarning("[Cheat] 找不到玩家，无法掉落遗物。");
            yield break;
        }

        // 1. 从 UnlockDataManager 获取所有类型为 "Relic" 的条目
        var allRelicEntries = UnlockDataManager.Instance.GetAllEntries()
                      .Where(e => e.Type == "Relic").ToList();

        if (allRelicEntries.Count == 0)
        {
            Debug.LogWarning("[Cheat] 数据表中没有找到任何遗物条目。");
            yield break;
        }

        Debug.Log($"<color=orange>[Cheat]</color> 开始掉落共计 {allRelicEntries.Count} 个遗物...");

        // The grid starts 5 units above player 1, and rows go downward from there.
        Vector3 startPos = player.transform.position + new Vector3(0, 5f, 0);
        float spacing = 2.5f;
        int itemsPerRow = 8;
        int spawnedCount = 0;

        // 2. 遍历所有条目
        for (int i = 0; i < allRelicEntries.Count; i++)
        {
            string address = allRelicEntries[i].SOAddress;

            // 使用 Addressables 加载数据
            var handle = Addressables.LoadAssetAsync<RelicData>(address);
            // Waits for each load to finish before spawning, so the assets are loaded one after
            // another.
            yield return handle;

            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                // 计算网格位置（垂直向下排列）
                int row = spawnedCount / itemsPerRow;
                // The offset is counted from spawned items, not from the loop index, so failed
                // loads leave no gaps. With 8 per row and spacing 2.5, item 0 sits at x = (0 − 4)
                // × 2.5 = −10, item 7 at 7.5, and item 8 starts row 1 at y = −2.5.
                float xOffset = (spawnedCount % itemsPerRow - itemsPerRow / 2f) * spacing;
                float yOffset = -row * spacing;

                Vector3 spawnPos = startPos + new Vector3(xOffset, yOffset, 0);

                // 3. 实例化并初始化遗物容器
                GameObject rObj = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.relicPrefab, spawnPos, Quaternion.identity);
                RelicContainer container = rObj.GetComponent<RelicContainer>();
                if (container != null)
                {
                    container.Initialize(handle.Result);
                }

                // 4. 设置掉落物表现：挂载动态物理逻辑
                if (GlobalSettings.GamePlaySettings.mapScr.dropThings != null)
                {
                    rObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
                }

                // Launch values for the drop: a random horizontal speed between −2 and 2, and an
                // upward speed of 15.
                if (rObj.TryGetComponent<Item_ChestOutPut>(out var output))
                {
                    output.active = true;
                    output.XVelocity = new Vector2(Random.Range(-2f, 2f), 0);
                    output.heightVelocity = 15f;
                }

                spawnedCount++;
            }
            else
            {
                Debug.LogError($"[Cheat] 无法加载遗物资源: {address}");
            }

            // 性能优化：每生成 3 个遗物让出一帧，防止卡顿
            if (i % 3 == 0) yield return null;
        }

        // Reports only the relics that loaded and spawned, not the number of entries.
        inGameUI.FlowText(inGameUI.slowText, player, Color.yellow, $"[Cheat] 已强制掉落 {spawnedCount} 个遗物", 45);
        Debug.Log($"<color=orange>[Cheat]</color> 掉落完成。");
    }

    /// <summary>
    /// Debug routine following the relic pattern for Weapon entries: 6 per row with spacing 3, so
    /// column 0 sits at (0 − 3) × 3 = −9 and column 5 at 6. Each weapon gets its loaded data and
    /// then a random quality. Failed loads are skipped without a log.
    /// </summary>
    [ContextMenu("Cheat/Drop All Weapons")]
    IEnumerator Cheat_DropAllWeaponsRoutine()
    {
        GameObject player = GlobalSettings.GamePlaySettings.mapScr.heroP1;
        if (player == null) yield break;

        // 1. 从 UnlockDataManager 获取所有类型为 "Weapon" 的条目
        var allWeaponEntries = UnlockDataManager.Instance.GetAllEntries()
                             .Where(e => e.Type == "Weapon").ToList();
        Vector3 startPos = player.transform.position + new Vector3(0, 5f, 0);
        float spacing = 3f;
        int itemsPerRow = 6;
        int spawnedCount = 0;

        for (int i = 0; i < allWeaponEntries.Count; i++)
        {
            // 2. 使用 Addressables 动态加载武器资产
            var handle = Addressables.LoadAssetAsync<WeaponScriptObject>(allWeaponEntries[i].SOAddress);
            yield return handle;

            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                // 计算网格位置 (垂直向下排列)
                int row = spawnedCount / itemsPerRow;
                int col = spawnedCount % itemsPerRow;
                Vector3 spawnPos = startPos + new Vector3((col - itemsPerRow / 2f) * spacing, -row * spacing, 0);

                // 3. 复制 OracleScreen 的标准武器实例化逻辑
                GameObject wObj = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.weaponPrefab, spawnPos, Quaternion.identity);
                Item_Weapon newWeapon = wObj.GetComponent<Item_Weapon>();

                newWeapon._isInitialized = true;
                newWeapon.weaponData = handle.Result;
                // Quality is rolled after weaponData is assigned, using the loaded asset.
                newWeapon.GenerateRandomQuality(); // 生成随机品质

                // 4. 设置掉落物表现：挂载计算，使其喷射而出
                if (GlobalSettings.GamePlaySettings.mapScr.dropThings != null)
                    wObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);

                if (wObj.TryGetComponent<Item_ChestOutPut>(out var output))
                {
                    output.active = true;
                    output.XVelocity = new Vector2(UnityEngine.Random.Range(-2f, 2f), 0);
                    output.heightVelocity = 15f;
                }

                spawnedCount++;
            }

            // 每生成 3 个物品让出一帧，防止卡顿
            if (i % 3 == 0) yield return null;
        }

        inGameUI.FlowText(inGameUI.slowText, player, Color.cyan, $"[Cheat] 已强制掉落 {spawnedCount} 把武器", 45);
    }

    /// <summary>
    /// Debug routine following the same pattern for mod entries whose Type is either "WeaponMod" or
    /// "WeaponModule". They are laid out 8 per row with spacing 2.2.
    /// </summary>
    [ContextMenu("Cheat/Drop All Weapon Mods")]
    IEnumerator Cheat_DropAllModsRoutine()
    {
        GameObject player = GlobalSettings.GamePlaySettings.mapScr.heroP1;
        if (player == null) yield break;

        // 1. 从 UnlockDataManager 获取所有类型为 "WeaponMod" 或 "WeaponModule" 的条目
        var allModEntries = UnlockDataManager.Instance.GetAllEntries()
                           .Where(e => e.Type == "WeaponMod" || e.Type == "WeaponModule")
                           .ToList();

        Vector3 startPos = player.transform.position + new Vector3(0, 5f, 0);
        float spacing = 2.2f;
        int itemsPerRow = 8;
        int spawnedCount = 0;

        for (int i = 0; i < allModEntries.Count; i++)
        {
            // 2. 异步加载 WeaponModSO 资产
            var handle = Addressables.LoadAssetAsync<WeaponModSO>(allModEntries[i].SOAddress);
            yield return handle;

            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                // Example: spawnedCount 9 gives row 1 and column 1, so the offset is x = (1 − 4) ×
                // 2.2 = −6.6 and y = −2.2.
                int row = spawnedCount / itemsPerRow;
                int col = spawnedCount % itemsPerRow;
                Vector3 spawnPos = startPos + new Vector3((col - itemsPerRow / 2f) * spacing, -row * spacing, 0);

                // 3. 实例化模组预制体
                GameObject modObj = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.modPrefab, spawnPos, Quaternion.identity);

                // 调用容器组件的初始化逻辑
                modObj.GetComponent<WeaponModContainer>().Initialize(handle.Result);

                // 4. 设置掉落表现
                if (GlobalSettings.GamePlaySettings.mapScr.dropThings != null)
                    modObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);

                // 挂载掉落动力学组件
                if (modObj.TryGetComponent<Item_ChestOutPut>(out var output))
                {
                    output.active = true;
                    output.XVelocity = new Vector2(Random.Range(-2f, 2f), 0);
                    output.heightVelocity = 15f;
                }

                spawnedCount++;
            }

            // 性能优化：每生成 3 个模组让出一帧，防止 ANR 或 UI 卡顿
            if (i % 3 == 0) yield return null;
        }

        inGameUI.FlowText(inGameUI.slowText, player, new Color(0.5f, 1f, 0.5f), $"[Cheat] 已强制掉落 {spawnedCount} 个模组", 45);
    }
#endregion

    #region 核心循环 (Update Loop)
    /// <summary>
    /// Each frame runs in this order: count frames for FPS, advance the run clock, check the
    /// timed-mode limit, refresh the HUD text at most every 0.1 s, then read the console and cheat
    /// keys.
    /// </summary>
    private void Update()
    {
        // --- 1. 采集原始数据 (使用无缩放时间) ---
        _frameCount++;
        // FPS is measured in unscaled time, so slow motion and pause do not distort it.
        _fpsTimer += Time.unscaledDeltaTime;

        // --- 2. 游戏状态物理计算 ---
        if (!isPause)
        {
            if (!isGameOver)
            {
                // Uses scaled time, so bullet time slows the run clock, and a time scale of 0
                // stops it.
                playtime += Time.deltaTime;
                stageTime += Time.deltaTime;
            }

            // In mode 2 the run ends at 300 s. playtime is clamped to exactly 300 so the clock
            // reads 05:00:00, and setting isGameOver first makes this fire only once.
            if (!isGameOver && playtime >= 300f && GlobalSettings.GamePlaySettings.gameProgressScr.currentMode == 2)
            {
                isGameOver = true;
                playtime = 300;
                StartCoroutine(GameOver());
            }
        }

        // --- 3. UI 刷新限流 ---
        _uiRefreshTimer += Time.unscaledDeltaTime;
        // The window is unscaled time. FPS is frames divided by seconds, so 6 frames in 0.1 s
        // gives 60; the counters then start over.
        if (_uiRefreshTimer >= UI_REFRESH_INTERVAL)
        {
            // 只有在这里计算真实的 FPS 数值
            if (_fpsTimer > 0)
            {
                _lastFps = _frameCount / _fpsTimer;
                _frameCount = 0;
                _fpsTimer = 0;
            }

            // 只有在未暂停且 UI 已加载时刷新 ToString
            if (!isPause && inGameUI != null)
            {
                // Not reached while paused, so the HUD text freezes at its last value.
                RefreshUIString();
            }

            _uiRefreshTimer = 0f;
        }
        #region 新系统按键检测
        if (Keyboard.current != null)
        {
            if (Keyboard.current.backquoteKey.wasPressedThisFrame)
            {
                // The console toggle works unless the progress object is marked as a demo; when
                // that object is missing, the toggle still works.
                if (GlobalSettings.GamePlaySettings.gameProgressScr == null || !GlobalSettings.GamePlaySettings.gameProgressScr.isDemo)
                {
                    _showConsole = !_showConsole;

                    if (_showConsole)
                    {
                        Cursor.visible = true;
                        _consoleFeedback = "Please enter command...";
                    }
                    else
                    {
                        // Clearing the input on close means a half-typed code does not reappear on
                        // the next open.
                        _consoleInput = ""; // 关闭时清理输入痕迹
                    }
                }
            }

            // 2. 只有当管理员模式为 true 时，功能键才生效
            if (canCheat)
            {
                // F8：掉落所有遗物
                if (Keyboard.current.f8Key.wasPressedThisFrame)
                {
                    // The cheat keys below only react after the console code sets canCheat. Each
                    // press starts a new drop coroutine, even while an earlier one is still
                    // spawning.
                    StartCoroutine(Cheat_DropAllRelicsRoutine());
                }

                // F7：掉落所有武器
                if (Keyboard.current.f7Key.wasPressedThisFrame)
                {
                    StartCoroutine(Cheat_DropAllWeaponsRoutine());
                }

                // F6：掉落所有武器模组
                if (Keyboard.current.f6Key.wasPressedThisFrame)
                {
                    StartCoroutine(Cheat_DropAllModsRoutine());
                }

                // F9：获取大量资源
                if (Keyboard.current.f9Key.wasPressedThisFrame)
                {
                    // Adds 1000 unlock points when that manager exists. Coins and experience go to
                    // hero 1 only, and only when that hero script exists.
                    if (UnlockDataManager.Instance != null)
                    {
                        UnlockDataManager.Instance.AddPoints(1000);
                    }
                    if (GlobalSettings.GamePlaySettings.mapScr.hero1Scr != null)
                    {
                        GlobalSettings.GamePlaySettings.mapScr.hero1Scr.backPackScr.coin += 1000;
                        GlobalSettings.GamePlaySettings.mapScr.hero1Scr.heroGrowthScr.expNow += 1000;
                        inGameUI.FlowText(inGameUI.slowText, GlobalSettings.GamePlaySettings.mapScr.heroP1, Color.cyan, "[Cheat] +1000 RESOURCES", 40);
                    }
                }

                // -：场上敌人秒杀
                if (Keyboard.current.minusKey.wasPressedThisFrame)
                {
                    // Kills every live non-hero unit and clears enemy bullets through
                    // Cheat_KillAllEnemies, then shows a red floating note over player 1.
                    Cheat_KillAllEnemies();
                    inGameUI.FlowText(inGameUI.slowText, GlobalSettings.GamePlaySettings.mapScr.heroP1, Color.red, "[Cheat] ALL ENEMIES KILLED", 40);
                }

                // = / 小键盘+：英雄无敌模式
                if (Keyboard.current.equalsKey.wasPressedThisFrame || Keyboard.current.numpadPlusKey.wasPressedThisFrame)
                {
                    // Each press flips the flag and shows its new ON or OFF state as floating text
                    // over player 1.
                    isHeroInvicible = !isHeroInvicible;
                    string state = isHeroInvicible ? "ON" : "OFF";
                    inGameUI.FlowText(inGameUI.slowText, GlobalSettings.GamePlaySettings.mapScr.heroP1, Color.yellow, "[Cheat] GOD MODE: " + state, 40);
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// 集中处理字符串拼接与组装
    /// </summary>
    private void RefreshUIString()
    {
        // Reuses one static StringBuilder, so each refresh allocates only the final string. It has
        // three cases: the tutorial label, a fight showing chapter, map name and clock, or the
        // camp label.
        _uiStringBuilder.Clear();
        MapCreator mc = GlobalSettings.GamePlaySettings.mapScr;

        if (inTutorial)
        {
            _uiStringBuilder.Append(GlobalSettings.GamePlaySettings.GetGameString(93));
            _uiStringBuilder.Append('\n');
            // Zeroed here and in the camp branch, so on each refresh the run clock discards time
            // spent outside a fight.
            playtime = 0f;
        }
        else if (!GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.goCamp)
        {
            _uiStringBuilder.Append(GlobalSettings.GamePlaySettings.GetGameString(45));
            _uiStringBuilder.Append(' ');

            int chap = GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter;
            int stg = GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentStage;

            // Chapter and stage are zero-based and shown plus one: chapter 0, stage 2 reads "1-3".
            _uiStringBuilder.Append(chap + 1);
            _uiStringBuilder.Append('-');
            _uiStringBuilder.Append(stg + 1);

            if (mc != null && mc.chapterData != null)
            {
                _uiStringBuilder.Append(' ');
                _uiStringBuilder.Append(GlobalSettings.GamePlaySettings.GetGameString(mc.chapterData.mapNameID));
            }
            _uiStringBuilder.Append('\n');

            // --- 时间格式化逻辑 ---
            // 原理：先计算总秒数 -> 计算分钟 -> 计算剩余秒数
            int totalSeconds = (int)playtime;
            // Example: playtime 125.678 gives totalSeconds 125, seconds 5, minutes 2 and a
            // two-digit fraction of 67, shown as "02:05:67". The last field is hundredths of a
            // second, from 0 to 99.
            int seconds = totalSeconds % 60;      // 获取剩余秒数 (0-59)
            int minutes = totalSeconds / 60;      // 获取总分钟数 (可以超过 60)

            // 提取毫秒部分（放在最后显示）
            int ms = (int)((playtime - totalSeconds) * 100); // 获取两位毫秒

            // 优化补零逻辑
            if (minutes < 10) _uiStringBuilder.Append('0');
            // Minutes are not capped, so 100 minutes or more print three digits.
            _uiStringBuilder.Append(minutes);

            _uiStringBuilder.Append(':');

            if (seconds < 10) _uiStringBuilder.Append('0'); // 确保秒数永远是两位数
            _uiStringBuilder.Append(seconds);

            _uiStringBuilder.Append(':');

            if (ms < 10) _uiStringBuilder.Append('0');
            _uiStringBuilder.Append(ms);
        }
        else
        {
            _uiStringBuilder.Append(GlobalSettings.GamePlaySettings.GetGameString(348));
            _uiStringBuilder.Append('\n');
            playtime = 0f;
        }

        // Called only from Update's throttled block, so the label changes at most every 0.1 s.
        inGameUI.stageAndTime.text = _uiStringBuilder.ToString();
    }
    /// <summary>
    /// Unity runs Awake before OnEnable on the same object, so _gameInput exists before OnEnable
    /// enables it. Registering here lets other code reach this object through GlobalSettings.
    /// </summary>
    void Awake()
    {
        // 实时修改游戏进程
        GlobalSettings.GamePlaySettings.inGameEvents = this;
        // --- 新系统初始化 ---
        _gameInput = new GameInput();
    }
    #endregion

    #region 游戏大结局失败统算时开启
    /// <summary>
    /// 游戏结束
    /// </summary>
    public IEnumerator GameOver()
    {
        // 停止背景音乐
        float currentBGMVol = AudioManager.Instance.bgmVolume;
        // Defeat sequence: cut the music, play the defeat SFX, nearly freeze time, switch to slow
        // motion while disabling enemy attacks, return to normal speed and stop the camera, then
        // show the game-over menu and start the lose music.
        AudioManager.Instance.StopBGM(0f);

        // 播放失败音效
        AudioManager.Instance.PlaySFX(defeatClip.name);

        // 非常短且深邃的时间冻结
        Time.timeScale = 0.01f;

        // Uses the camera without a null check; it refocuses to 0.5 and follows at speed 100
        // during the slow motion.
        Basic_Camera cameraScr = GlobalSettings.GamePlaySettings.camera.GetComponent<Basic_Camera>();
        cameraScr.CameraFoucus(0.5f);
        cameraScr.followSpeed = 100f;

        yield return PausableCoroutine.WaitForSeconds(0.005f);

        // 恢复为慢动作，让你看到倒下的样子
        Time.timeScale = 0.05f;
        Cursor.visible = true;
        // Enemies stop attacking from the slow-motion step onward.
        GlobalSettings.GamePlaySettings.SetEnemyCanAttack(false);

        yield return PausableCoroutine.WaitForSeconds(0.08f);

        Time.timeScale = 1f; // 恢复到 1.0f
        cameraScr.CameraFoucus(1f);
        // The camera stays disabled until Reset re-enables it.
        cameraScr.enabled = false;

        yield return PausableCoroutine.WaitForSeconds(1f);

        // 2. 激活 UI 并执行数据刷新
        GameOverMenu.SetActive(true);
        // The menu is activated before FreshUI runs, so its object is active when it refreshes.
        GameOverMenu.GetComponent<GameOverUIManager>().FreshUI();

        yield return PausableCoroutine.WaitForSeconds(0.15f);
        AudioManager.Instance.PlayBGM(loseClip.name, false, 0.8f);
    }

    /// <summary>
    /// CanvasGroup的FadeOut效果
    /// </summary>
    /// <param name="canvasGroup">CanvasGroup</param>
    /// <param name="duration">过渡时长</param>
    public IEnumerator FadeOutCanvasGroup(CanvasGroup canvasGroup, float duration, float targetAlpha)
    {
        // Advances with scaled time, so a time scale of 0 stalls the fade and slow motion
        // stretches it. Alpha is written before the timer grows, so the first frame shows the
        // start value, and the final assignment lands exactly on the target.
        float timer = 0f;
        float startAlpha = canvasGroup.alpha;

        while (timer < duration)
        {
            canvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, timer / duration);
            timer += Time.deltaTime;
            yield return null;
        }

        canvasGroup.alpha = targetAlpha;
    }
    #endregion

    public void ClearAllEnemyBullets()
    {
        // Affects bullets of any team other than 1, the heroes' team in OnDeadFucntion, by zeroing
        // their flyTime; hero bullets are left alone.
        for (int i = 0; i < BulletManager.activeBullets.Count; i++)
        {
            if (BulletManager.activeBullets[i].TryGetComponent<Bullet_Basic>(out var bulletScr)
            && bulletScr.team != 1)
            {
                bulletScr.flyTime = 0f;
            }
        }
    }

    /// <summary>
    /// Boss-kill presentation: clear enemy bullets, make both heroes invincible for 5 s, briefly
    /// focus the camera on the boss, show the KO overlay with a hit stop, play the chapter's
    /// boss-dead music, then return the camera to player 1. After 1 s more, the background music
    /// restarts unless the run has ended.
    /// </summary>
    public IEnumerator BossKill(Basic_CharactorController bscr)
    {
        ClearAllEnemyBullets();

        if (GlobalSettings.GamePlaySettings.mapScr.hero1Scr != null)
        {
            GlobalSettings.GamePlaySettings.mapScr.hero1Scr.QuickInvicibleForTime(5f);
        }
        if (GlobalSettings.GamePlaySettings.mapScr.hero2Scr != null)
        {
            GlobalSettings.GamePlaySettings.mapScr.hero2Scr.QuickInvicibleForTime(5f);
        }

        Basic_Camera camera = GlobalSettings.GamePlaySettings.camera.GetComponent<Basic_Camera>();

        if (camera)
        {
            // The camera only moves to the boss when it was not executed; otherwise the target is
            // unchanged and only the zoom applies.
            if (!bscr.excuteDead)
                camera.targetObject = bscr.gameObject;

            camera.CameraFoucus(0.75f);

            // Sets the shared pause flag for 0.12 s of scaled time without touching
            // Time.timeScale.
            GlobalSettings.GamePlaySettings.isPause = true;
            yield return new WaitForSeconds(0.12f);
            GlobalSettings.GamePlaySettings.isPause = false;
        }

        CanvasGroup cg = inGameUI.BossKOUI.GetComponent<CanvasGroup>();
        HitStopController.TriggerTimeScaleEffect(0.1f, 0.75f); // 定格时间长一点

        cg.alpha = 0;
        inGameUI.BossKOUI.SetActive(true);

        if (fadeCoroutine != null) StopCoroutine(fadeCoroutine);

        // A 0.01 s fade makes the KO overlay appear almost at once; the yield waits for it to
        // finish.
        yield return StartCoroutine(FadeOutCanvasGroup(cg, 0.01f, 1f));

        AudioManager.Instance.StopBGM(0f);
        if (!isGameCompleted)
        {
            AudioManager.Instance.PlayBGM(
                GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.chapterData[
                    GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter].bossDeadMusic.name, false, 0.8f);
        }

        // Real-time wait, so the hit stop's time-scale change does not stretch the hold on the
        // overlay.
        yield return new WaitForSecondsRealtime(2f);

        camera.targetObject = GlobalSettings.GamePlaySettings.mapScr.heroP1;
        camera.CameraFoucus(1f);
        if (fadeCoroutine != null) StopCoroutine(fadeCoroutine);
        yield return StartCoroutine(FadeOutCanvasGroup(cg, 0.25f, 0f));
        inGameUI.BossKOUI.SetActive(false);

        if (!isGameCompleted)
        {
            yield return PausableCoroutine.WaitForSeconds(1f);
            // The flags are checked again after the wait, because a victory or game over may have
            // happened during it.
            if (!isGameCompleted && !isGameOver)
                GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.RestartMusicString(
                    GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.chapterData[
                        GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter].backgroundMusic.name);
        }
    }

    /// <summary>
    /// 通知点数变化
    /// </summary>
    public void SayRPointChange()
    {
        // Static event, so subscribers hear changes from whichever instance fires it.
        OnPointsSaveChanged?.Invoke();
    }

    /// <summary>
    /// 这个是被OneDead调用的
    /// </summary>
    /// <param name="enemyObj"></param>
    /// <param name="team"></param>
    /// <param name="unitType"></param>
    public void RemoveEnemyAndCheck(GameObject enemyObj, int team, Basic_CharactorController.unitType unitType)
    {
        // Called by OnDeadFucntion after its removal delay with values cached before that delay.
        // It removes the object from the spawner's list and then either signals the tutorial or,
        // outside it, grants rewards.
        if (enemyObj != null)
        {
            GlobalSettings.GamePlaySettings.mapScr.enemyPutter.inGameEnemy.Remove(enemyObj);
        }

        if (team == 2 && inTutorial)
        {
            onEnemyDead?.Invoke();
        }

        if (team == 2 && !isGameOver && !inTutorial)
        {
            // ClearCheck runs before the seek call, and both run for every team-2 removal while
            // the run is live, whatever the unit type.
            GlobalSettings.GamePlaySettings.mapScr.ClearCheck();
            ForceRemainingEnemiesToSeekPlayer();

            // 在本次进入游戏之后所获得的征服点数量
            if (unitType == Basic_CharactorController.unitType.Malou)
            {
                // Example: three Malou and one Elite give 3 + 5 = 8 points and 4 kills. Other unit
                // types give neither points nor kills.
                rPointSave++;
                SayRPointChange();
                kills++;
            }
            else if (unitType == Basic_CharactorController.unitType.Elite)
            {
                rPointSave += 5;
                SayRPointChange();
                kills++;
            }
            else if (unitType == Basic_CharactorController.unitType.Boss)
            {
                rPointSave += 100;
                SayRPointChange();
                kills++;
            }

            // Checked after every rewarded kill, so reaching 500 points while heroGetDamage is
            // still 0 unlocks ACH_31.
            if(rPointSave >= 500 && heroGetDamage == 0)
            {
                AchievementManager.Instance?.Unlock(AchievementID.ACH_31);
            }
        }
    }

    /// <summary>
    /// Counts RecordExecution calls for the run; Reset zeroes it.
    /// </summary>
    public int runExecutions = 0;
    public void RecordExecution()
    {
        // From the 100th execution on, every further call requests ACH_32 again.
        runExecutions++;
        if (runExecutions >= 100)
        {
            AchievementManager.Instance?.Unlock(AchievementID.ACH_32);
        }
    }
    /// <summary>
    /// Reset zeroes it; as long as it stays 0, reaching 500 points unlocks ACH_31.
    /// </summary>
    public int heroGetDamage = 0;
    /// <summary>
    /// Team 2 units wait 1.1 s in a boss fight or 1.0 s otherwise, then are removed with the cached
    /// values. A boss kill first runs BossKill and holds 5 s of real time, and on the victory
    /// chapter it ends the run as a win. For heroes, the run ends when every living hero is gone.
    /// </summary>
    public IEnumerator OnDeadFucntion(Basic_CharactorController bscr)
    {
        if (bscr == null) yield break;

        // 先缓存下来
        int cachedTeam = bscr.team;
        var cachedType = bscr.myUnitType;
        GameObject cachedGO = bscr.gameObject;

        if (bscr.team == 2)
        {
            if (bscr.myUnitType == Basic_CharactorController.unitType.Boss && !isGameOver)
            {
                isBossDead = true;
                int rawChapter = GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter;
                // Progress is two steps per chapter and only ever rises: a boss killed in chapter
                // index 2 gives (2 + 1) × 2 = 6.
                runMaxProgress = Mathf.Max(runMaxProgress, (rawChapter + 1) * 2);
                inGameUI.bossUIObj.SetActive(false);
                GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.DeadAllEnemies();

                StartCoroutine(BossKill(bscr));
                // BossKill runs alongside; this real-time wait keeps the victory check and removal
                // from starting during the kill presentation.
                yield return new WaitForSecondsRealtime(5f);

                // Compared with the zero-based chapter index, which the HUD shows plus one, so
                // index 6 appears as chapter 7.
                int victoryChapter = GlobalSettings.GamePlaySettings.gameProgressScr.isDemo ? 2 : 6;
                if (GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter == victoryChapter)
                {
                    isGameCompleted = true;
                    isGameOver = true;
                    if (GlobalSettings.GamePlaySettings.mapScr.hero1Scr)
                    {
                        GlobalSettings.GamePlaySettings.mapScr.hero1Scr.isPause = true;
                        GlobalSettings.GamePlaySettings.mapScr.hero1Scr.canBeHit = false;
                    }
                    if (GlobalSettings.GamePlaySettings.mapScr.hero2Scr)
                    {
                        GlobalSettings.GamePlaySettings.mapScr.hero2Scr.isPause = true;
                        GlobalSettings.GamePlaySettings.mapScr.hero2Scr.canBeHit = false;
                    }
                    Cursor.visible = true;
                    // Victory freezes time at 0 and stops both heroes and their hits before the
                    // win screen and music.
                    Time.timeScale = 0f;

                    AudioManager.Instance.StopBGM(0f);
                    AudioManager.Instance.FreshBGMVolume();

                    GameOverMenu.SetActive(true);
                    GameOverMenu.GetComponent<GameOverUIManager>().WinFresh();
                    if (AchievementManager.Instance != null)
                    {
                        AchievementManager.Instance.Unlock(AchievementID.ACH_13);
                    }

                    AudioManager.Instance.PlayBGM(victoryClip.name, false, 1f);
                }
            }
            float killedTime = 1.1f;
            if (!GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.isBossFight)
                killedTime = 1.0f;

            // The delay applies to every team-2 death, including a boss's, after its earlier
            // waits.
            yield return PausableCoroutine.WaitForSeconds(killedTime);
            RemoveEnemyAndCheck(cachedGO, cachedTeam, cachedType);
        }

        // In single-player only hero 1 is checked; otherwise both heroes must be dead before the
        // run ends.
        if (bscr.team == 1 && !isGameOver && bscr.myUnitType == Basic_CharactorController.unitType.Hero)
        {
            bool isGameOverNow = false;
            if (!GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer)
            {
                if (!GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.hero2Scr.isAlive && !GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.hero1Scr.isAlive)
                {
                    isGameOverNow = true;
                }
            }
            else
            {
                if (!GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.hero1Scr.isAlive)
                {
                    isGameOverNow = true;
                }
            }

            if (isGameOverNow)
            {
                isGameOver = true;
                StartCoroutine(GameOver());
            }
        }
        yield return null;
    }


    public void OneDead(Basic_CharactorController bscr)
    {
        // Runs on this object, so Reset's StopAllCoroutines also cancels removals still waiting.
        StartCoroutine(OnDeadFucntion(bscr));
    }

    public void OneHP0(Basic_CharactorController bscr)
    {
        // Raised when a unit's HP reaches zero, which is separate from OneDead.
        onUnitHP0?.Invoke(bscr);
    }

    public void ShowUpgradeUI()
    {
        AudioManager.Instance.PlaySFX(lvUpAudio.name);
        UpgradeUI.SetActive(true);
        // Reaches the upgrade manager through GlobalSettings, which Awake points at this object.
        GlobalSettings.GamePlaySettings.inGameEvents.upgradeManager.SelectedSkill = null;
    }

    public void HideUpgradeUI()
    {
        UpgradeUI.SetActive(false);
    }

    /// <summary>
    /// Ignores the request unless the loading animator is in its out-idle clip, no upgrade UI is
    /// shown, the game state is FightField, the game is not already paused and a hero is given. It
    /// then flags the pause globally, stops both heroes, gives input to the pausing player, shows
    /// the menu with a fade and freezes time last.
    /// </summary>
    public void Pause(Basic_CharactorController chrScr)
    {
        // 1. 初始屏障：过滤掉场景切换、UI显示等不适合暂停的环境
        if (!CharatorController2D.Controller2D.IsAnimationActiveDebug(GlobalSettings.GamePlaySettings.gameProgressScr.loadingAnimator.animator, GlobalSettings.GamePlaySettings.gameProgressScr.loadingAnimator.outIdleClip.name, 0))
            return;
        // Pausing over the upgrade screen is blocked.
        if (UpgradeUI.activeInHierarchy)
            return;
        if (GlobalSettings.GamePlaySettings.gameProgressScr.state != GameState.FightField)
            return;

        // 2. 已暂停即跳出
        if (isPause)
            return;

        // 3. 空引用安全检查
        if (chrScr == null)
        {
            Debug.LogWarning("[Pause] chrScr is null.");
            return;
        }

        // 4. 全局状态切换
        isPause = true;
        GlobalSettings.GamePlaySettings.isPause = true;
        // SayPause runs after both pause flags are already true.
        GlobalSettings.GamePlaySettings.SayPause();

        // 5. 逻辑停止 (通过 Animator.speed = 0 或专门的 isPause 变量解耦动画)
        if (GlobalSettings.GamePlaySettings.mapScr.hero1Scr)
            GlobalSettings.GamePlaySettings.mapScr.hero1Scr.isPause = true;
        if (GlobalSettings.GamePlaySettings.mapScr.hero2Scr)
            GlobalSettings.GamePlaySettings.mapScr.hero2Scr.isPause = true;

        // 6. 输入管理：隔离驱动权
        if (chrScr == GlobalSettings.GamePlaySettings.mapScr.hero1Scr)
            SetPlayersInputState(true, false);
        else if (chrScr == GlobalSettings.GamePlaySettings.mapScr.hero2Scr)
            SetPlayersInputState(false, true);

        // 7. UI 注入
        pauseMng.SetHero(chrScr);
        // Input stays with the hero who paused, so that player drives the menu; if the hero
        // matches neither slot, input states are left as they were.
        PausUI.SetActive(true);
        FightUI.SetActive(false);
        Cursor.visible = true; // 开启全局鼠标以便按钮交互

        // 8. UI 选中状态初始化 (防止禁用激活播放动画后导致的 selection 丢失)
        var es = UnityEngine.EventSystems.EventSystem.current;
        if (es != null)
        {
            // 找到 PausUI 下的第一个按钮/选中项
            var firstSelectable = PausUI.GetComponentInChildren<Selectable>();
            if (firstSelectable != null)
            {
                // Clearing the selection first makes the EventSystem register a fresh selection
                // even when the same object was already selected.
                es.SetSelectedGameObject(null);
                es.SetSelectedGameObject(firstSelectable.gameObject);
            }
        }

        var cg = PausUI.GetComponent<CanvasGroup>();
        if (cg == null) cg = PausUI.AddComponent<CanvasGroup>();

        // Cancels any fade still in progress. A fade-out from PauseBack cannot be cut here,
        // because isPause stays true until it finishes and the guard above returns.
        if (_pauseFadeCoroutine != null) StopCoroutine(_pauseFadeCoroutine);
        _pauseFadeCoroutine = StartCoroutine(DoPauseFade(cg, 1f, 0.15f));

        // 9. 物理与TimeScale最后执行
        Time.timeScale = 0f;
        // Physics steps are zeroed with the time scale; both are restored from the bullet-time
        // target on unpause.
        Time.fixedDeltaTime = 0f;
    }

    #region 缓存、新系统驱动与指令机
    public void ForceRemainingEnemiesToSeekPlayer()
    {
        // Drops destroyed entries from the shared list first; when 1 to 3 enemies remain, each
        // live unit with AI requests a path from its position to player 1's x and y.
        List<GameObject> enemyList = GlobalSettings.GamePlaySettings.mapScr.enemyPutter.inGameEnemy;

        // 1. 预先剔除列表中已经死亡或被销毁为 null 的引用
        enemyList.RemoveAll(e => e == null);

        // 2. 检查剩余敌人数量
        if (enemyList.Count > 0 && enemyList.Count <= 3)
        {
            // 主角为空时中止索敌逻辑
            if (GlobalSettings.GamePlaySettings.mapScr.heroP1 == null)
            {
                return;
            }

            foreach (GameObject unit in enemyList)
            {
                Basic_CharactorController unitScr = unit.GetComponent<Basic_CharactorController>();

                // 确保组件存在且单位存活
                if (unitScr != null && unitScr.isAlive && unitScr.aIBasic != null)
                {
                    // 将 Vector3 转换为 Vector2，丢弃 Z 轴数据
                    Vector2 targetStartPoint = new Vector2(
                        GlobalSettings.GamePlaySettings.mapScr.heroP1.transform.position.x,
                        GlobalSettings.GamePlaySettings.mapScr.heroP1.transform.position.y
                    );

                    // 执行寻路请求
                    unitScr.aIBasic.seeker.StartPath((Vector2)unit.transform.position, targetStartPoint, unitScr.aIBasic.OnPathComplete);
                }
            }

            Debug.Log($"[AI系统] 场上仅剩 {enemyList.Count} 名敌人，已开启强制索敌。");
        }
    }

    /// <summary>
    /// Enables the shared input action asset; OnEnable calls this while isActive is false.
    /// </summary>
    private void FuncSet()
    {
        playerInputActions.Enable();
        isActive = false;
    }

    /// <summary>
    /// 废停专属方法：彻底切断并恢复玩家按键权限
    /// </summary>
    /// <param name="p1Active"></param>
    /// <param name="p2Active"></param>
    public void SetPlayersInputState(bool p1Active, bool p2Active)
    {
        // Returns with no map. Each player is handled only when that player's hero object exists:
        // enabling turns on the key listener, auto-aim and PlayerInput and then calls
        // SyncPlayerInputStatus, while disabling turns all three off.
        if (GlobalSettings.GamePlaySettings.mapScr == null) return;

        // --- 处理 P1 ---
        if (GlobalSettings.GamePlaySettings.mapScr.heroP1)
        {
            if (p1Active)
            {
                GlobalSettings.GamePlaySettings.mapScr.hero1Scr.keyListener.enabled = true;
                GlobalSettings.GamePlaySettings.mapScr.hero1Scr.keyListener.autoAimScr.enabled = true;
                GlobalSettings.GamePlaySettings.mapScr.hero1Scr.keyListener._unityPlayerInput.enabled = true;
                SyncPlayerInputStatus(GlobalSettings.GamePlaySettings.mapScr.hero1Scr);
            }
            else
            {
                GlobalSettings.GamePlaySettings.mapScr.hero1Scr.keyListener.enabled = false;
                GlobalSettings.GamePlaySettings.mapScr.hero1Scr.keyListener.autoAimScr.enabled = false;
                GlobalSettings.GamePlaySettings.mapScr.hero1Scr.keyListener._unityPlayerInput.enabled = false;
            }
        }

        // --- 处理 P2 ---
        if (GlobalSettings.GamePlaySettings.mapScr.heroP2)
        {
            if (p2Active)
            {
                GlobalSettings.GamePlaySettings.mapScr.hero2Scr.keyListener.enabled = true;
                GlobalSettings.GamePlaySettings.mapScr.hero2Scr.keyListener.autoAimScr.enabled = true;
                GlobalSettings.GamePlaySettings.mapScr.hero2Scr.keyListener._unityPlayerInput.enabled = true;
                SyncPlayerInputStatus(GlobalSettings.GamePlaySettings.mapScr.hero2Scr);
            }
            else
            {
                GlobalSettings.GamePlaySettings.mapScr.hero2Scr.keyListener.enabled = false;
                GlobalSettings.GamePlaySettings.mapScr.hero2Scr.keyListener.autoAimScr.enabled = false;
                GlobalSettings.GamePlaySettings.mapScr.hero2Scr.keyListener._unityPlayerInput.enabled = false;
            }
        }
    }

    // --- 生命周期 ---
    void OnEnable()
    {
        // Enables GameInput on every enable, after the asset check.
        if(!isActive) FuncSet();
        _gameInput.Enable();
    }
    /// <summary>
    /// Only GameInput is disabled here; the action asset from FuncSet stays enabled.
    /// </summary>
    void OnDisable() => _gameInput.Disable();
    /// <summary>
    /// 一键清空场上所有敌方单位
    /// </summary>
    [ContextMenu("Cheat/Kill All Enemies")]
    public void Cheat_KillAllEnemies()
    {
        // 1. 安全检查：确保管理对象已初始化
        if (GlobalSettings.GamePlaySettings.mapScr == null || GlobalSettings.GamePlaySettings.mapScr.enemyPutter == null)
        {
            // Returns without killing anything when the map or the spawner is missing.
            Debug.LogWarning("无法执行秒杀：MapCreator 或 EnemyPutter 引用为空。");
            return;
        }

        // 2. 获取当前场景中存活的敌方单位列表
        List<GameObject> enemyList = GlobalSettings.GamePlaySettings.mapScr.enemyPutter.inGameEnemy;

        // 防止列表本身为空导致的空指针异常
        if (enemyList == null) return;

        // Counts only units that were alive and not on team 1 when the loop reached them.
        int deadCount = 0;

        // 3. 使用倒序循环 (From Last to First)
        // 处决单位可能会触发生成掉落物或特效
        for (int i = enemyList.Count - 1; i >= 0; i--)
        {
            // Going backwards keeps the indices valid even if a kill shrinks the list during the
            // loop; null entries are skipped.
            if (enemyList[i] == null) continue;

            // 4. 获取敌人的核心角色脚本
            if (enemyList[i].TryGetComponent<Basic_CharactorController>(out var enemyScr)
                && enemyScr.isAlive && enemyScr.team != 1)
            {
                // 5. 执行处决逻辑 (excuteKilled 会自动触发血量归零和死亡回调)
                enemyScr.excuteKilled(enemyScr);
                // Removal from the list and the rewards follow later through the normal death
                // path.
                deadCount++;
            }
        }

        Debug.Log($"<color=red>[Cheat]</color> 已清理场上 {deadCount} 个敌方单位。");

        // 额外建议：清理场上敌方残留子弹，防止清场后被死前弹丸击中
        ClearAllEnemyBullets();
    }

    /// <summary>
    /// InGEvents脚本 中统筹 Esc 按下的逻辑
    /// </summary>
    public void OnEscKeyPressed(InputAction.CallbackContext context, Basic_CharactorController chrScr)
    {
        // 1. 基础安全拦截
        if (isGameOver || isGameCompleted) return;

        // Esc is ignored once the run is over or completed, and while a tutorial cinematic plays.
        if (GlobalSettings.GamePlaySettings.gameProgressScr != null &&
            GlobalSettings.GamePlaySettings.gameProgressScr.tutorialMng != null &&
            GlobalSettings.GamePlaySettings.gameProgressScr.tutorialMng.isCinematicPlaying)
            return;

        // 2. 核心拦截逻辑：如果 bossIntroUI 或 UpgradeUI 或 奖励UI 正在播放/显示，则忽略 Esc 事件
        if (bossIntroUI.gameObject.activeInHierarchy || UpgradeUI.activeInHierarchy ||
            (inGameUI.rewardUIRoot != null && inGameUI.rewardUIRoot.gameObject.activeInHierarchy) ||
            inGameUI.IsAnyBuildingUIOpen())
        {
            // 如果是由于建筑物UI开启而被拦截的，按下ESC应当关闭所有建筑物UI
            if (inGameUI.IsAnyBuildingUIOpen())
            {
                // When a building UI is open, Esc closes all three building panels instead of
                // pausing.
                inGameUI.SetBuildingUIToggle(InGameUIManager.BuildingUIType.SkillGrowth, false);
                inGameUI.SetBuildingUIToggle(InGameUIManager.BuildingUIType.Warehouse, false);
                inGameUI.SetBuildingUIToggle(InGameUIManager.BuildingUIType.RelicGrowth, false);
                
                if (AudioManager.Instance != null)
                {
                    AudioManager.Instance.FreshBGMVolume();
                }
            }
            // Returns in every blocked case, including the boss intro, the upgrade UI and the
            // reward UI, which only block Esc.
            return;
        }

        // 3. 基础逻辑分发
        if (isPause)
            PauseBack();
        else
            Pause(chrScr);
    }

    private void SyncPlayerInputStatus(Basic_CharactorController hero)
    {
    }
    #endregion

    #region DeBug指令集

    // 内部变量
    private string _consoleInput = "";
    /// <summary>
    /// Status text shown in the console's label row.
    /// </summary>
    private string _consoleFeedback = "";
    /// <summary>
    /// Flipped by the backquote key in Update; OnGUI draws nothing while it is false.
    /// </summary>
    private bool _showConsole;
    /// <summary>
    /// Compared case-insensitively with the trimmed console input to set canCheat.
    /// </summary>
    private const string CHEAT_PASSWORD = "CONSOLE_CODE_PLACEHOLDER";
    #endregion

    /// <summary>
    /// Immediate-mode GUI, which Unity may call several times per frame; everything is redrawn each
    /// call, and focus is forced onto the input so typing goes there. Enter or the button submits
    /// the trimmed input.
    /// </summary>
    private void OnGUI()
    {
        if (!_showConsole) return;

        // 黑客终端风格的半透明面板
        float width = 480f;
        float height = 135f;
        // The panel is centred horizontally: with Screen.width 1920, x = (1920 − 480) / 2 = 720,
        // and it sits 70 px from the top.
        float x = (Screen.width - width) / 2;
        float y = 70f;

        GUI.Box(new Rect(x, y, width, height), "<b>★ DEVELOPER CONSOLE (Press [~] to close) ★</b>");

        // 反馈文本label
        GUIStyle feedbackStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 14 };
        GUI.Label(new Rect(x + 10, y + 28, width - 20, 22), _consoleFeedback, feedbackStyle);

        // 输入框 TextField
        GUI.SetNextControlName("CheatConsoleInput");
        GUIStyle inputStyle = new GUIStyle(GUI.skin.textField) { fontSize = 16, alignment = TextAnchor.MiddleLeft };
        _consoleInput = GUI.TextField(new Rect(x + 20, y + 58, width - 140, 32), _consoleInput, inputStyle);

        // 确保输入框自动焦点
        GUI.FocusControl("CheatConsoleInput");

        // 执行按钮
        bool executePressed = GUI.Button(new Rect(x + width - 110, y + 58, 90, 32), "Execute");

        // 侦听回车键
        Event e = Event.current;
        // Enter is read from the current GUI event, so it submits even when the button was not
        // clicked.
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Return)
        {
            executePressed = true;
        }

        if (executePressed)
        {
            ExecuteConsoleCommand(_consoleInput.Trim());
        }
    }

    /// <summary>
    /// 指令解析器
    /// </summary>
    private void ExecuteConsoleCommand(string cmd)
    {
        // Empty input is ignored and the field keeps its content; any other input is cleared after
        // handling, whether or not it matched. The three commands all match case-insensitively.
        if (string.IsNullOrEmpty(cmd)) return;

        if (cmd.Equals(CHEAT_PASSWORD, System.StringComparison.OrdinalIgnoreCase))
        {
            canCheat = true;
            _consoleFeedback = "<color=green>ACCESS GRANTED! CHEAT MODE ACTIVATED!</color>";
            if (inGameUI != null && GlobalSettings.GamePlaySettings.mapScr.heroP1 != null)
            {
                inGameUI.FlowText(inGameUI.slowText, GlobalSettings.GamePlaySettings.mapScr.heroP1, Color.green, "[Cheat] SYSTEM UNLOCKED", 45);
            }
            Debug.Log("<color=green>[Cheat]</color> Cheat system activated.");
            // A correct code unlocks cheats, closes the console and clears the input.
            _showConsole = false;
            _consoleInput = "";
        }
        else if (cmd.Equals("debugshow", System.StringComparison.OrdinalIgnoreCase))
        {
            if (InGameLogDisplay.Instance != null)
            {
                // Allows the log display before toggling it, then reports the resulting state in
                // the console and as floating text.
                InGameLogDisplay.Instance.canshouw = true;
                InGameLogDisplay.Instance.ToggleLog();
                string state = InGameLogDisplay.Instance.showLog ? "ENABLED" : "DISABLED";
                _consoleFeedback = "<color=cyan>Debug log display " + state + "!</color>";
                
                if (inGameUI != null && GlobalSettings.GamePlaySettings.mapScr.heroP1 != null)
                {
                    inGameUI.FlowText(inGameUI.slowText, GlobalSettings.GamePlaySettings.mapScr.heroP1, Color.cyan, "[Log] " + state, 35);
                }
                // The console closes only when the log display exists; otherwise it stays open
                // with an error.
                _showConsole = false;
            }
            else
            {
                _consoleFeedback = "<color=red>InGameLogDisplay component not found!</color>";
            }
        }
        else if (cmd.Equals("LOCK", System.StringComparison.OrdinalIgnoreCase))
        {
            // Turns off the cheat keys in Update but leaves the console open.
            canCheat = false;
            _consoleFeedback = "<color=red>Cheat mode locked.</color>";
            if (inGameUI != null && GlobalSettings.GamePlaySettings.mapScr.heroP1 != null)
            {
                inGameUI.FlowText(inGameUI.slowText, GlobalSettings.GamePlaySettings.mapScr.heroP1, Color.gray, "[Cheat] SYSTEM LOCKED", 45);
            }
        }
        else
        {
            // Any other input, including a wrong code, only changes the status text.
            _consoleFeedback = "<color=red>Unknown command or invalid code!</color>";
        }

        // 处理完指令后清空输入栏
        _consoleInput = "";
    }
}
