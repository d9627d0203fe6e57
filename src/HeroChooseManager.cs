/*
 * Runs the hero selection screen. On enable it reloads unlock data, unlocks each slot whose
 * required level is met by the saved deepest level, and has every slot refresh its lock state;
 * Start repeats the unlock check, hides both markers and shows hero 1. ActiveHeroUI and
 * ActiveHeroUnlockUI switch the panel between a hero's name, info and two skills and a locked view
 * with a black portrait. Selection state lives in the shared gameProgressScr, which
 * ClearHeroChoose resets and the marker methods read.
 */
using UnityEngine;
using UnityEngine.UI;

public class HeroChooseManager : MonoBehaviour
{
    /// <summary>
    /// Raised by OnChooseOnHero; the null-conditional call makes having no subscribers harmless.
    /// </summary>
    public event System.Action chooseOnHero;
    /// <summary>
    /// 取消选人
    /// </summary>
    public void ClearHeroChoose()
    {
        // Cancelling also switches back to single player, not just clearing both picks.
        GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer = true;
        GlobalSettings.GamePlaySettings.gameProgressScr.selectHeroP1 = null;
        GlobalSettings.GamePlaySettings.gameProgressScr.selectHeroP2 = null;
    }

    /// <summary>
    /// 选择完成
    /// </summary>
    public void OnChooseOnHero()
    {
        chooseOnHero?.Invoke();
    }

    [Header("选人标志UI")]
    public RectTransform p1Marker;
    public RectTransform p2Marker;

    [Header("英雄UI列表")]
    public HeroSlot[] heroSlots;

    [Header("英雄信息UI节点")]
    public GameObject heroInformation;
    [Tooltip("英雄名称(旧版)")]
    public Text heroNameText;
    [Tooltip("英雄简讯(旧版)")]
    public Text heroInfoText;

    [Tooltip("英雄立绘")]
    public Image heroShow;
    [Tooltip("技能1图标")]
    public Image skill1Sprite;
    [Tooltip("技能1名字")]
    public Text skill1Name;
    [Tooltip("技能1Info")]
    public Text skill1Info;
    [Tooltip("技能2图标")]
    public Image skill2Sprite;
    [Tooltip("技能2名字")]
    public Text skill2Name;
    [Tooltip("技能2Info")]
    public Text skill2Info;

    [Header("英雄解锁引导文档")]
    public GameObject heroLock;
    [Tooltip("英雄解锁引导文字")]
    public Text heroLockString;

    public MenuAnimaController heroMainUI;

    public GoButtonMng goMng;


    private void Start()
    {
        CheckAndUnlockHeroesByProgress();

        if (p1Marker) p1Marker.localScale = Vector3.zero;
        if (p2Marker) p2Marker.localScale = Vector3.zero;

        ActiveHeroUI(1);
    }
    private void CheckAndUnlockHeroesByProgress()
    {
        // Without the unlock manager no hero is unlocked here.
        if (UnlockDataManager.Instance == null) return;


        int playerHistoryDeepestLv = 0;
        // TryParse leaves 0 when the setting is missing or not an integer, so only requirements of
        // 0 or less can then be met.
        int.TryParse(GlobalSettings.GamePlaySettings.GetSettingValue("farLevel"), out playerHistoryDeepestLv);


        foreach (var slot in heroSlots)
        {

            if (slot.data == null) continue;

            // e.g. heroNumber 3 gives the address HeroUI_3.
            string address = "HeroUI_" + slot.data.heroNumber.ToString();


            int requiredLv = UnlockDataManager.Instance.GetUnlockPointByAddress(address);


            // Only heroes still locked are unlocked, e.g. progress 5 meets a requirement of 4.
            if (!UnlockDataManager.Instance.IsUnlockedByAddress(address) && playerHistoryDeepestLv >= requiredLv)
            {
                Debug.Log($"检测到英雄 {address} 满足解锁条件 (玩家进度:{playerHistoryDeepestLv} >= JSON要求:{requiredLv})，执行解锁！");


                UnlockDataManager.Instance.ExecUnlockByAddress(address);


                // Lets the slot update its look at once instead of waiting for the next enable.
                slot.heroUIInitialize();
            }
        }
    }

