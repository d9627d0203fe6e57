/*
 * Drives a health bar that follows one bound character. Each LateUpdate recycles the bar once the
 * character is gone or dead, shows or hides the root, and, while visible and unpaused, calls SetHP
 * to rebuild widths, colours, layer count, break line and armor strip before placing the UI above
 * the character. Health beyond hpPerLayer is split into layers: the red bar shows only the current
 * layer and the inner bar takes the colour of the layer below. A white bar trails the red one
 * after damage. A lifetime countdown recycles enemy bars, with bosses first playing a pulse
 * coroutine.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections; // 引入协程命名空间

[RequireComponent(typeof(RecyclableObject))]
public class EnemyHPBar : MonoBehaviour
{
    [Tooltip("绑定角色对象")]
    public GameObject bindObj;
    /// <summary>
    /// Read every frame; LateUpdate recycles the bar when this is null or isAlive is false, so
    /// later code can use it without checks.
    /// </summary>
    public Basic_CharactorController bindScr;

    [Tooltip("角色名字")]
    public Text nameText;

    [Tooltip("UI根节点")]
    public GameObject root;

    /// <summary>
    /// Passed to SetUI each frame to place the bar above bindObj.
    /// </summary>
    public RectTransform uiTrans; // 你的正式UI根节点（层级面板）
    public bool isHeroBar = false;

    /// <summary>
    /// Armor widths are armor points times this, e.g. 3 armor at 256 gives a 768-wide strip.
    /// </summary>
    public float unitWidth = 256f;

    [Header("UI组件引用")]
    public Text hpValueText;
    public Text hpValueTextShadow;
    [Tooltip("显示层数的文字 (如 x2)")]
    public Text layerText;

    public Image healthBarRed;
    public Image healthBarWhite;
    public Image healthBarInner;
    public Image blackBar;
    public RectTransform breakLine;

    [Header("小怪宽度调节")]
    public float hpToWidthWeight = 6f;
    public float baseWidthOffset = 50f;

    [Header("Boss/叠层显示参数")]
    public float hpPerLayer = 200f;
    public float fixedWidthThreshold = 200f;
    public float fixedMaxWidth = 300f;

    /// <summary>
    /// Entry 0 is the colour for layer 0 and for team 1's inner bar; entries 1 to 5 are cycled by
    /// GetLayerColor for layers 1 and up.
    /// </summary>
    private Color[] layerColors = new Color[]
    {
        new Color(0.12f, 0.12f, 0.12f),
        new Color(0.85f, 0.15f, 0.15f),
        new Color(0.92f, 0.63f, 0.13f),
        new Color(0.60f, 0.20f, 0.80f),
        new Color(0.15f, 0.45f, 0.90f),
        new Color(0.15f, 0.85f, 0.50f)
    };

    [Header("护盾平铺设置")]
    public RectTransform armorRoot;      // 护盾主容器 (控制长度裁剪)
    public RectTransform armorBackRect;  // 护盾底色 (承载 Tiled 背景，长度等于最大值)
    public RectTransform armorFrontRect; // 护盾前景 (长度等于当前值)

    [Header("其他设置")]
    public float whiteBarCatchUpSpeed = 10f;
    /// <summary>
    /// Seconds left before expiry handling; reset to displayDuration on every enable.
    /// </summary>
    public float lifeTime = 0f;
    public float displayDuration = 5f;
    /// <summary>
    /// Serves both as the remaining-lifetime point where a boss starts pulsing and as the total
    /// length of that pulse animation.
    /// </summary>
    public float disappearAnimationStartTime = 1f;
    public int pulseCount = 4;
    public float pulseScaleMultiplier = 1.15f;

    private RectTransform redBarRect;
    private RectTransform whiteBarRect;
    private RectTransform innerBarRect;
    private RectTransform blackBarRect;
    private RectTransform layerTextRect;

    private bool isAnimatingDisappearance = false;
    private Coroutine disappearCoroutine;

    private RecyclableObject recyclableComponent;
    /// <summary>
    /// Makes OnEnable call FreshNameText only once per use; RecycleBar clears it so a reused bar
    /// names itself again.
    /// </summary>
    private bool _setName = false;

    public void FreshNameText()
    {
        // The flag is only set when both references exist, so a bar enabled before binding retries
        // on its next enable.
        if (bindScr && nameText != null)
        {
            if (bindScr.team == 1 && bindScr.myUnitType == Basic_CharactorController.unitType.Hero && GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer == false)
            {
                // A hero matching neither hero1Scr nor hero2Scr keeps whatever text it already
                // had.
                if (bindScr == GlobalSettings.GamePlaySettings.mapScr.hero1Scr)
                {
                    nameText.color = Color.white;
                    nameText.text = "P1";
                }
                if (bindScr == GlobalSettings.GamePlaySettings.mapScr.hero2Scr)
                {
                    nameText.color = Color.green;
                    nameText.text = "P2";
                }
            }
            else
            {
                nameText.text = "";
            }
            _setName = true;
        }
    }

    void Awake()
    {
        // RequireComponent ensures this is present, but RecycleBar still falls back to Destroy if
        // it is null.
        recyclableComponent = GetComponent<RecyclableObject>();

        if (healthBarRed != null) redBarRect = healthBarRed.rectTransform;
        if (healthBarWhite != null) whiteBarRect = healthBarWhite.rectTransform;
        if (healthBarInner != null) innerBarRect = healthBarInner.rectTransform;
        if (blackBar != null) blackBarRect = blackBar.rectTransform;
        if (layerText != null) layerTextRect = layerText.rectTransform;

        // Centre anchors make anchoredPosition relative to the parent centre; the left pivot makes
        // the bars grow rightwards from startX while the black frame stays centred.
        SetupRect(redBarRect, new Vector2(0f, 0.5f));
        SetupRect(whiteBarRect, new Vector2(0f, 0.5f));
        SetupRect(innerBarRect, new Vector2(0f, 0.5f));
        SetupRect(blackBarRect, new Vector2(0.5f, 0.5f));

        if (layerTextRect != null) SetupRect(layerTextRect, new Vector2(0f, 0.5f));
        if (breakLine != null) SetupRect(breakLine, new Vector2(0.5f, 0.5f));
    }

    private void OnEnable()
    {
        // Pooled bars come back through OnEnable, so lifetime, animation flag and scale are reset;
        // the pulse can leave the scale at zero.
        lifeTime = displayDuration;
        isAnimatingDisappearance = false;
        transform.localScale = Vector3.one;

        if (whiteBarRect != null && redBarRect != null)
        {
            // Snaps the white bar to the red width so a reused bar does not animate from its
            // previous size.
            whiteBarRect.sizeDelta = redBarRect.sizeDelta;
        }

        if (_setName == false && isHeroBar)
        {
            FreshNameText();
        }
    }

    /// <summary>
    /// Sizes the armor strip in armor units: the root and back are set to the maximum armor, the
    /// front to the current armor plus armorRegenAccumulator, and the strip is hidden when there is
    /// no maximum armor or a hero is full on both health and armor.
    /// </summary>
    void UpdateArmorTiledUI()
    {
        if (armorBackRect == null || armorFrontRect == null || bindScr == null || armorRoot == null) return;

        // Maximum values include buff bonuses when a buffManager exists.
        float maxArmor = bindScr.armorMax + (bindScr.buffManager != null ? bindScr.buffManager.moreArmor : 0);
        float maxHP = bindScr.healthMax + (bindScr.buffManager != null ? bindScr.buffManager.moreHp : 0);

        if (maxArmor <= 0)
        {
            // SetActive is only called when the state changes, as in the rest of this class.
            if (armorRoot.gameObject.activeSelf) armorRoot.gameObject.SetActive(false);
            return;
        }

        bool shouldShowArmor = true;

        // 英雄满血满甲时不显示护盾条
        if (isHeroBar && bindScr.healthReal >= maxHP - 0.1f && bindScr.armorReal >= maxArmor - 0.1f)
        {
            shouldShowArmor = false;
        }

        if (shouldShowArmor)
        {
            float maxArmorWidth = maxArmor * unitWidth;
            armorRoot.sizeDelta = new Vector2(maxArmorWidth, armorRoot.sizeDelta.y);
            armorBackRect.sizeDelta = new Vector2(maxArmorWidth, armorBackRect.sizeDelta.y);

            // armorRegenAccumulator is added to armorReal, so it widens the front beyond the whole
            // armor value.
            float currentArmorWidth = (bindScr.armorReal + bindScr.armorRegenAccumulator) * unitWidth;
            armorFrontRect.sizeDelta = new Vector2(currentArmorWidth, armorFrontRect.sizeDelta.y);

            if (!armorRoot.gameObject.activeSelf) armorRoot.gameObject.SetActive(true);
        }
        else
        {
            if (armorRoot.gameObject.activeSelf) armorRoot.gameObject.SetActive(false);
        }
    }

    void SetupRect(RectTransform rect, Vector2 pivot)
    {
        if (rect == null) return;
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = pivot;
    }

    /// <summary>
    /// Clears the character's back-reference and stops any pulse before returning the object to the
    /// pool, so a stopped coroutine cannot recycle the bar again after it is reused.
    /// </summary>
    public void RecycleBar()
    {
        _setName = false;
        if (bindScr) bindScr.hpBar = null;

        if (disappearCoroutine != null)
        {
            StopCoroutine(disappearCoroutine);
            disappearCoroutine = null;
        }

        if (recyclableComponent != null) recyclableComponent.Recycle();
        else Destroy(gameObject);
    }

    void LateUpdate()
    {
        // Checked first so that the code below can read bindScr and bindObj freely.
        if (bindObj == null || bindScr == null || !bindScr.isAlive)
        {
            RecycleBar();
            return;
        }

        // While the character's aniCharactor is inactive, both the bar and armor strip stay
        // hidden.
        if (bindScr.aniCharactor.activeInHierarchy)
        {
            if (isHeroBar)
            {
                float maxHP = bindScr.healthMax + (bindScr.buffManager != null ? bindScr.buffManager.moreHp : 0);
                float maxArmor = bindScr.armorMax + (bindScr.buffManager != null ? bindScr.buffManager.moreArmor : 0);

                // Hero bars hide once health and armor are within 0.1 of their maxima, buffs
                // included.
                if (bindScr.healthReal >= maxHP - 0.1f && bindScr.armorReal >= maxArmor - 0.1f)
                {
                    if (root.activeSelf) root.SetActive(false);
                    if (armorRoot != null && armorRoot.gameObject.activeSelf) armorRoot.gameObject.SetActive(false);
                }
                else
                {
                    if (!root.activeSelf) root.SetActive(true);
                }
            }
            else
            {
                if (!root.activeSelf) root.SetActive(true);
            }
        }
        else
        {
            if (root.activeSelf) root.SetActive(false);
            if (armorRoot != null && armorRoot.gameObject.activeSelf) armorRoot.gameObject.SetActive(false);
        }

        // Values and lifetime only update while the bar is visible and unpaused; placement and
        // white-bar catch-up below still run every frame.
        if (root.activeSelf && !GlobalSettings.GamePlaySettings.isPause)
        {
            SetHP();
            UpdateLifetime();
        }

        // Vertical offset above the character is slashOffSet + 1.5 + height.
        CharatorController2D.Controller2D.SetUI(uiTrans, bindObj, new Vector2(0, bindScr.slashOffSet + 1.5f + bindScr.height));
        UpdateWhiteBarPosition();
    }

    /// <summary>
    /// Counts lifetime down and starts the boss pulse near the end. At zero, teetered or weak
    /// characters and team 1 characters get one more second, while anything else is recycled
    /// straight away.
    /// </summary>
    void UpdateLifetime()
    {
        if (lifeTime > 0f)
        {
            lifeTime -= Time.deltaTime;

            // Only bosses pulse out, unless teetering or weak (their bar is kept); the pulse takes
            // disappearAnimationStartTime to finish, then recycles the bar.
            if (lifeTime <= disappearAnimationStartTime && !isAnimatingDisappearance && bindScr.myUnitType == Basic_CharactorController.unitType.Boss && !bindScr.teetered && !bindScr.isWeak)
            {
                if (disappearCoroutine != null) StopCoroutine(disappearCoroutine);
                disappearCoroutine = StartCoroutine(PulseAndDestroy());
            }
        }
        else
        {
            if (bindScr.teetered == true || bindScr.isWeak == true)
            {
                lifeTime = 1f;
            }
            else if (bindScr.team == 1)
            {
                if (bindScr.healthReal == bindScr.healthMax && bindScr.armorReal == bindScr.armorMax)
                {
                    lifeTime = 1f;
                }
                else
                {
                    lifeTime = 1f;
                }
            }
            else
            {
                RecycleBar();
            }
        }
    }

    /// <summary>
    /// 核心 UI 计算逻辑：基于 healthReal (实际血量)
    /// </summary>
    public void SetHP()
    {
        // Example: maxHP 500, hpPerLayer 200, currentHP 450 gives layer CeilToInt(2.25) = 3 and
        // fill (450 - 400) / 200 = 0.25, so the red bar is a quarter wide and the label reads x3.
        float currentHP = bindScr.healthReal;
        float buffMoreHP = bindScr.buffManager != null ? bindScr.buffManager.moreHp : 0;
        float maxHP = bindScr.healthMax + buffMoreHP;

        float finalMaxWidth;
        // Bosses and units above fixedWidthThreshold always use fixedMaxWidth; smaller units scale
        // with their maximum health.
        if (bindScr.myUnitType == Basic_CharactorController.unitType.Boss || maxHP > fixedWidthThreshold)
            finalMaxWidth = fixedMaxWidth;
        else
            finalMaxWidth = Mathf.Min((maxHP * hpToWidthWeight) + baseWidthOffset, fixedMaxWidth * 0.95f);

        // --- 计算层数与比例 ---
        int currentLayerIndex = Mathf.CeilToInt(currentHP / hpPerLayer);
        // Zero or negative health gives layer 0; any positive health is at least layer 1.
        if (currentLayerIndex < 1) currentLayerIndex = currentHP > 0 ? 1 : 0;

        float currentLayerFillRate;
        // A pool that fits in one layer is shown as a plain ratio and always counts as layer 1, so
        // it never shows a layer label.
        if (maxHP <= hpPerLayer)
        {
            currentLayerFillRate = Mathf.Clamp01(currentHP / maxHP);
            currentLayerIndex = 1;
        }
        else
        {
            currentLayerFillRate = Mathf.Clamp01((currentHP - ((currentLayerIndex - 1) * hpPerLayer)) / hpPerLayer);
        }

        // --- 设置颜色 ---
        if (bindScr.team == 1)
        {
            // Team 1 keeps a fixed green bar over the entry 0 inner colour whatever its layer.
            healthBarRed.color = new Color(43f / 255f, 202f / 255f, 85f / 255f);
            if (healthBarInner != null)
                healthBarInner.color = layerColors[0];
        }
        else
        {
            healthBarRed.color = GetLayerColor(currentLayerIndex);
            if (healthBarInner != null)
                healthBarInner.color = GetLayerColor(currentLayerIndex - 1);
        }

        // --- 核心装配计算 ---
        float startX = -finalMaxWidth / 2f;

        // 黑边
        if (blackBarRect != null)
        {
            // The frame is 10 wider than the bar, fixed at 20 high, and stays centred.
            blackBarRect.sizeDelta = new Vector2(finalMaxWidth + 10f, 20f);
            blackBarRect.anchoredPosition = Vector2.zero;
        }

        // 红条 (当前层比例 * finalMaxWidth)
        SetupBarRect(redBarRect, startX, currentLayerFillRate * finalMaxWidth);

        // Inner 条 (宽度固定为 finalMaxWidth)
        SetupBarRect(innerBarRect, startX, finalMaxWidth);

        // 白条
        if (whiteBarRect != null)
            whiteBarRect.anchoredPosition = new Vector2(startX, 0f);

        if (layerText != null)
        {
            if (currentLayerIndex > 1)
            {
                layerText.gameObject.SetActive(true);
                layerText.text = "x" + currentLayerIndex.ToString();
                // The label sits 10 units right of the bar's right edge.
                layerTextRect.anchoredPosition = new Vector2(startX + finalMaxWidth + 10f, 0f);
            }
            else
            {
                layerText.gameObject.SetActive(false);
            }
        }

        // 文字 (直接显示实际的 currentHP)
        if (hpValueText != null)
        {
            // Shows the raw float with default formatting, so fractional health appears as
            // decimals.
            hpValueText.text = currentHP.ToString();
        }

        if (hpValueTextShadow != null)
        {
            hpValueTextShadow.text = currentHP.ToString();
        }

        // Runs after the width and layer are known, since the break line depends on both.
        UpdateBreakLine(finalMaxWidth, currentLayerIndex, startX, maxHP);

        UpdateArmorTiledUI();
    }

    void SetupBarRect(RectTransform rect, float startX, float width)
    {
        if (rect == null) return;
        rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
        rect.anchoredPosition = new Vector2(startX, 0);
    }

    /// <summary>
    /// Cycles entries 1 to 5: layer 1 gives 1, layer 5 gives 5, layer 6 gives ((6 - 1) % 5) + 1 = 1
    /// again; 0 or below gives entry 0.
    /// </summary>
    Color GetLayerColor(int index)
    {
        if (index <= 0) return layerColors[0];
        int colorIndex = ((index - 1) % (layerColors.Length - 1)) + 1;
        return layerColors[colorIndex];
    }

    /// <summary>
    /// Places the marker for the teeter threshold. Weak bosses use BossTempTeeterHp and all others
    /// use healthMax * teeterHPRate * teeterMultiplier. The marker shows only when the threshold is
    /// in the layer currently displayed, e.g. a threshold of 120 at 200 per layer sits at fill 0.6
    /// of layer 1.
    /// </summary>
    void UpdateBreakLine(float finalMaxWidth, int currentLayerIndex, float barStartX, float maxHP)
    {
        if (breakLine == null) return;

        float currentTeeterHp = 0f;
        if (bindScr.myUnitType == Basic_CharactorController.unitType.Boss && bindScr.isWeak)
        {
            currentTeeterHp = bindScr.BossTempTeeterHp;
        }
        else
        {
            currentTeeterHp = bindScr.healthMax * bindScr.teeterHPRate * bindScr.teeterMultiplier;
        }

        int breakLineLayerIndex = Mathf.CeilToInt(currentTeeterHp / hpPerLayer);
        // Single-layer pools keep the marker in layer 1 and measure it against maxHP.
        if (maxHP <= hpPerLayer) breakLineLayerIndex = 1;

        if (breakLineLayerIndex == currentLayerIndex && currentTeeterHp > 0 && bindScr.teeterHPRate > 0f)
        {
            breakLine.gameObject.SetActive(true);

            float breakLineLayerFillRate = maxHP <= hpPerLayer ? (currentTeeterHp / maxHP) : ((currentTeeterHp - ((breakLineLayerIndex - 1) * hpPerLayer)) / hpPerLayer);

            // 按断线所在层的比例映射到血条宽度
            float breakLineX = barStartX + (Mathf.Clamp01(breakLineLayerFillRate) * finalMaxWidth);
            breakLine.anchoredPosition = new Vector2(breakLineX, breakLine.anchoredPosition.y);
        }
        else
        {
            breakLine.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Healing that leaves the white bar more than 2 units narrower than the red snaps it up at
    /// once; otherwise it eases toward the red width by deltaTime * whiteBarCatchUpSpeed each
    /// frame.
    /// </summary>
    void UpdateWhiteBarPosition()
    {
        if (whiteBarRect == null || redBarRect == null) return;
        if (whiteBarRect.sizeDelta.x < redBarRect.sizeDelta.x - 2f)
        {
            whiteBarRect.sizeDelta = redBarRect.sizeDelta;
            return;
        }
        whiteBarRect.sizeDelta = Vector2.Lerp(whiteBarRect.sizeDelta, redBarRect.sizeDelta, Time.deltaTime * whiteBarCatchUpSpeed);
    }

    /// <summary>
    /// Splits disappearAnimationStartTime into pulseCount pulses, each half growing to
    /// pulseScaleMultiplier and half shrinking back, e.g. 1 second and 4 pulses give 0.125-second
    /// halves. The last shrink ends at zero scale, then the bar is recycled.
    /// </summary>
    IEnumerator PulseAndDestroy()
    {
        isAnimatingDisappearance = true;
        float singlePulseDuration = disappearAnimationStartTime / pulseCount;
        float halfPulseDuration = singlePulseDuration / 2f;
        // Matches the scale that OnEnable restores.
        Vector3 originalScale = Vector3.one;
        Vector3 targetScale = originalScale * pulseScaleMultiplier;

        for (int i = 0; i < pulseCount; i++)
        {
            float timer = 0f;
            while (timer < halfPulseDuration)
            {
                transform.localScale = Vector3.Lerp(originalScale, targetScale, timer / halfPulseDuration);
                timer += Time.deltaTime;
                yield return null;
            }

            timer = 0f;
            Vector3 finalScale = (i == pulseCount - 1) ? Vector3.zero : originalScale;

            while (timer < halfPulseDuration)
            {
                transform.localScale = Vector3.Lerp(targetScale, finalScale, timer / halfPulseDuration);
                timer += Time.deltaTime;
                yield return null;
            }
        }

        RecycleBar();
    }
}
