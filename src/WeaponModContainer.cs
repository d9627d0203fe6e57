/*
 * A world item for buying one weapon mod. On Awake it can pick a mod at random from randomModPool,
 * and Initialize then fills the BeOperational prompt, icon and price label from the mod's data.
 * While enabled, interacting calls DoOption, which charges the interacting character's coins and
 * moves the mod into their backpack, or shows a red message when they can't pay. A successful
 * purchase destroys the container.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

[RequireComponent(typeof(BeOperational))]
public class WeaponModContainer : MonoBehaviour
{
    [Header("模组池配置")]
    [Tooltip("如果是手动放置在场景中的，将从这个列表中随机选一个。如果是掉落生成的，则会自动覆盖。")]
    public List<WeaponModSO> randomModPool;
    [Header("核心数据")]
    public WeaponModSO modData;
    [HideInInspector]
    public int itemName; 
    [Tooltip("是否在唤醒时自动从池中随机挑选")]
    public bool autoRandomOnAwake = true;
    [Header("视觉引用")]
    public SpriteRenderer spriteRenderer;
    public TextMeshPro priceText; 
    [Tooltip("拾取音效")]
    public AudioClip acitonAudio;
    
    protected BeOperational operationalScript;

    private void Awake()
    {
        // 1. 组件初始化与交互绑定
        operationalScript = GetComponent<BeOperational>();
        // BeOperational is guaranteed by RequireComponent, and Awake runs before OnEnable, so the
        // subscription in OnEnable finds it set.
        operationalScript.optionCode = this;

        // 2. 随机逻辑：必须在初始化视觉之前执行
        // 这样下方的 if (modData != null) 才能判断到已经被选出来的 modData
        if (autoRandomOnAwake && randomModPool != null && randomModPool.Count > 0)
        {
            int index = Random.Range(0, randomModPool.Count);
            // The upper bound is exclusive for integers, so every index from 0 to Count − 1 can
            // come up.
            modData = randomModPool[index];
        }

        // 3. 数据驱动视觉和文本
        if (modData != null)
        {
            Initialize(modData);
        }
    }

    /// <summary>
    /// 手动初始化或随机选中后调用此方法完成视觉更新
    /// </summary>
    public void Initialize(WeaponModSO data)
    {
        modData = data;
        if (modData == null) return;

        itemName = modData.modID;
        string coinName = GlobalSettings.GamePlaySettings.GetGameString(28);
        // A price of 0 leaves both the condition and the floating label empty; a price of 15 shows
        // as 15 followed by the coin name.
        string priceCondition = modData.price > 0 ? $" <color=yellow>({modData.price} {coinName})</color>" : "";
        
        operationalScript.itemName = itemName;
        operationalScript.actionCondition = priceCondition; 
        operationalScript.actionInfo = -1;
        
        // 刷新视觉
        if (spriteRenderer != null) 
        {
            spriteRenderer.sprite = modData.icon;
        }

        // 刷新价格浮动文本
        if (priceText != null)
        {
            priceText.text = modData.price > 0 ? $"{modData.price} {coinName}" : "";
        }
    }

    void OnEnable() { if (operationalScript != null) operationalScript.onOption += DoOption; }
    void OnDisable() { if (operationalScript != null) operationalScript.onOption -= DoOption; }

    public void DoOption()
    {
        GameObject player = operationalScript.oprator;
        if (player == null) return;
        Basic_CharactorController controller = player.GetComponent<Basic_CharactorController>();
        if (controller == null) return;

        // Equal coins are enough: 25 coins buy a 25-coin mod and leave 0.
        if (controller.backPackScr.coin >= modData.price)
        {
            if (acitonAudio)
                AudioManager.Instance.PlaySFXAtPosition(acitonAudio, transform.position, 1f);
            BuySuccess(controller);
        }
        else
        {
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, 
                player, Color.red, GlobalSettings.GamePlaySettings.GetGameString(32) ?? "", 30);
        }
    }

    private void BuySuccess(Basic_CharactorController player)
    {
        player.backPackScr.coin -= modData.price;
        player.backPackScr.ownedWeaponMods.Add(modData);
        // Destroying the object also runs OnDisable, which unhooks DoOption.
        Destroy(gameObject);
    }
}
