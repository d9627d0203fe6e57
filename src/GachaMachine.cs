/*
 * Runs a coin-operated reward machine with a limited number of uses. Each accepted operation
 * charges currentPrice, plays feedback, spawns one random reward drawn from all pools and raises
 * the price for the next step. When uses run out, the machine kills itself or fades out. Awake
 * registers the machine with its BeOperational and sets the step-0 price. Start builds the
 * floating price UI, and OnEnable routes onOption to TryTwist. remainingUses, currentPrice and
 * isFirstTwist carry the state between twists.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(BeOperational))]
public class GachaMachine : MonoBehaviour
{
    [Header("UI 预制体")]
    public GameObject uiPrefab;

    private RelicUiManager myUI;
    /// <summary>
    /// The price charged and shown for the next twist. It is recomputed after each twist from the
    /// number of twists already done.
    /// </summary>
    private int currentPrice;
    [Header("扭蛋配置")]
    public int itemNameID = 194;
    public int initialPrice = 50;
    public int maxUses = 3;
    public float priceMultiplier = 1.5f;

    private int remainingUses;
    /// <summary>
    /// Stays true until the first paid twist; only then may the price drop to the player's coin
    /// count.
    /// </summary>
    private bool isFirstTwist = true;
    private BeOperational optionScr;
    
    // 使用哈希缓存 Shader 属性 ID
    private static readonly int FadeAmountID = Shader.PropertyToID("_FadeAmount");
    private static readonly int FadeOnID = Shader.PropertyToID("_FadeOn");
    /// <summary>
    /// Holds per-renderer overrides for the fade properties, so the fade leaves the shared material
    /// unchanged.
    /// </summary>
    private MaterialPropertyBlock propBlock;

    [Header("奖励池配置")]
    public List<RelicData> relicPool;
    public List<WeaponScriptObject> weaponPool;
    public List<WeaponModSO> modPool;
    public List<GameObject> dropPackagePool;
    public List<GameObject> usableItemPool;

    [Header("表现设置")]
    public Animator animator;
    public AnimationClip twistClip;
    public AudioClip twistAudio;
    public GameObject opEffect;
    public SpriteRenderer machineRenderer;
    public Sprite emptySprite;

    void Awake()
    {
        optionScr = GetComponent<BeOperational>();
        optionScr.optionCode = this;
        propBlock = new MaterialPropertyBlock();
        
        if (machineRenderer == null)
            machineRenderer = GetComponent<SpriteRenderer>();

        remainingUses = maxUses;
        isFirstTwist = true;
        // Step 0 is initialPrice rounded up, which is the price the UI created in Start shows.
        currentPrice = GetStepNormalPrice(0);
    }

    void Start()
    {
        CreatePriceUI();
        UpdateInteractionStatus();
    }

    private void CreatePriceUI()
    {
        if (uiPrefab == null) return;
        GameObject uiObj = Instantiate(uiPrefab);
        myUI = uiObj.GetComponent<RelicUiManager>();
        if (myUI != null)
        {
            // 高度设为 10
            myUI.Setup(transform, currentPrice, 10f);
        }
    }

    void OnEnable()
    {
        if (optionScr != null)
        {
            optionScr.onOption += TryTwist;
        }
    }
    void OnDisable()
    {
        if (optionScr != null)
        {
            optionScr.onOption -= TryTwist;
        }
    }

    void OnDestroy()
    {
        // The price UI is instantiated without a parent, so it is destroyed here explicitly.
        if (myUI != null) Destroy(myUI.gameObject);
    }

    /// <summary>
    /// On the first twist, a player holding less than the step-0 price is charged all their coins
    /// instead. With initialPrice 50 and 30 coins, the twist costs 30. Later twists use the normal
    /// step price.
    /// </summary>
    public void TryTwist()
    {
        if (remainingUses <= 0) return;

        Basic_CharactorController player = optionScr.oprator.GetComponent<Basic_CharactorController>();
        if (player == null) return;
        int firstPrice = GetStepNormalPrice(0);
        if (isFirstTwist && player.backPackScr.coin < firstPrice)
        {
            // Max turns a negative coin count into a price of 0.
            currentPrice = Mathf.Max(0, player.backPackScr.coin);
            if (myUI != null) myUI.FreshPrice(currentPrice);
        }
        
        if (player.backPackScr.coin >= currentPrice)
        {
            PerformTwist(player);
        }
        else
        {
            // When coins are short, shows game string 28 with the '不足！' suffix in red over the
            // machine; no state changes.
            string StrCoin = GlobalSettings.GamePlaySettings.GetGameString(28);
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, gameObject, Color.red, StrCoin + "不足！", 35);
        }
    }

    private void PerformTwist(Basic_CharactorController player)
    {
        player.backPackScr.coin -= currentPrice;
        player.playerUIManager.FreshCoinUI();

        remainingUses--;
        isFirstTwist = false;

        if (twistAudio) AudioManager.Instance.PlaySFXAtPosition(twistAudio, transform.position, 1f);
        if (animator && twistClip) animator.Play(twistClip.name, 0, 0f);
        if (opEffect)
        {
            // 尝试从池子获取
            GameObject effectObj = ObjectPoolManager.Instance.GetObject(opEffect, transform.position, Quaternion.identity);
            if (effectObj != null)
            {
                // 设为特效容器的子级
                if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.VFX != null)
                {
                    effectObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                }
                
                // 确保播放
                var ps = effectObj.GetComponent<ParticleSystem>();
                if (ps != null)
                {
                    ps.Play();
                }
            }
        }


        CreateRandomOutput();
        
        if (remainingUses > 0)
        {
            // step equals the twists done. With the defaults, step 1 costs 75 and step 2 costs
            // 113.
            int step = maxUses - remainingUses;
            currentPrice = GetStepNormalPrice(step);
            UpdateInteractionStatus();
        }
        else
        {
            FinishGacha();
        }
    }

    /// <summary>
    /// Rounds up after every multiplication, so the rounding compounds: 50 → 75 → ceil(112.5) =
    /// 113. Step 0 returns initialPrice.
    /// </summary>
    private int GetStepNormalPrice(int step)
    {
        float p = initialPrice;
        for (int i = 0; i < step; i++) p = Mathf.CeilToInt(p * priceMultiplier);
        return Mathf.CeilToInt(p);
    }

    private void UpdateInteractionStatus()
    {
        optionScr.itemName = itemNameID;
        optionScr.useNum = remainingUses;
        if (myUI != null) myUI.FreshPrice(currentPrice);
    }

    /// <summary>
    /// Runs once uses reach 0. It turns interaction off, removes the price UI and shows emptySprite
    /// if set. It then either sets a LiveObject's healthReal to 0 or fades the machine out and
    /// destroys it.
    /// </summary>
    private void FinishGacha()
    {
        optionScr.useNum = 0;
        optionScr.canBeOption = false;
        
        if (myUI != null) Destroy(myUI.gameObject);

        if (emptySprite != null)
        {
            machineRenderer.sprite = emptySprite;
        }
        if(TryGetComponent<LiveObject>(out var lives))
        {
            // 有生命组件时直接让其死亡
            lives.healthReal = 0;
        }
        else
        {
            StartCoroutine(FadeOutRoutine());
        }
    }

    private IEnumerator FadeOutRoutine()
    {
        yield return new WaitForSeconds(1f);
        
        float elapsed = 0f;
        
        // Reading the block first keeps any other overrides already on the renderer.
        machineRenderer.GetPropertyBlock(propBlock);
        propBlock.SetFloat(FadeOnID, 1f);

        // elapsed feeds _FadeAmount directly, rising from near 0 to 1 over about one second; the
        // last frame can push it slightly past 1.
        while (elapsed < 1f)
        {
            elapsed += Time.deltaTime;
            propBlock.SetFloat(FadeAmountID, elapsed);
            machineRenderer.SetPropertyBlock(propBlock);
            yield return null;
        }

        Destroy(gameObject);
    }


    /// <summary>
    /// Merges all pools into one list and picks an entry uniformly, so larger pools win more often.
    /// With 3 relics and 1 weapon, the weapon has a 1 in 4 chance, and a duplicated entry doubles
    /// its odds.
    /// </summary>
    private void CreateRandomOutput()
    {
        List<RewardItem> candidates = new List<RewardItem>();

        // 收集所有可能的奖励
        if (relicPool != null)
            foreach (var r in relicPool) candidates.Add(new RewardItem { type = RewardItem.RewardType.Relic, relicData = r });
        
        if (weaponPool != null)
            foreach (var w in weaponPool) candidates.Add(new RewardItem { type = RewardItem.RewardType.Weapon, weaponData = w });

        if (modPool != null)
            foreach (var m in modPool) candidates.Add(new RewardItem { type = RewardItem.RewardType.WeaponMod, modData = m });

        if (dropPackagePool != null)
            foreach (var d in dropPackagePool) candidates.Add(new RewardItem { type = RewardItem.RewardType.DropPackage, itemPrefab = d });

        if (usableItemPool != null)
            foreach (var u in usableItemPool) candidates.Add(new RewardItem { type = RewardItem.RewardType.UsableItem, itemPrefab = u });

        // With every pool empty or null nothing spawns, though PerformTwist has already taken the
        // coins and a use.
        if (candidates.Count == 0) return;

        // 随机一个
        RewardItem selected = candidates[Random.Range(0, candidates.Count)];
        GameObject spawned = null;

        // 根据类型生成预制体
        switch (selected.type)
        {
            case RewardItem.RewardType.Relic:
                spawned = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.relicPrefab, transform.position, Quaternion.identity);
                spawned.GetComponent<RelicContainer>().Initialize(selected.relicData);
                break;

            case RewardItem.RewardType.Weapon:
                spawned = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.weaponPrefab, transform.position, Quaternion.identity);
                Item_Weapon itemW = spawned.GetComponent<Item_Weapon>();
                itemW._isInitialized = true;
                itemW.weaponData = selected.weaponData;
                itemW.GenerateRandomQuality();
                break;

            case RewardItem.RewardType.WeaponMod:
                spawned = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.modPrefab, transform.position, Quaternion.identity);
                spawned.GetComponent<WeaponModContainer>().Initialize(selected.modData);
                break;

            case RewardItem.RewardType.DropPackage:
                // 掉落包通常是直接的预制体
                spawned = Instantiate(selected.itemPrefab, transform.position, Quaternion.identity);
                break;

            case RewardItem.RewardType.UsableItem:
                spawned = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.itemContainerPrefab, transform.position, Quaternion.identity);
                ItemContainer itemC = spawned.GetComponent<ItemContainer>();
                itemC.itemPrefab = selected.itemPrefab;
                itemC.Initialize();
                break;
        }

        // 执行物理弹出效果
        if (spawned && spawned.TryGetComponent<Item_ChestOutPut>(out var outComp))
        {
            outComp.active = true;
            // Integer Range excludes the upper bound, giving -12..11 times vectorX1 sideways and
            // 40..49 upward.
            outComp.XVelocity = Random.Range(-12, 12) * GlobalSettings.GamePlaySettings.vectorX1;
            outComp.heightVelocity = Random.Range(40, 50);
            outComp.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
        }
    }
}
