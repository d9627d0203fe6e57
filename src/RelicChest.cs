/*
 * Sells a chest that opens for coins when a player operates it. Awake links the required
 * BeOperational component back to this script, Start spawns the floating price UI and fills the
 * prompt, and OnEnable/OnDisable attach or detach TryOpen from the component's onOption event
 * while showing or hiding that UI. TryOpen reads the operator's coins; PerformOpen then charges
 * them, plays sound and animation, drops one random relic, shuts off further interaction and
 * zeroes an attached LiveObject's health. OpenedAnimationFlow holds a separate shader dissolve
 * sequence that ends by destroying the chest.
 */
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(BeOperational))]
public class RelicChest : MonoBehaviour
{
    // 使用静态哈希器缓存 Shader 属性 ID，这是性能优化的关键
    private static readonly int FadeAmountID = Shader.PropertyToID("_FadeAmount");
    private static readonly int FadeOnID = Shader.PropertyToID("_FadeOn");
    private static readonly int HitEffectOnID = Shader.PropertyToID("_HitEffectOn");
    private static readonly int HitEffectBlendID = Shader.PropertyToID("_HitEffectBlend");

    [Header("配置")]
    public int itemName = 194;
    /// <summary>
    /// Compared with &gt;= in TryOpen and handed to the price UI once at creation, so changing it
    /// later does not update the shown number.
    /// </summary>
    public int price = 50;

    [Header("UI 预制体")]
    public GameObject uiPrefab;
    private RelicUiManager myUI;

    [Header("偏移设置")]
    public float priceUiOffset = 5f;
    public float interactionOffset = 8f;

    [Tooltip("操作特效")] public GameObject opEffect;

    [Header("其他引用")]
    public Animator animator;
    public AnimationClip openClip;
    public AudioClip openAudio;
    public GameObject[] relicPrefabs;

    private BeOperational optionScr;
    /// <summary>
    /// Set at the very start of PerformOpen, so any later TryOpen returns at once.
    /// </summary>
    private bool isOpen = false;
    public float waitBeforeFade = 2f;
    public float fadeDuration = 1f;

    [Header("开启后淡出效果")]
    public SpriteRenderer chestRenderer;
    public Sprite openedSprite;
    private MaterialPropertyBlock propBlock;

    private void Awake()
    {
        // Fetched in Awake because OnEnable runs right after Awake and before Start, and needs
        // optionScr to subscribe.
        optionScr = GetComponent<BeOperational>();
        optionScr.optionCode = this;
        propBlock = new MaterialPropertyBlock();
        // Falls back to a SpriteRenderer on this object when none is assigned in the inspector.
        if (chestRenderer == null)
        {
            chestRenderer = GetComponent<SpriteRenderer>();
        }
    }

    private void Start()
    {
        // The UI is created here, after the first OnEnable, so that first OnEnable finds myUI null
        // and skips SetActive.
        CreatePriceUI();
        optionScr.itemName = itemName;
        optionScr.offsetY = interactionOffset;
        optionScr.actionInfo = -1;
        optionScr.actionCondition = "";
        optionScr.clr = Color.white;
    }

    /// <summary>
    /// 生成价格 UI
    /// </summary>
    private void CreatePriceUI()
    {
        if (uiPrefab == null) return;

        // 实例化 UI 预制体
        GameObject uiObj = Instantiate(uiPrefab);
        
        // 获取 RelicUiManager 组件
        myUI = uiObj.GetComponent<RelicUiManager>();

        if (myUI != null)
        {
            // 初始化 UI：跟随自己，显示指定价格
            myUI.Setup(this.transform, price, priceUiOffset);
        }
    }

    private void OnEnable()
    {
        // Paired with the removal in OnDisable so that a disabled chest ignores operations and
        // re-enabling does not add the handler twice.
        if (optionScr != null) optionScr.onOption += TryOpen;
        if (myUI != null) myUI.gameObject.SetActive(true);
    }

    private void OnDisable()
    {
        if (optionScr != null) optionScr.onOption -= TryOpen;
        if (myUI != null) myUI.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        // 确保物体销毁时，UI 也会被回收
        if (myUI != null) Destroy(myUI.gameObject);
    }

