/*
 * Shows a fill-image reload bar and hides the crosshair while the character's active weapon is
 * reloading. Every frame, Update first has CalculateReloadState derive a progress value and set
 * _isReloading from the weapon's Dofire data. UpdateDisplay then applies both to the UI.
 * _isReloading is the state shared between the two calls, so the calculation must run first.
 */
using UnityEngine;
using UnityEngine.UI; // 必须引入

public class ReloadProgressUI : MonoBehaviour
{
    [Header("核心引用")]
    [Tooltip("绑定角色控制器")]
    public Basic_CharactorController characterController;

    [Tooltip("UI的根节点对象 (即 ReloadRoot)")]
    public GameObject reloadRootObj;

    [Tooltip("准星的根节点对象 (即 Crosshair)")]
    public GameObject crosshairRootObj;

    [Tooltip("斩杀提示根节点")]
    public GameObject slashImage;

    [Tooltip("显示进度的图片 (Image Type 必须为 Filled)")]
    public Image reloadFillImage;

    // 内部状态
    private bool _isReloading;

    /// <summary>
    /// Only logs missing references and does not disable the component. UpdateDisplay null-checks
    /// each object before using it.
    /// </summary>
    private void Awake()
    {
        // 自动查错，防止忘记拖拽
        if (reloadFillImage == null) Debug.LogError("请绑定 Reload Fill Image!");
        if (reloadRootObj == null) Debug.LogError("请绑定 Reload Root Obj!");
        if (crosshairRootObj == null) Debug.LogWarning("未绑定 Crosshair Root Obj，准星隐藏功能将不生效。");
    }

    private void Update()
    {
        // 1. 计算当前状态 (只返回进度和布尔值，不修改UI)
        CalculateReloadState(out float progress);

        // 2. 集中更新显示
        UpdateDisplay(progress);
    }

    /// <summary>
    /// 逻辑层：只负责计算状态，不碰UI
    /// </summary>
    private void CalculateReloadState(out float progress)
    {
        // 默认值
        progress = 0f;
        // Resetting here means any early return below reads as not reloading, so the bar hides and
        // the crosshair shows.
        _isReloading = false;

        // 安全检查
        if (characterController == null) return;
        if (characterController.weapon_Scr == null || characterController.weapon_Scr.Length == 0 ||
            characterController.weapon_Active < 0) return;

        Basic_Weapon currentWeapon = characterController.weapon_Scr[characterController.weapon_Active];
        // weapon_Active indexes weapon_Scr. A weapon whose object is inactive in the hierarchy
        // also counts as not reloading.
        if (currentWeapon == null || !currentWeapon.gameObject.activeInHierarchy) return;

        // Both flags must hold, so a weapon with needReload false never shows the bar even while
        // isReloading is set.
        if (currentWeapon.Dofire.needReload && currentWeapon.Dofire.isReloading)
        {
            _isReloading = true;

            float total = currentWeapon.Dofire.reloadTime;
            float current = currentWeapon.Dofire.reloadTimeNow;

            // Example: reloadTime 2 and reloadTimeNow 0.5 give a fill of 1 - 0.25 = 0.75. Clamp01
            // keeps results within 0..1, and a zero or negative total shows a full bar instead of
            // dividing.
            if (total > 0)
            {
                // 计算显示比例
                progress = Mathf.Clamp01(1f - (current / total));
            }
            else
            {
                // 如果总时间为0立刻完成
                progress = 1f;
            }
        }
    }

    /// <summary>
    /// 表现层：独立控制所有开关和数值
    /// </summary>
    private void UpdateDisplay(float progress)
    {
        // --- 1. 进度图控制 ---
        if (reloadRootObj != null)
        {
            // 只有在换弹时才显示进度条，换弹结束立刻隐藏
            if (_isReloading)
            {
                // The activeSelf checks avoid calling SetActive every frame when nothing changed.
                if (!reloadRootObj.activeSelf)
                    reloadRootObj.SetActive(true);

                // fillAmount only has a visible effect when the Image type is Filled.
                if (reloadFillImage != null)
                    reloadFillImage.fillAmount = progress;
            }
            else
            {
                // 只要没在换弹，无论之前是怎样的状态，强制关掉
                if (reloadRootObj.activeSelf)
                    reloadRootObj.SetActive(false);
            }
        }

        // --- 2. 准星控制 ---
        if (crosshairRootObj != null)
        {
            // The crosshair is the inverse of the bar: it is hidden on exactly the frames the bar
            // is shown.
            bool shouldShowCrosshair = !_isReloading;

            // 只有状态不一致时才 SetActive，节省性能
            if (crosshairRootObj.activeSelf != shouldShowCrosshair)
            {
                crosshairRootObj.SetActive(shouldShowCrosshair);
            }
        }
    }

    /// <summary>
    /// The editor calls Reset when the component is added or reset. If no controller is assigned,
    /// it picks the first Basic_CharactorController found in the scene.
    /// </summary>
    private void Reset()
    {
        if (characterController == null)
            characterController = FindObjectOfType<Basic_CharactorController>();
    }
}