    /// <summary>
    /// false hides both markers; true shows each marker whose player currently has a hero selected.
    /// </summary>
    public void RestPlayerMarker(bool bl)
    {

        if (bl == false)
        {
            // 重置时，隐藏所有标记
            if (p1Marker) p1Marker.localScale = Vector3.zero;
            if (p2Marker) p2Marker.localScale = Vector3.zero;
        }
        else
        {
            // 恢复时，检查当前是哪些玩家已经选择了英雄
            if (p1Marker && GlobalSettings.GamePlaySettings.gameProgressScr.selectHeroP1) p1Marker.localScale = Vector3.one;
            if (p2Marker && GlobalSettings.GamePlaySettings.gameProgressScr.selectHeroP2) p2Marker.localScale = Vector3.one;
        }
    }

    public void SetPlayerMarker(int playerIndex, RectTransform targetSlotRect)
    {
        // playerIndex 传进来就是 1 或 2
        RectTransform targetMarker = (playerIndex == 1) ? p1Marker : p2Marker;

        if (targetMarker != null)
        {
            // 更新位置
            targetMarker.position = targetSlotRect.position;
            // 多人模式下显示，单人模式下隐藏
            if (GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer == false)
            {
                targetMarker.localScale = Vector3.one;
            }
            else
            {
                targetMarker.localScale = Vector3.zero;
            }
        }
    }

    /// <summary>
    /// i is the 1-based hero number: heroSlots[i - 1] supplies the data, the name joins strings
    /// 11000 + i and 10000 + i, the info uses 20000 + i, and skill names and infos use the skill
    /// string number plus 2000 and plus 3000.
    /// </summary>
    private void SetHeroUIInfo(int i)
    {
        string NameCalculate = GlobalSettings.GamePlaySettings.GetGameString(11000 + i) + "·" + GlobalSettings.GamePlaySettings.GetGameString(10000 + i);
        // The composed name is written straight into the legacy text instead of going through a
        // text ID.
        heroNameText.GetComponent<LegacyTextTransfer>()._legacyText.text = NameCalculate;
        heroInfoText.GetComponent<LegacyTextTransfer>().SetTextID(20000 + i);
        //calculate skill image
        skill1Sprite.sprite = heroSlots[i - 1].data.skill1_Sprite;
        skill1Name.GetComponent<LegacyTextTransfer>().SetTextID(heroSlots[i - 1].data.skill1_StringNumber + 2000);
        skill1Info.GetComponent<LegacyTextTransfer>().SetTextID(heroSlots[i - 1].data.skill1_StringNumber + 3000);
        //calculate skill image
        skill2Sprite.sprite = heroSlots[i - 1].data.skill2_Sprite;
        skill2Name.GetComponent<LegacyTextTransfer>().SetTextID(heroSlots[i - 1].data.skill2_StringNumber + 2000);
        skill2Info.GetComponent<LegacyTextTransfer>().SetTextID(heroSlots[i - 1].data.skill2_StringNumber + 3000);
        heroShow.sprite = heroSlots[i - 1].data.heroShow;
        // Restores normal colour after ActiveHeroUnlockUI set the portrait to black.
        heroShow.color = Color.white;
    }

    public void ActiveHeroUI(int i)
    {
        heroLock.SetActive(false);
        heroInformation.SetActive(true);
        //HeroinformationChange
        SetHeroUIInfo(i);
    }

    private void OnEnable()
    {
        if (UnlockDataManager.Instance != null)
        {
            // Reloads before the unlock check so it compares against the stored unlock state.
            UnlockDataManager.Instance.RefreshDataFromFile();
        }
        CheckAndUnlockHeroesByProgress();
        // 让所有英雄头像重新检查自己的锁定状态
        foreach (var slot in heroSlots)
        {
            if (slot != null)
            {
                slot.heroUIInitialize();
            }
        }
    }

    /// <summary>
    /// Shows the lock panel with text ID 16 and a black silhouette of hero i's portrait.
    /// </summary>
    public void ActiveHeroUnlockUI(int i)
    {
        heroInformation.SetActive(false);
        heroLock.SetActive(true);
        heroLockString.GetComponent<LegacyTextTransfer>().SetTextID(16);
        heroShow.sprite = heroSlots[i - 1].data.heroShow;
        heroShow.color = Color.black;
    }
}
