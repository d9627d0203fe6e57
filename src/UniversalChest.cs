/*
 * Chest that opens once through its BeOperational component and drops one reward picked at random
 * from several pools. Awake points the component's optionCode at this script, and
 * OnEnable/OnDisable add and remove PerformOpen on its onOption event. PerformOpen spawns the
 * reward, marks the interaction spent, and plays the sound, animation and effect. It then either
 * zeroes a LiveObject's health or, without one, freezes the animator and shows the opened sprite.
 * A spawned reward carrying Item_ChestOutPut gets a random toss and is parented under the map's
 * drop container.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(BeOperational))]
public class UniversalChest : MonoBehaviour
{
    [Tooltip("操作特效")]public GameObject opEffect;

    [Header("奖励池配置")]
    public List<RelicData> relicPool;               // 遗物列表
    public List<WeaponScriptObject> weaponPool;     // 武器列表
    public List<WeaponModSO> modPool;               // 武器模块列表
    [Tooltip("掉落包池 (如: DropCoin_Big)")]
    public List<GameObject> dropPackagePool;        // 直接掉落的包（如金币堆）
    [Tooltip("可使用道具池 (仅放包含 ItemUse 的预制体)")]
    public List<GameObject> usableItemPool;         // 消耗品列表

    [Header("表现设置")]
    public Animator animator;
    public AnimationClip openClip;
    public AudioClip openAudio;
    public SpriteRenderer chestRenderer;
    public Sprite openedSprite;

    private BeOperational optionScr;
    private bool isOpen = false;

    void Awake()
    {
        optionScr = GetComponent<BeOperational>();
        // 核心：将交互逻辑指向this。
        optionScr.optionCode = this; 

        // Falls back to a SpriteRenderer on this object because PerformOpen later writes the
        // opened sprite to chestRenderer.
        if (chestRenderer == null) chestRenderer = GetComponent<SpriteRenderer>();
    }
	private void Start()
	{
        optionScr.itemName = 194;
        optionScr.offsetY = 8;
    }

    /// <summary>
    /// Subscribing on enable and unsubscribing on disable means a disabled chest ignores
    /// interaction; the null check covers an unset optionScr.
    /// </summary>
    void OnEnable() { if (optionScr != null) optionScr.onOption += PerformOpen; }
    void OnDisable() { if (optionScr != null) optionScr.onOption -= PerformOpen; }

    public void PerformOpen()
    {
        // isOpen turns every later call into a no-op, so one chest pays out at most once.
        if (isOpen) return;
        isOpen = true;

        #region 生成奖励逻辑
        CreateRandomOutput(); 
        #endregion

        // Leaves the interaction component with no uses left and not operable.
        optionScr.useNum = 0;
        optionScr.canBeOption = false;

        if (openAudio) AudioManager.Instance.PlaySFXAtPosition(openAudio, transform.position);
        if (animator && openClip) animator.Play(openClip.name, 0, 0);
        if (opEffect) Instantiate(opEffect, transform.position, Quaternion.identity);

        // With a LiveObject present, its health is forced to zero instead of swapping the sprite.
        // Otherwise the animator is disabled first so it no longer drives the renderer, then the
        // opened sprite is set.
        if (TryGetComponent<LiveObject>(out var live))
        {
            if (live.healthReal > 0) live.healthReal = 0;
        }
        else
        {
            if (animator) animator.enabled = false;
            if (openedSprite != null) chestRenderer.sprite = openedSprite;
        }
    }

    private void CreateRandomOutput()
    {
        // Every pool entry becomes one candidate, so each item has equal odds whatever its pool: 3
        // relics and 1 weapon give the weapon a 1 in 4 chance. Null lists are skipped.
        List<RewardItem> availableRewards = new List<RewardItem>();

        // 1. 汇总所有非空列表中的内容
        if (relicPool != null) foreach (var item in relicPool) availableRewards.Add(new RewardItem { type = RewardItem.RewardType.Relic, relicData = item });
        if (weaponPool != null) foreach (var item in weaponPool) availableRewards.Add(new RewardItem { type = RewardItem.RewardType.Weapon, weaponData = item });
        if (modPool != null) foreach (var item in modPool) availableRewards.Add(new RewardItem { type = RewardItem.RewardType.WeaponMod, modData = item });
        if (dropPackagePool != null) foreach (var item in dropPackagePool) availableRewards.Add(new RewardItem { type = RewardItem.RewardType.DropPackage, itemPrefab = item });
        if (usableItemPool != null) foreach (var item in usableItemPool) availableRewards.Add(new RewardItem { type = RewardItem.RewardType.UsableItem, itemPrefab = item });

        // With every pool empty or null the chest still opens but drops nothing. The int overload
        // of Random.Range excludes its maximum, so the pick stays within 0..Count-1.
        if (availableRewards.Count == 0) return;

        // 2. 随机挑选一项
        RewardItem selected = availableRewards[Random.Range(0, availableRewards.Count)];
        
        GameObject spawned = null;

        // 3. 根据类型执行生成逻辑
        switch (selected.type)
        {
            case RewardItem.RewardType.Relic:
                // Relic, weapon, mod and usable-item rewards instantiate a container prefab from
                // the game progress script and hand it the chosen data; drop packages instantiate
                // the pooled prefab itself.
                spawned = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.relicPrefab, transform.position, Quaternion.identity);
                spawned.GetComponent<RelicContainer>().Initialize(selected.relicData);
                break;

            case RewardItem.RewardType.Weapon:
                spawned = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.weaponPrefab, transform.position, Quaternion.identity);
                Item_Weapon itemWeaponScr = spawned.GetComponent<Item_Weapon>();
                // Data and the initialized flag are set before GenerateRandomQuality is called on
                // the new weapon item.
                itemWeaponScr._isInitialized = true;
                itemWeaponScr.weaponData = selected.weaponData;
                itemWeaponScr.GenerateRandomQuality();
                break;

            case RewardItem.RewardType.WeaponMod:
                spawned = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.modPrefab, transform.position, Quaternion.identity);
                spawned.GetComponent<WeaponModContainer>().Initialize(selected.modData);
                break;

            case RewardItem.RewardType.DropPackage:
                // 直接掉落如金币堆的物体
                spawned = Instantiate(selected.itemPrefab, transform.position, Quaternion.identity);
                break;

            case RewardItem.RewardType.UsableItem:
                // 生成消耗品
                spawned = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.itemContainerPrefab, transform.position, Quaternion.identity);
                ItemContainer ic = spawned.GetComponent<ItemContainer>();
                ic.itemPrefab = selected.itemPrefab;
                ic.Initialize(); // 调用 ItemContainer 内部的生成逻辑
                break;
        }

        // 4. 统一处理物理抛射表现
        if (spawned != null)
        {
            if (spawned.TryGetComponent<Item_ChestOutPut>(out Item_ChestOutPut p))
            {
                p.active = true;
                // The int overload of Random.Range gives -12..11 for sideways speed, which is
                // scaled by vectorX1, and 40..49 for the upward launch.
                p.XVelocity = Random.Range(-12, 12) * GlobalSettings.GamePlaySettings.vectorX1;
                p.heightVelocity = Random.Range(40, 50);
                // Only rewards with Item_ChestOutPut are moved under the drop container; others
                // stay at the scene root.
                p.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
            }
        }
    }
}
