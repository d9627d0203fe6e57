/*
 * Shows one of the hero's weapons in the pause menu, picked by number, and darkens it while the
 * cursor carries a mod that doesn't fit. UpdateWeaponDisplay reads the hero's weapon array, caches
 * the weapon, and sets the icon, localized name, quality colour and slot visibility.
 * SetCompatibilityState re-applies the darkening and slot state for a given held mod. The entry
 * hides itself when there is no hero controller. The shared info panel is hidden whenever this
 * entry is enabled or disabled.
 */
using UnityEngine;
using UnityEngine.UI;
public class PauseUI_Weapon : MonoBehaviour
{

    [Header("UI组件引用")]
    [Tooltip("对应角色武器的编号 (0, 1, 2, ...)")]
    public int number;
    [Tooltip("武器图标UI图像")]
    public Image spr;
    [Tooltip("武器名称UI文本")]
    public Text wpName;
    [Tooltip("指向武器详细信息面板的脚本")]
    public WeaponInfoUI weaponScr;

    [Header("配置")]
    [Tooltip("根据武器品质设置的颜色数组 (0=白, 1=绿, 2=蓝, 3=紫, 4=红)")]
    Color[] qualityColors = new Color[]
    {
        new Color(0.8f, 0.8f, 0.8f, 1f), // 0=白
        new Color(0.2f, 1.0f, 0.2f, 1f), // 1=绿
        new Color(0.2f, 0.5f, 1.0f, 1f), // 2=蓝
        new Color(0.8f, 0.3f, 1.0f, 1f), // 3=紫
        new Color(1.0f, 0.0f, 0.0f, 1f)  // 4=红
    };

    [Header("交互表现")]
    [Tooltip("插槽的父节点，用于批量显示/隐藏")]
    public GameObject slotsRoot;

    // 缓存从角色数据中查找到的武器
    Basic_Weapon targetWeapon;

    /// <summary>
    /// The display is refreshed first, so the result is the weapon now in this slot, or null when
    /// the slot is empty or has no weaponData.
    /// </summary>
    public Basic_Weapon GetTargetWeapon() {
        UpdateWeaponDisplay(); // 确保拿到的是最新的
        return targetWeapon;
    }

    void OnEnable()
    {
        UpdateWeaponDisplay();
        SetCompatibilityState(null);
        // 初始化时也检查一下，防止面板开启时信息框是打开的
        if (weaponScr != null && weaponScr.gameObject.activeInHierarchy)
        {
            weaponScr.HideUI();
        }
    }

    // 当此UI 被禁用时（例如面板关闭或返回上级菜单），调用此方法
    void OnDisable()
    {
        // 如果当前武器信息UI是激活的，就把它隐藏起来
        if (weaponScr != null && weaponScr.gameObject.activeInHierarchy)
        {
            weaponScr.HideUI();
        }
    }
    public void SetCompatibilityState(WeaponModSO heldMod)
    {

        // 【核心安全拦截】如果我自己(武器本体框)因为父节点被弄没了，而禁用了自己，
        // 我就根本不应该被代码命令强行点亮，直接拦截！
        if (!gameObject.activeInHierarchy)
        {
            return; 
        }
        // 如果此UI上没有任何有效武器可显示（例如空武器栏），后续逻辑全部跳过。
        if (targetWeapon == null || targetWeapon.Dofire.weaponData == null)
        {
            // 确保插槽保持隐藏
            if (slotsRoot != null && slotsRoot.activeSelf)
            {
                slotsRoot.SetActive(false);
            }
            return;
        }

        // 没有拿着模组时，必须作为候补显示 (双保险)
        if (heldMod == null)
        {
            spr.color = Color.white;
            
            // 恢复可见性（以防之前是隐藏的）
            if (slotsRoot != null && !slotsRoot.activeSelf)
            {
                slotsRoot.SetActive(true);
            }
            return;
        }

        // 以下逻辑仅在【拿着模组】时生效，用于判断兼容性
        if (heldMod.IsCompatible(targetWeapon.Dofire.weaponData.type))
        {
            // 【兼容武器】：清除所有灰度，显示为亮白色
            spr.color = Color.white;
        
            // 强行再次点亮，抽掉任何残留的隐藏锁
            if (slotsRoot != null && !slotsRoot.activeSelf) 
                slotsRoot.SetActive(true);
        }
        else
        {
            // 【不兼容武器】：降暗显示
            spr.color = new Color(0.3f, 0.3f, 0.3f, 1f);
        
            // 只有隐藏插槽这一步保留，图标永远不凹陷
            if (slotsRoot != null && slotsRoot.activeSelf) 
                slotsRoot.SetActive(false);
        }

    }

    void UpdateWeaponDisplay()
    {
        // The hero controller comes from the pause manager. Without one, this entry turns itself
        // off and shows nothing.
        Basic_CharactorController c = GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.pauseMng.heroController;
        if (c == null)
        {
            gameObject.SetActive(false);
            return;
        }

        // 更新对应武器实例
        if (c.weapon_Scr != null && number < c.weapon_Scr.Length)
        {
            targetWeapon = c.weapon_Scr[number];
        }
        else
        {
            targetWeapon = null;
        }


        //显示基础信息
        if (targetWeapon != null && targetWeapon.Dofire.weaponData != null)
        {
            spr.gameObject.SetActive(true);
            spr.sprite = targetWeapon.Dofire.weaponData.weaponSprite;
            spr.color = Color.white;
            

            if (wpName != null)
            {
                // The name goes through LegacyTextTransfer.SetString so its shadow copy is updated
                // as well.
                wpName.GetComponent<LegacyTextTransfer>().SetString(GlobalSettings.GamePlaySettings.GetGameString(targetWeapon.Dofire.weaponData.id));

                int level = targetWeapon.Dofire.level;

                // With five colours, only levels 0 to 4 recolour the name. Any other level keeps
                // the previous colour.
                if (level >= 0 && level < qualityColors.Length)
                {
                    wpName.color = qualityColors[level];
                }
            }
            if (slotsRoot != null)
            {
                // This matches SetCompatibilityState: with no held mod the slots show. With a held
                // mod, the slots show and the icon stays white only when the mod fits.
                if (!ModTransferSystem.IsHolding)
                {
                    slotsRoot.SetActive(true);
                }
                else
                {
                    bool isComp = ModTransferSystem.currentHeldMod.IsCompatible(targetWeapon.Dofire.weaponData.type);
                    slotsRoot.SetActive(isComp);
                    spr.color = isComp ? Color.white : new Color(0.3f, 0.3f, 0.3f, 1f);
                }
            }
        }
        else
        {
            // 武器槽位为空或无效时，清理UI
            targetWeapon = null;
            spr.gameObject.SetActive(false);
            if (wpName != null) wpName.GetComponent<LegacyTextTransfer>().SetString("");
            if (slotsRoot != null) slotsRoot.SetActive(false);
        }
    }

    /// <summary>
    /// The cached targetWeapon is used without refreshing, so the panel shows the weapon from the
    /// last UpdateWeaponDisplay.
    /// </summary>
    public void ShowInfo(){
        // 逻辑是：确保有数据 -> 确保引用不为空 -> 【传递者】负责指挥
        if (targetWeapon != null && weaponScr != null)
        {
            weaponScr.ShowStaticWeaponInfo(targetWeapon); 
        }
    }
    
    public void HideInfo(){
        if (weaponScr != null)
        {
            weaponScr.HideUI();
        }
    }
}
