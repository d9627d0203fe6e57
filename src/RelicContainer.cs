/*
 * An interactive relic pickup or shop item tied to a required BeOperational component, on which it
 * sets itself as optionCode. In Awake it draws a random relic from the pool when none is assigned,
 * then fills in the sprite and the interaction texts. Those texts are rebuilt on enable and
 * whenever the language index changes. When onOption fires, the operator pays the price unless the
 * item is free and gains the relic's buff. The relic is added to the operator's backpack list, the
 * HUD is refreshed, and the container destroys itself.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(BeOperational))]
public class RelicContainer : MonoBehaviour
{
    [Header("随机池配置")]
    public List<RelicData> randomRelicPool; // 拖入你设计好的这个房间可能出现的几种遗物
    public bool autoRandomOnAwake = true;

    [HideInInspector] public int itemName;
    [HideInInspector] public int actionInfo;

    [Header("核心数据")]
    public RelicData relicData;
    public bool isFree;

    [Header("视觉引用")]
    public SpriteRenderer spriteRenderer;

    [Tooltip("拾取音效")]
    public AudioClip acitonAudio;

    protected BeOperational operationalScript;

    private int _lastLanguageIndex = -1;

    void Awake()
    {
        operationalScript = GetComponent<BeOperational>();
        operationalScript.optionCode = this;

        // 如果没有手动赋予数据，并且开启了随机，则抽取一个
        if (relicData == null && autoRandomOnAwake && randomRelicPool != null && randomRelicPool.Count > 0)
        {
            // Random.Range with int bounds excludes the maximum, so the drawn index runs from 0 to
            // Count - 1.
            int index = Random.Range(0, randomRelicPool.Count);
            relicData = randomRelicPool[index];
        }

        // 初始化显示
        if (relicData != null)
        {
            Initialize(relicData);
        }
    }

    void Update()
    {
        // 即使物体不在屏幕上（休眠），切换语言也要能刷新
        if (GlobalSettings.GamePlaySettings.language != _lastLanguageIndex)
        {
            // _lastLanguageIndex starts at -1, so the first Update rebuilds the texts unless the
            // language index is itself -1. After that, only a change of language rebuilds them.
            RefreshUIContents();
            _lastLanguageIndex = GlobalSettings.GamePlaySettings.language;
        }
    }

    // ==================== 数据初始化 ====================

    public void Initialize(RelicData data)
    {
        relicData = data;
        if (relicData == null) return;

        itemName = relicData.nameID;

        if (spriteRenderer != null)
        {
            spriteRenderer.sprite = relicData.icon;
        }

        // 刷新文本
        RefreshUIContents();
    }

    public void RefreshUIContents()
    {
        if (relicData == null || operationalScript == null) return;

        operationalScript.itemName = relicData.nameID;

        float val = relicData.effectValue;

        // 【核心逻辑】如果面板没填 effectValue (默认0)，去读 Buff 里的第一个属性值
        if (Mathf.Approximately(val, 0f) && relicData.buffPrefab != null)
        {
            Basic_Buff buff = relicData.buffPrefab.GetComponent<Basic_Buff>();
            if (buff != null && buff.Modifiers != null && buff.Modifiers.Length > 0)
            {
                val = buff.Modifiers[0].Value;
            }
        }

        // 自动转整数处理
        int displayValue = (Mathf.Abs(val) < 1f && val != 0f) ? Mathf.RoundToInt(val * 100f) : Mathf.RoundToInt(val);

        // The display value above keeps its sign: 0.15 gives 15, -0.2 gives -20 and 2.4 gives 2.
        // The description format ID is nameID times ten plus one.
        string rawFormat = GlobalSettings.GamePlaySettings.GetGameString(relicData.nameID * 10 + 1);
        string filledDesc = "";
        try
        {
            filledDesc = string.Format(rawFormat, displayValue);
        }
        catch
        {
            // If the format string has a placeholder with no matching argument, such as {1},
            // string.Format throws and the unformatted text is shown instead.
            filledDesc = rawFormat;
        }

        string priceText = "";
        // Price text appears only for paid items with a positive price, followed by the game
        // string with ID 28.
        if (!isFree && relicData.price > 0)
        {
            string coinName = GlobalSettings.GamePlaySettings.GetGameString(28);
            priceText = $"<color=yellow>({relicData.price} {coinName})</color>";
        }

        // The price line and the description are joined with a newline, so when there is no price
        // the text begins with an empty line.
        operationalScript.actionCondition = $"{priceText}\n{filledDesc}";
        operationalScript.actionInfo = -1;
    }
    // ==================== 交互逻辑 ====================

    void OnEnable()
    {
        if (operationalScript != null)
            operationalScript.onOption += DoOption;
        // Awake runs before OnEnable, so operationalScript is already set here and the handler is
        // subscribed on the first enable.
        RefreshUIContents();
    }

    void OnDisable()
    {
        if (operationalScript != null)
            operationalScript.onOption -= DoOption;
    }

    public void DoOption()
    {
        Basic_CharactorController player = operationalScript.oprator.GetComponent<Basic_CharactorController>();
        // The coin check passes at equality, so 50 coins buy a relic priced at 50. Free items skip
        // both the check and the deduction.
        if (player == null) return;

        // 检查钱
        if (isFree || player.backPackScr.coin >= relicData.price)
        {
            if (acitonAudio)
            {
                AudioManager.Instance.PlaySFXAtPosition(acitonAudio, transform.position);
            }
            BuySuccess(player);
        }
        else
        {
            string noMoneyText = GlobalSettings.GamePlaySettings.GetGameString(28);
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
                // 1. 滚动动画的目标 Transform（如果为 Null）
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText,
                gameObject,              // 2. 飘字生成的世界坐标（参考对象）
                Color.red,                // 3. 颜色
                GlobalSettings.GamePlaySettings.GetGameString(32), // 4. 文本内容
                35 // 5. 字体大小
        );
        }
    }

    private void BuySuccess(Basic_CharactorController player)
    {
        if (!isFree) player.backPackScr.coin -= relicData.price;

        if (relicData.buffPrefab != null)
        {
            CharatorController2D.Battle.GiveBuff(relicData.buffPrefab, player, player);
        }

        // Each purchase appends one entry, so duplicates count toward the ten-entry achievement
        // threshold below.
        player.backPackScr.ownedRelics.Add(relicData);
        //成就判定
        if (player.backPackScr.ownedRelics.Count >= 10 && AchievementManager.Instance != null)
        {
            AchievementManager.Instance.Unlock(AchievementID.ACH_16);
        }
        player.playerUIManager.relicHUD.RefreshRelicUI(player);

        string name = GlobalSettings.GamePlaySettings.GetGameString(relicData.nameID);
        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
                // 1. 滚动动画的目标 Transform（如果为 Null）
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText,
                player.gameObject,              // 2. 飘字生成的世界坐标（参考对象）
                Color.white,                // 3. 颜色
                $"{GlobalSettings.GamePlaySettings.GetGameString(389)}: {name}", // 4. 文本内容
                40 // 5. 字体大小
        );
        Destroy(gameObject);
    }
}