    public void TryOpen()
    {
        if (isOpen) return;

        // The operator stored on BeOperational is treated as the buyer; anything without a
        // Basic_CharactorController is ignored.
        Basic_CharactorController player = optionScr.oprator.GetComponent<Basic_CharactorController>();
        if (player == null) return;

        // For example, with price 50 a player holding 50 coins opens it and is left with 0, while
        // 49 coins shows the red message and nothing is charged.
        if (player.backPackScr.coin >= price)
        {
            PerformOpen(player);
        }
        else
        {
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, gameObject, Color.red, GlobalSettings.GamePlaySettings.GetGameString(28) + "不足！", 35);
        }
    }

    private void PerformOpen(Basic_CharactorController player)
    {
        isOpen = true;
        player.backPackScr.coin -= price;
        player.playerUIManager.FreshCoinUI();

        // 销毁自己的价格 UI
        if (myUI != null) Destroy(myUI.gameObject);


        if (openAudio) {
            AudioManager.Instance.PlaySFXAtPosition(openAudio, transform.position, 1.0f);
        }

        if (animator && openClip)
        {
            // Restarts from normalized time 0 on layer 0, using the clip name as the state name,
            // so the Animator needs a state with that exact name.
            animator.Play(openClip.name, 0, 0);
        }

        CreateRelicOutput();

        // Clearing these and removing the handler leaves the prompt inert; the later -= in
        // OnDisable is harmless because removing an absent delegate does nothing.
        optionScr.useNum = 0;
        optionScr.onOption -= TryOpen;
        optionScr.itemName = 0;

        // With a LiveObject, zero health hands removal to the death flow; only without one is the
        // opened sprite swapped in directly.
        if (this.GetComponent<LiveObject>())
        {
            this.GetComponent<LiveObject>().healthReal = 0;
        }
        else if (openedSprite != null)
        {
            // 没有 LiveObject 时直接切换为开启后的贴图
            chestRenderer.sprite = openedSprite;
        }

        // 双重保险：直接获取组件并将生命值置为 0，由死亡流程完成回收
        if (TryGetComponent<LiveObject>(out var liveObj))
        {
            liveObj.healthReal = 0;
        }
    }

    private IEnumerator OpenedAnimationFlow()
    {
        // --- 阶段 1：生成开启特效 ---
        if (opEffect)
        {
            // The effect comes from the object pool rather than Instantiate and is reparented
            // under the map's VFX node.
            GameObject effectObj = ObjectPoolManager.Instance.GetObject(opEffect, this.transform.position, Quaternion.identity);
            if (effectObj)
            {
                // 挂到地图的 VFX 节点下
                effectObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            }
        }

        if (GetComponent<Animator>())
        {
            // The Animator is switched off so it stops writing the sprite and cannot override
            // openedSprite.
            GetComponent<Animator>().enabled = false;
        }

        if (openedSprite != null)
        {
            chestRenderer.sprite = openedSprite;
        }

        // --- 阶段 2：保持显示一段时间 ---
        yield return new WaitForSeconds(0.6f);

        // --- 阶段 3：执行溶解动画 ---
        float elapsed = 0f;
        float duration = 1f;

        // Reading the current block first keeps any other per-renderer overrides already set on
        // this renderer.
        chestRenderer.GetPropertyBlock(propBlock);
        propBlock.SetFloat(HitEffectOnID, 1f);
        // 设置 Blend 为 1，让 Shader 里的噪点过渡生效
        propBlock.SetFloat(HitEffectBlendID, 1f);
        propBlock.SetFloat(FadeOnID, 1f);
        // FadeAmount ramps from 0 toward 1 over one second; at 60 fps that is about 60 steps, and
        // the last value can slightly exceed 1.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float progress = elapsed / duration;

            propBlock.SetFloat(FadeAmountID, progress);
            chestRenderer.SetPropertyBlock(propBlock);

            yield return null;
        }


        // --- 阶段 4：正式销毁 ---
        Destroy(gameObject);
    }

    private void CreateRelicOutput()
    {
        // Integer Random.Range excludes its maximum, giving 0 to Length-1 with every prefab
        // equally likely; the array needs at least one entry.
        int index = Random.Range(0, relicPrefabs.Length);
        GameObject obj = Instantiate(relicPrefabs[index], transform.position, Quaternion.identity);
        if (obj.TryGetComponent<Item_ChestOutPut>(out Item_ChestOutPut s))
        {
            // The integer range gives -12 to 11, scaled by the global vectorX1 factor.
            s.XVelocity = Random.Range(-12, 12) * GlobalSettings.GamePlaySettings.vectorX1;
            s.heightVelocity = Random.Range(80, 70);
        }
        // Parented under the map's dropThings node with the other drops.
        obj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
    }
}
