/*
 * Shows a portal built from MapGeneratedData and, when operated, sends players on to the next map
 * or back to the menu. Start fills in missing data from MapRNGManager, draws the three icons
 * through InitPortalVisuals and pulls the portal onto heroP1 if it is far away. OnEnable hooks
 * LateRestartCheck to the BeOperational's onOption event. Each use hides the operator, and once
 * every hero has left (at once in single player) it plays the out animation and schedules
 * RestartCheck, which prepares the next map and destroys the portal.
 */
using UnityEngine;

public class Door_Basic : MonoBehaviour
{
    [Header("生成的门数据")]
    public MapGeneratedData doorData;
    [Header("视觉组件引用")]
    public SpriteRenderer mapTypeRenderer; // 地图种类 (Child 1)
    public SpriteRenderer monsterStyleRenderer; // 怪物风格 (Child 2)
    public SpriteRenderer weatherRenderer; // 天气 (Child 3)

    [Header("精灵图库库")]
    public Sprite[] mapTypeSprites;      // 地图种类图标 (4种)
    public Sprite[] monsterStyleSprites; // 怪物风格图标 (3种)
    public Sprite[] weatherSprites;      // 天气图标 (4种)

    [Tooltip("物品名称")]
    public int itemName;
    [Tooltip("地图控制脚本")]
    public bool backToMenu;
    [Tooltip("地图控制脚本")]
    public MapCreator mapScr;
    [Tooltip("怪物投放控制脚本")]
    public EnemyPutter enmScr;
    [Tooltip("关联操作脚本")]
    public BeOperational optionScr;
    [Tooltip("出场音效")]
    public AudioClip enterAudio;
    [Tooltip("传送音效")]
    public AudioClip outAudio;
    [Tooltip("退出动画")]
    public AnimationClip outClip;
    [Tooltip("退出特效")]
    public GameObject outEffect;
    Animator animator;
    private float baseScale = 1f;
    void Awake()
    {
        // Awake runs before OnEnable, so optionScr is already set when OnEnable subscribes to its
        // onOption event.
        optionScr = gameObject.GetComponent<BeOperational>();
        animator = gameObject.GetComponent<Animator>();
        mapScr = GlobalSettings.GamePlaySettings.mapScr;
    }
    //初始化
    public void InitPortalVisuals()
    {
        if (doorData == null) return;

        // 1. 地图种类 (1-N 映射到 Sprite 0-(N-1)，为 0 则不显示图标)
        if (mapTypeSprites.Length >= doorData.mapTypeIndex && doorData.mapTypeIndex > 0)
        {
            mapTypeRenderer.sprite = mapTypeSprites[doorData.mapTypeIndex - 1];
        }

        // 2. 怪物等级(不加tricky)
        if (doorData.monsterStyleLevel > 0 && doorData.monsterStyleIndex < 3)
        {
            monsterStyleRenderer.gameObject.SetActive(true);
            monsterStyleRenderer.sprite = monsterStyleSprites[doorData.monsterStyleIndex];
        }

        // 3. 天气状况
        if (doorData.weatherLevel > 0 && doorData.weatherIndex>0)
        {
            weatherRenderer.gameObject.SetActive(true);
            weatherRenderer.sprite = weatherSprites[doorData.weatherIndex - 1];
            
            // 套用基准放大倍率 1.15^(Level-1)
            float scaleMultiplier = Mathf.Pow(1.15f, doorData.weatherLevel - 1);
            weatherRenderer.transform.localScale = Vector3.one * scaleMultiplier;
        }
        else
        {
            weatherRenderer.gameObject.SetActive(false);
        }
    }






    void OnEnable()
    {
        optionScr.onOption += LateRestartCheck;
    }
    void OnDisable()
    {
        optionScr.onOption -= LateRestartCheck;
    }
    /// <summary>
    /// 离玩家过远时移到玩家位置
    /// </summary>
    void DisProtecet()
    {
        // Distance is measured in 2D against heroP1 only; beyond 50 units the portal snaps onto
        // that hero.
        if(Vector2.Distance(transform.position, GlobalSettings.GamePlaySettings.mapScr.heroP1.transform.position) > 50)
        {
            transform.position = GlobalSettings.GamePlaySettings.mapScr.heroP1.transform.position; //初始化位置
        }
    }
    void Start()
    {
        // 如果数据为空，则生成随机数据
        if (doorData == null || doorData.mapTypeIndex == 0)
        {
            doorData = MapRNGManager.Instance.GenerateDoorData();
        }

        // 初始化显示
        InitPortalVisuals();
        AudioManager.Instance.PlaySFXAtPosition(enterAudio, transform.position, 2f);
        DisProtecet();
    }

    /// <summary>
    /// Runs on every onOption event. The operator is always paused, given the leave effect and
    /// hidden. The portal itself fires only when r is true: in single player, or in co-op once both
    /// heroP1 and heroP2 are inactive.
    /// </summary>
    public void LateRestartCheck()
    {
        var r = false;
        var playerScr = optionScr.oprator.GetComponent<Basic_CharactorController>();
        var pos = optionScr.oprator.transform.position;
        playerScr.isPause = true;
        AudioManager.Instance.PlaySFX(outAudio.name, 2f);
        ObjectPoolManager.Instance.GetObject(outEffect, pos, transform.rotation);
        playerScr.FreshUI();
        playerScr.playerUIManager.EnableSwordUI();
        optionScr.oprator.SetActive(false);
        if (GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer == false)
        {
            if (GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.heroP1.activeInHierarchy == false && GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.heroP2.activeInHierarchy == false)
            {
                r = true;

            }
        }
        else
        {
            r = true;
        }

        if (r == true)
        {
            optionScr.useNum--; 
            // Called by name after 0.2 s, so renaming RestartCheck would stop this call from
            // finding it.
            Invoke("RestartCheck", 0.2f);
            // Play takes a state name, so the Animator needs a state named exactly like outClip.
            animator.Play(outClip.name.ToString(), 0);
            GlobalSettings.GamePlaySettings.SetEnemyCanAttack(false);
        }
    }

    /// <summary>
    /// With backToMenu set, resets the tutorial, chapter 0, stage -1, events, brick style and both
    /// heroes before PreNextMap. Otherwise it only clears a pending goCamp flag, setting stage -1.
    /// The portal destroys itself in both cases.
    /// </summary>
    public void RestartCheck()
    {
        // 1. 教程逻辑判断
        // 如果是从书页教程出来的，直接关闭教程
        if (GlobalSettings.GamePlaySettings.inGameEvents.inTutorial && 
            GlobalSettings.GamePlaySettings.inGameEvents.tutorialProgressIndex == 7)
        {
            GlobalSettings.GamePlaySettings.inGameEvents.inTutorial = false;
        }

        // ==================== 场景切换执行 ====================

        if (backToMenu)
        {
            GlobalSettings.GamePlaySettings.gameProgressScr.tutorialMng.gameObject.SetActive(false);
            GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter = 0;
            GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.Reset();
            GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentStage = -1;
            GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.inTutorial = false;
            MapManager.Instance.FreshBrickStyle(GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.chapterData[0].managerPack.brickStylePackage);
            if(mapScr.hero1Scr) mapScr.hero1Scr.Reset();
            if(mapScr.hero2Scr) mapScr.hero2Scr.Reset();
            mapScr.PreNextMap();
        }
        else
        {
            // 回营地逻辑 (从书页进入)
            if (GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.goCamp)
            {
                GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.goCamp = false;
                GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentStage = -1;
            }
            mapScr.PreNextMap();
        }

        Destroy(gameObject);
    }
}
