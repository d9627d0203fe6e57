/*
 * Makes a building open its menu through the BeOperational on the same object, and shows a
 * notifier when something new is available. Awake configures BeOperational as a named, effectively
 * unlimited target, and OnEnable subscribes OpenBuildingUI to onOption. OpenBuildingUI opens the
 * UI selected by uiType, pauses play and restricts input to the operating hero. Update
 * re-evaluates the notifier once per second: SkillGrowth looks for an affordable skill node with
 * an unlocked neighbour, and other types ask UnlockDataManager about new items in their
 * categories.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// 建筑交互控制器
/// 职责：绑定交互事件 + 管理新物品红点显示 + 播放音效特效
/// 挂载在建筑上 (如武器库、技能与突变研究、遗迹研究)，利用本地化支持多语言
/// </summary>
[RequireComponent(typeof(BeOperational))]
public class BuildingInteractController : MonoBehaviour
{
    //本地化支持，设置，信息
    [Header("UI 类型选择")]
    public InGameUIManager.BuildingUIType uiType = InGameUIManager.BuildingUIType.SkillGrowth;

    [Header("本地化配置")]
    public int buildingNameID = 334;  // 显示名称
    public int buildingInfoID = 335;  // 详细说明

    [Header("新物品提示")]
    [Tooltip("新物品提醒的感叹号物体")]
    public GameObject newNotifier;

    [Header("视觉与音效")]
    public AudioClip interactSound;

    public GameObject interactEffect;

    [Header("动态检查设置")]
    private float _checkTimer;
    private const float CHECK_INTERVAL = 1f;  // 每 1 秒检查一次红点，不卡顿

    // 缓存组件引用
    private BeOperational _beOperational;
    /// <summary>
    /// Filled by Resources.FindObjectsOfTypeAll, which also returns prefab assets and inactive
    /// objects. The scene-name checks below drop the assets.
    /// </summary>
    private UnlockNodeUI[] _cachedSkillNodes;

    #region 生命周期
    void Awake()
    {
        // 自动初始化配置
        _beOperational = GetComponent<BeOperational>();
        if (_beOperational != null)
        {
            // BeOperational.Start may still replace itemName through GetName if its optionCode has
            // an int itemName field. OpenBuildingUI sets useNum back to 9999 on every use.
            _beOperational.itemName = buildingNameID;
            _beOperational.actionInfo = buildingInfoID;
            _beOperational.useNum = 9999;
            _beOperational.canBeOption = true;
        }
    }

    // 订阅/取消订阅事件
    void OnEnable()
    {
        // Paired with the unsubscribe in OnDisable, so a disabled building never opens its UI and
        // repeated enable cycles do not stack handlers.
        if (_beOperational != null)
            _beOperational.onOption += OpenBuildingUI;

        // 初始化红点
        RefreshNewNotifier();

    }

    void OnDisable()
    {
        if (_beOperational != null)
            _beOperational.onOption -= OpenBuildingUI;
    }

    // 动态刷新检查红点状态
    void Update()
    {
        if (newNotifier == null) return;

        _checkTimer += Time.deltaTime;
        // The timer resets to zero instead of carrying the remainder, so checks run at most once
        // per second.
        if (_checkTimer >= CHECK_INTERVAL)
        {
            RefreshNewNotifier();
            _checkTimer = 0f;
        }
    }
    #endregion

    #region 红点逻辑
    /// <summary>
    /// 刷新建筑红点状态 (供外部调用)
    /// </summary>
    public void RefreshNewNotifier()
    {
        if (newNotifier == null || UnlockDataManager.Instance == null) return;

        bool hasNew = false;

        // 技能与突变研究：特殊作用判断
        if (uiType == InGameUIManager.BuildingUIType.SkillGrowth)
        {
            hasNew = CheckMutationUnlockableAndAffordable();
        }
        else
        {
            // 武器库、遗迹研究：检查对应分类是否有新物品
            List<string> managedTypes = GetManagedTypes();
            hasNew = UnlockDataManager.Instance.HasNewItemsInCategories(managedTypes);
        }

        // SetActive is called only when the state actually changes.
        if (newNotifier.activeSelf != hasNew)
            newNotifier.SetActive(hasNew);
    }

    /// <summary>
    /// 技能与突变：检测是否有当前成长点够买且可以解锁的节点
    /// </summary>
    private bool CheckMutationUnlockableAndAffordable()
    {
        // The scene is searched only while the cache is empty. Once filled, the same array is
        // reused for every later check.
        if (_cachedSkillNodes == null || _cachedSkillNodes.Length == 0)
        {
            _cachedSkillNodes = Resources.FindObjectsOfTypeAll<UnlockNodeUI>();
        }

        if (_cachedSkillNodes == null || _cachedSkillNodes.Length == 0)
            return false;

        int currentGP = UnlockDataManager.Instance.currentGrowPoints;

        foreach (UnlockNodeUI node in _cachedSkillNodes)
        {
            // 跳过预制体 (只检测场景中实例化的节点)
            if (node.gameObject.scene.name == null || string.IsNullOrEmpty(node.soAddress))
                continue;

            // 只检测未解锁的节点
            if (UnlockDataManager.Instance.IsUnlockedByAddress(node.soAddress))
                continue;

            // 成长点是否足够购买
            int price = UnlockDataManager.Instance.GetPriceByAddress(node.soAddress);
            // A node counts only when it is locked, affordable with currentGrowPoints and
            // discoverable. A price of zero always passes the affordability test.
            if (currentGP >= price)
            {
                // 检查是否可解锁 (q,r 为 0,0 的起始点或者邻居存在已解锁)
                if (IsNodeDiscoverable(node))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// 判断节点是否可发现 (允许玩家买到周围的邻居)
    /// </summary>
    private bool IsNodeDiscoverable(UnlockNodeUI node)
    {
        // The origin (0,0) is always discoverable. Any other node needs an unlocked scene node at
        // one of the six axial hex offsets: for q=2, r=-1 those are (3,-1), (1,-1), (2,0), (2,-2),
        // (3,-2) and (1,0).
        if (node.q == 0 && node.r == 0) return true;

        Vector2Int[] neighbors = new Vector2Int[] {
            new Vector2Int(1, 0), new Vector2Int(-1, 0),
            new Vector2Int(0, 1), new Vector2Int(0, -1),
            new Vector2Int(1, -1), new Vector2Int(-1, 1)
        };

        foreach (UnlockNodeUI other in _cachedSkillNodes)
        {
            if (other == node || other.gameObject.scene.name == null) continue;

            foreach (var d in neighbors)
            {
                if (other.q == node.q + d.x && other.r == node.r + d.y)
                {
                    // 只有邻居处于已解锁状态，该节点才会对玩家展示可以购买
                    if (UnlockDataManager.Instance.IsUnlockedByAddress(other.soAddress))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    #endregion

    #region 交互逻辑
    /// <summary>
    /// 交互触发：打开建筑 UI 并播放表现
    /// </summary>
    private void OpenBuildingUI()
    {
        // A paused game ignores the interaction, which also prevents a second open while this UI
        // has play paused.
        if (GlobalSettings.GamePlaySettings.isPause) return;

        InGameUIManager mgr = GlobalSettings.GamePlaySettings.inGameEvents.inGameUI;
        if (mgr == null) return;
        _beOperational.useNum = 9999;

        // 播放特效和音效
        if (interactSound)
        {
            AudioManager.Instance.PlaySFXAtPosition(interactSound, transform.position);
        }
        if (interactEffect != null)
        {
            ObjectPoolManager.Instance.GetObject(interactEffect, transform.position, Quaternion.identity);
        }

        // 打开对应建筑 UI + 暂停游戏
        mgr.SetBuildingUIToggle(this.uiType, true);
        GlobalSettings.GamePlaySettings.isPause = true;
        Cursor.visible = true;
        // Passes (true, false) when heroP1 operated and (false, true) for heroP2. Any other
        // operator leaves input state unchanged.
        if (_beOperational.oprator == GlobalSettings.GamePlaySettings.mapScr.heroP1)
        {
            GlobalSettings.GamePlaySettings.inGameEvents.SetPlayersInputState(true, false);
        }
        if (_beOperational.oprator == GlobalSettings.GamePlaySettings.mapScr.heroP2)
        {
            GlobalSettings.GamePlaySettings.inGameEvents.SetPlayersInputState(false, true);
        }
        if (AudioManager.Instance != null)
        {
            // Scales from the current bgmVolume, so 0.5 becomes 0.4.
            AudioManager.Instance.SetBGMVolume(AudioManager.Instance.bgmVolume * 0.8f);
        }
    }
    #endregion

    #region 辅助方法
    private List<string> GetManagedTypes()
    {
        List<string> list = new List<string>();

        // uiType values without a case return an empty list.
        switch (uiType)
        {
            case InGameUIManager.BuildingUIType.Warehouse:
                list.Add("Weapon");
                list.Add("WeaponMod");
                break;
            case InGameUIManager.BuildingUIType.SkillGrowth:
                list.Add("Mutation");
                break;
            case InGameUIManager.BuildingUIType.RelicGrowth:
                list.Add("Relic");
                break;
        }

        return list;
    }
    #endregion
}
