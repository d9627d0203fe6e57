/*
 * Runs the in-game HUD: inspector fields hold the canvas, health bars, floating-text prefabs and
 * boss widgets, while the three building panels are looked up, opened, closed and queried through
 * the BuildingUIType enum. Floating text is taken from ObjectPoolManager under damageTextRoot and
 * set up in one of three placement modes: a static target, a followed target, or a fixed position.
 * Start hides the cursor and initializes each assigned panel once, and Update then runs the frame
 * counter every frame.
 */
using System;
using System.Security;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public class InGameUIManager : MonoBehaviour
{
    // UI 枚举类型
    public enum BuildingUIType
    {
        /// <summary>
        /// None maps to no panel, so GetBuildingUI returns null for it and SetBuildingUIToggle logs
        /// a warning.
        /// </summary>
        None,
        SkillGrowth,   // 技能成长
        RelicGrowth,   // 神通成长
        Warehouse      // 武器仓库
    }


    [Header("基础设定")]
    [Tooltip("画布")]
    public Canvas canvas;

    [Tooltip("UI画布变换")]
    public RectTransform canvasRectTransform;

    [Tooltip("准星")]
    public RectTransform crosshair;
    
    [Tooltip("FPS数字")]
    public Text FPSText;
    
    [Tooltip("敌人血条")]
    public GameObject enemyHpBar;
    [Tooltip("友军血条")]
    public GameObject heroHpBar;
    
    [Tooltip("伤害飘字预制体")]
    public GameObject damageText;

    [Tooltip("伤害飘字预制体_暴击")]
    public GameObject damageTextStrike;

    [Tooltip("慢速飘字预制体")]
    public GameObject slowText;

    [Tooltip("普通飘字预制体")]
    public GameObject normalText;
    
    [Tooltip("飘字UI节点")]
    public RectTransform damageTextRoot;

    [Tooltip("奖励UI节点")]
    public RectTransform rewardUIRoot;

    [Tooltip("关卡时间数字")]
    public Text stageAndTime;
    
    [Tooltip("场景名称文字")]
    public Text stageShowText;
    
    [Tooltip("场景名称动画器")]
    public MenuAnimaController stageShowManager;

    [Header("BOSS显示")]
    [Tooltip("Boss名字")]
    public LegacyTextTransfer BossText;

    [Tooltip("Boss图片")]
    public Image BossSprite;

    [Tooltip("BossUI物体")]
    public GameObject bossUIObj;
    [Tooltip("BossUI脚本")]
    public BossUIManager bossUIScr;

    [Tooltip("Boss击败UI")]
    public GameObject BossKOUI;

    [Header("建筑 UI 引用")]
    public BuildingUIPanelController skillGrowthPanel;
    public BuildingUIPanelController weaponUpgradePanel;
    public BuildingUIPanelController relicUpgradePanel;

    /// <summary>
    /// Warehouse resolves to weaponUpgradePanel, and any value outside the three building kinds
    /// returns null, so callers must check the result.
    /// </summary>
    public BuildingUIPanelController GetBuildingUI(BuildingUIType type)
    {
        switch (type)
        {
            case BuildingUIType.SkillGrowth:
                return skillGrowthPanel;
            case BuildingUIType.Warehouse:
                return weaponUpgradePanel;             
            case BuildingUIType.RelicGrowth:
                return relicUpgradePanel;              
            default:
                return null;
        }
    }

    /// <summary>
    /// Activates the GameObjects of all three panels together, without calling each panel's
    /// OpenPanel.
    /// </summary>
    public void openhPanel()
    {
        skillGrowthPanel.gameObject.SetActive(true);
        weaponUpgradePanel.gameObject.SetActive(true);
        relicUpgradePanel.gameObject.SetActive(true);
    }

    /// <summary>
    /// Deactivates all three panel GameObjects at once, without calling each panel's ClosePanel.
    /// </summary>
    public void closeGrowthPanel()
    {
        skillGrowthPanel.gameObject.SetActive(false);
        weaponUpgradePanel.gameObject.SetActive(false);
        relicUpgradePanel.gameObject.SetActive(false);
    }
    /// <summary>
    /// 是否有建筑 UI 正在打开
    /// </summary>
    public bool IsAnyBuildingUIOpen()
    {
        // A panel counts as open only when it is assigned, its canvas is enabled and its
        // GameObject is active in the hierarchy, and the first match returns true at once.
        if (skillGrowthPanel != null && skillGrowthPanel.canvas.enabled && skillGrowthPanel.gameObject.activeInHierarchy)
            return true;

        if (weaponUpgradePanel != null && weaponUpgradePanel.canvas.enabled && weaponUpgradePanel.gameObject.activeInHierarchy)
            return true;

        if (relicUpgradePanel != null && relicUpgradePanel.canvas.enabled && relicUpgradePanel.gameObject.activeInHierarchy)
            return true;

        return false;
    }

    public void SetBuildingUIToggle(BuildingUIType type, bool state)
    {
        BuildingUIPanelController panel = null;

        switch (type)
        {
            case BuildingUIType.SkillGrowth:
                panel = skillGrowthPanel;
                break;
            case BuildingUIType.Warehouse:
                panel = weaponUpgradePanel;
                break;
            case BuildingUIType.RelicGrowth:
                panel = relicUpgradePanel;
                break;
            default:
                break;
        }

        // Opening always calls OpenPanel, even if the panel is already showing, while closing is
        // skipped for a panel that is inactive in the hierarchy.
        if (panel != null)
        {
            if (state)
            {
                panel.OpenPanel(); // 强制打开
            }
            else
            {
                if (panel.gameObject.activeInHierarchy)
                {
                    panel.ClosePanel();
                }
            }
        }
        else
        {
            // Reached for None or for a building type whose panel field is unassigned.
            Debug.LogWarning($"未找到对应的 UI 面板: {type}");
        }
    }
    /// <summary>
    /// Shows text tied to tgt with follow off, writing the string through textShower.SetString, and
    /// uses font size 35 unless the caller gives another.
    /// </summary>
    public void FlowText(GameObject txt, GameObject tgt, Color clr, string stg,int fontSize = 35)
    {
        // 从池子取 UI 元素
        GameObject instance = ObjectPoolManager.Instance.GetUIObject(txt, damageTextRoot);
        
        // 尝试获取 DamageShower
        DamageShower shower = instance.GetComponent<DamageShower>();
        // Both guards destroy the pooled instance and return, so no text appears when the prefab
        // lacks a DamageShower or its textBrowser link.
        if (shower == null)
        {
            Debug.LogError("浮动文字Prefab上缺少 DamageShower 脚本！", instance);
            Destroy(instance);
            return;
        }

        if (shower.textBrowser == null)
        {
            Debug.LogError("DamageShower 脚本中的 textBrowser 引用为空！", shower);
            Destroy(instance);
            return;
        }
        
        // Colour, string, size, target and follow flag are all set before Reset runs below, so the
        // restarted animation uses this call's values.
        shower.textBrowser.color = clr;
        shower.textShower.SetString(stg);
        shower.textBrowser.fontSize = fontSize;

        shower.target = tgt;
        shower.follow = false;
        

        // 重置动画
        shower.Reset();
    }
    
    /// <summary>
    /// Matches FlowText except that follow is true and the string is written straight to
    /// textBrowser.text.
    /// </summary>
    public void FlowTextFollow(GameObject txt, GameObject tgt, Color clr, string stg,int fontSize = 35)
    {
        // 从池子取 UI 元素
        GameObject instance = ObjectPoolManager.Instance.GetUIObject(txt, damageTextRoot);
        
        // 尝试获取 DamageShower
        DamageShower shower = instance.GetComponent<DamageShower>();
        if (shower == null)
        {
            Debug.LogError("浮动文字Prefab上缺少 DamageShower 脚本！", instance);
            Destroy(instance);
            return;
        }

        if (shower.textBrowser == null)
        {
            Debug.LogError("DamageShower 脚本中的 textBrowser 引用为空！", shower);
            Destroy(instance);
            return;
        }
        
        shower.textBrowser.text = stg;
        shower.textBrowser.color = clr;
        shower.textBrowser.fontSize = fontSize;
        shower.target = tgt;
        shower.follow = true;
        

        // 重置动画
        shower.Reset();
    }
    
    /// <summary>
    /// Places the text at a given position instead of a target, storing pos exactly as passed.
    /// </summary>
    public void FlowTextAtPos(GameObject txt, Vector3 pos, Color clr, string stg,int fontSize = 35)
    {
        // 从池子取 UI 元素
        GameObject instance = ObjectPoolManager.Instance.GetUIObject(txt, damageTextRoot);
        
        // 尝试获取 DamageShower
        DamageShower shower = instance.GetComponent<DamageShower>();
        if (shower == null)
        {
            Debug.LogError("浮动文字Prefab上缺少 DamageShower 脚本！", instance);
            Destroy(instance);
            return;
        }

        if (shower.textBrowser == null)
        {
            Debug.LogError("DamageShower 脚本中的 textBrowser 引用为空！", shower);
            Destroy(instance);
            return;
        }
        
        shower.textBrowser.text = stg;
        shower.textBrowser.color = clr;
        shower.textBrowser.fontSize = fontSize;
        shower.pos = pos;
        shower.follow = false;
        

        // 重置动画
        shower.Reset();
    }
    
    [Header("用户角色管理")]
    [Tooltip("玩家UI")]
    public PlayInGameInfo[] playInGameInfos;
    
    /// <summary>
    /// State for the frame counter: lastTime is the time of the last sample and frames counts the
    /// frames since it.
    /// </summary>
    float lastTime = 0;
    int frames = 0;

    void FreshFPS()
    {
        frames++;
        float tmpNow = Time.time;
        // Samples once at least one second has passed, for example 61 frames over 1.02 s gives
        // about 59.8 fps, and then the count restarts from the current time.
        if (tmpNow - lastTime >= 1)
        {
            float fps = frames / (Time.time - lastTime);

            frames = 0;
            lastTime = Time.time;
        }
    }

    void Start()
    {
        // Hides the system cursor as soon as the HUD starts.
        Cursor.visible = false;
        
        // 手动初始化所有 UI 面板
        if (skillGrowthPanel)
            skillGrowthPanel.InitializePanel();
        if (weaponUpgradePanel)
            weaponUpgradePanel.InitializePanel();
        if (relicUpgradePanel)
            relicUpgradePanel.InitializePanel();
    }
    
    void Update()
    {
        // Called every frame so that the frame count covers every rendered frame.
        FreshFPS();
    }
}
