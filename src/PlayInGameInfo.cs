using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One player's HUD block on the in-game canvas (InGameUIManager.playInGameInfos[0] for P1, [1] for
/// P2). The hero's PlayerUIManager draws into these objects: at the start of a run MapCreator calls
/// SetPlayerUI, which hands this block's references to the hero, and PlayerUIManager.
/// ClearAllUIReferences drops them again when the run is left. The arrays are handed over as copies
/// because that clearing empties the hero's arrays in place.
/// </summary>
public class PlayInGameInfo : MonoBehaviour
{
    /// <summary>
    /// One column of the active weapon's magazine: the back image is sized to the capacity, the
    /// front image to the rounds left (PlayerUIManager.FreshAmmoUI).
    /// </summary>
    [System.Serializable]
    public struct AmmoUI
    {
        public Image imageBack;
        public Image image;
    }

    [Tooltip("当前绑定的角色")] public Basic_CharactorController controllerScr;

    [Header("血条UI")]
    public Text hpText;
    public LegacyTextTransfer hpLText;
    public RectTransform hpTextRect;
    public RectTransform hpBack;
    public RectTransform hpContent;
    public RectTransform hpMask;
    public RectTransform hpWhite;
    public RectTransform armorContent;
    public RectTransform armorBack;
    public RectTransform hpBlack;

    [Header("武器UI")]
    public Image[] weaponImage;
    public Text[] ammoText;
    [Tooltip("弹药条(上/下)")] public AmmoUI[] ammoUI = new AmmoUI[2];

    [Header("等级UI")]
    public SpriteNumber LvNumber;
    public Image expBar;
    public Text lvText;

    [Header("斩杀UI")]
    public RectTransform slashCross;
    public Text slashEnergy;
    public RectTransform slashEnergyUI;
    public RectTransform swordUI;
    public Image swordUIGreen;
    public Image swordUIRed;
    public Image swordCircle;

    [Header("金币UI")]
    public Text coin;

    [Header("道具UI")]
    public PlayerUIManager.ItemUI[] itemUI = new PlayerUIManager.ItemUI[3];

    [Header("准星与HUD(留空则保留角色自带的)")]
    public RectTransform crosshair;
    public RectTransform slashcrosshair;
    public CrossHairPlay crossHairPlay;
    public SlashComboUIMng slashComboUIMng;
    public RelicHUDManager relicHUD;
    public SkillHUDManager skillHUD;

    public void SetPlayerUI(Basic_CharactorController hero)
    {
        controllerScr = hero;
        PlayerUIManager ui = hero.playerUIManager;

        // 生成时关联
        ui.controllerScr = hero;
        ui.heroObj = hero.gameObject;
        ui.itemGetter = hero.itemGetter;
        ui.backPackScr = hero.backPackScr;
        ui.heroGrowthScr = hero.heroGrowthScr;

        // The references PlayerUIManager.ClearAllUIReferences drops when the run is left.
        ui.hpText = hpText;
        ui.hpLText = hpLText;
        ui.hpTextRect = hpTextRect;
        ui.hpBack = hpBack;
        ui.hpContent = hpContent;
        ui.hpMask = hpMask;
        ui.hpWhite = hpWhite;
        ui.armorContent = armorContent;
        ui.armorBack = armorBack;
        ui.hpBlack = hpBlack;

        ui.weaponImage = (Image[])weaponImage.Clone();
        ui.ammoText = (Text[])ammoText.Clone();
        ui.myAmmoUI = (AmmoUI[])ammoUI.Clone();

        ui.LvNumber = LvNumber;
        ui.expBar = expBar;
        ui.lvText = lvText;

        ui.slashCross = slashCross;
        ui.slashEnergy = slashEnergy;
        ui.slashEnergyUI = slashEnergyUI;
        ui.swordUI = swordUI;
        ui.swordUIGreen = swordUIGreen;
        ui.swordUIRed = swordUIRed;
        ui.swordCircle = swordCircle;

        ui.coin = coin;
        ui.myItemUI = (PlayerUIManager.ItemUI[])itemUI.Clone();

        // These are kept across runs, so only a block that has its own replaces the hero's.
        if (crosshair != null) ui.crosshair = crosshair;
        if (slashcrosshair != null) ui.slashcrosshair = slashcrosshair;
        if (crossHairPlay != null)
        {
            ui.crossHairPlay = crossHairPlay;
            if (crossHairPlay.myReloadSrc != null) crossHairPlay.myReloadSrc.characterController = hero;
        }
        if (slashComboUIMng != null) ui.slashComboUIMng = slashComboUIMng;
        if (relicHUD != null) ui.relicHUD = relicHUD;
        if (skillHUD != null) ui.skillHUD = skillHUD;

        gameObject.SetActive(true);
    }
}
