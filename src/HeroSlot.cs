/*
 * One hero slot on the hero select screen. Its unlock state is looked up by the address
 * "HeroUI_<heroNumber>", and heroUIInitialize draws its name and icon again on enable, on Start,
 * on language change and on unlock point change. ClickButton writes this slot's hero into
 * selectHeroP1 or selectHeroP2 on the shared gameProgressScr according to nowChooseHeroInt, moves
 * that player's marker and shows or hides the Go button. CheckPress, subscribed to chooseOnHero,
 * locks the button while either player holds this hero.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
public class HeroSlot : MonoBehaviour
{
    public MenuAnimaController myMenuAnimaController;//槽位当前动画管理
    public ButtonManager btMng;//按钮管理器

    [Header("英雄实例")]
    public GameObject heroOBJ;//实例化的英雄对象，用于选择后生成

    [Header("英雄UI管理")]
    public HeroChooseManager heroChooseManager;//英雄选择系统的ui管理器

    [Header("英雄UI数据")]
    public HeroChooseUIData data;//英雄数据文件

    [Header("英雄头像")]
    public Image heroIcon;//英雄头像

    [Header("英雄名字")]
    public Text NameText;//英雄名字

    [Header("触发按钮")]
    public GameObject GoButton;//触发按钮

    private string GetHeroAddress()
    {
        // For example, heroNumber 3 gives "HeroUI_3", the key used for the unlock lookup.
        return "HeroUI_" + data.heroNumber.ToString();
    }
    /// <summary>
    /// The two checks are independent, and the lock holds until a later CheckPress finds that
    /// neither player has the hero.
    /// </summary>
    private void CheckPress() {//防止重复选择同一个英雄
        bool isInUse = false;//设定为未被使用
        if (GlobalSettings.GamePlaySettings.gameProgressScr.selectHeroP1 == heroOBJ)
        {//如果已经被P1选中
            isInUse = true;//设定为被使用
        }

        if (GlobalSettings.GamePlaySettings.gameProgressScr.selectHeroP2 == heroOBJ)
        {//如果已经被P2选中
            isInUse = true;//设定为被使用
        }

        if (isInUse)
        {
            // 如果有人用了，永久变灰，不允许点击
            btMng.alwaysLock = true;
        }
        else 
        {//如果没有
            btMng.alwaysLock = false;//解除锁定能被选择
            btMng.ResetToNormalState();//重制按钮为默认状态
        }
    }
    public void ClickButton()
    {
        //如果选择到没解锁的英雄直接开启锁定界面
        string addr = GetHeroAddress();
        // With no UnlockDataManager the hero counts as locked.
        bool isUnlocked = false;
        if (UnlockDataManager.Instance != null)
        {
            // 调用基于地址判断的 Manager 方法
            isUnlocked = UnlockDataManager.Instance.IsUnlockedByAddress(addr);
        }
        //有两个检测条件，第一个检测是否轮到p2
        //并且选择的槽位是p1的英雄
        if ((GlobalSettings.GamePlaySettings.gameProgressScr.nowChooseHeroInt == 2)
            && (GlobalSettings.GamePlaySettings.gameProgressScr.selectHeroP1 == heroOBJ))
        {
            // On P2's turn, clicking P1's hero changes no selection: the Go button is hidden if P2
            // has nothing yet, otherwise only its text is refreshed, and the return skips the
            // marker and focus steps.
            if(GlobalSettings.GamePlaySettings.gameProgressScr.selectHeroP2 == null)
            {
                GoButton.gameObject.SetActive(false);
            }
            else
            {
                heroChooseManager.goMng.SetString();
            }
            return;
        }

        // 2. 如果已解锁显示英雄UI，否则显示解锁UI
        if (isUnlocked)
        {
            heroChooseManager.ActiveHeroUI(data.heroNumber);//在选择界面显示英雄UI

            if (GlobalSettings.GamePlaySettings.gameProgressScr.nowChooseHeroInt == 1)
            {//修改当前选择的英雄
                if (GlobalSettings.GamePlaySettings.gameProgressScr.selectHeroP1 != heroOBJ)
                    GlobalSettings.GamePlaySettings.gameProgressScr.selectHeroP1 = heroOBJ;//设置指针p1指向该实例化对象
            }
            
            // Comparing against selectHeroP1 here keeps P2 from taking the same hero as P1.
            if (GlobalSettings.GamePlaySettings.gameProgressScr.nowChooseHeroInt == 2)
            {//修改当前选择的英雄
                if (GlobalSettings.GamePlaySettings.gameProgressScr.selectHeroP1 != heroOBJ)
                    GlobalSettings.GamePlaySettings.gameProgressScr.selectHeroP2 = heroOBJ;//设置指针p2指向该实例化对象
            }
            
            // Marks this slot's rect for whichever player, 1 or 2, is currently choosing.
            heroChooseManager.SetPlayerMarker(GlobalSettings.GamePlaySettings.gameProgressScr.nowChooseHeroInt, GetComponent<RectTransform>());
            GoButton.gameObject.SetActive(true);//显示按钮
            heroChooseManager.goMng.SetString();//并且归一化按钮
        }
        else
        {
            heroChooseManager.ActiveHeroUnlockUI(data.heroNumber);//显示英雄解锁界面

            // Clearing the pointer means a locked hero is never left as the current player's
            // choice while the unlock screen is shown.
            if (GlobalSettings.GamePlaySettings.gameProgressScr.nowChooseHeroInt == 1)
            {//如果选择的是英雄1
                //清空英雄1的指针
                GlobalSettings.GamePlaySettings.gameProgressScr.selectHeroP1 = null;
            }

            if (GlobalSettings.GamePlaySettings.gameProgressScr.nowChooseHeroInt == 2)
            {//如果选择的是英雄2
                //清空英雄2的指针
                GlobalSettings.GamePlaySettings.gameProgressScr.selectHeroP2 = null;
            }
            heroChooseManager.SetPlayerMarker(GlobalSettings.GamePlaySettings.gameProgressScr.nowChooseHeroInt, GetComponent<RectTransform>());
            GoButton.gameObject.SetActive(false);
        }

        // firstButton tracks the last clicked slot; the previous slot's button is reset to its
        // normal visuals before it is replaced.
        if (myMenuAnimaController.firstButton != gameObject)
        {//强制更新一次数值
            ButtonManager b = myMenuAnimaController.firstButton.GetComponent<ButtonManager>();
            if (b != null)
            {
                b.ResetToNormalState();
            }
            myMenuAnimaController.firstButton = gameObject;
        }
        
        // activeInHierarchy is also false when a parent is inactive, and then focus is not moved.
        if (GoButton.activeInHierarchy){
            SelectGoButton();
        }
    }

    public void SelectGoButton(){
        //按钮点击后立刻变成选中状态
        EventSystem.current.SetSelectedGameObject(GoButton);
        ButtonManager m = GoButton.GetComponent<ButtonManager>();
        if(m != null)
        {
            m.SetAsActive();
        }

    }

    public void heroUIInitialize()
    {
        GoButton.gameObject.SetActive(false);

        string addr = GetHeroAddress();
        bool isUnlocked = false;
        if (UnlockDataManager.Instance != null)
        {
            // 调用基于地址判断的 Manager 方法
            isUnlocked = UnlockDataManager.Instance.IsUnlockedByAddress(addr);
        }

        if (isUnlocked)
        {
            LegacyTextTransfer myLT = NameText.GetComponent<LegacyTextTransfer>();
            if( myLT != null)
            {
                // Name string IDs are 11000 + heroNumber, so hero 3 reads string 11003.
                myLT._legacyText.text = GlobalSettings.GamePlaySettings.GetGameString(11000 + data.heroNumber);
            }

            heroIcon.sprite = data.heroIcon;
            heroIcon.color = Color.white;
        }
        else
        {
            LegacyTextTransfer myLT = NameText.GetComponent<LegacyTextTransfer>();
            if (myLT != null)
            {
                // Locked heroes all show text ID 16 instead of their name.
                myLT.SetTextID(16);
            }
            heroIcon.sprite = data.heroIcon;
            // The same sprite is used, tinted black, so a locked hero appears as a silhouette.
            heroIcon.color = Color.black;

        }

    }

    /// <summary>
    /// These subscriptions are matched by the removals in OnDisable, so a disabled slot does not
    /// react to language, choice or unlock changes.
    /// </summary>
    void OnEnable()
    {
        GlobalSettings.GamePlaySettings.languageChange += heroUIInitialize;
        heroChooseManager.chooseOnHero += CheckPress;
        UnlockDataManager.OnPointsChanged += heroUIInitialize;//增加新增订阅解锁点数修改时间
        heroUIInitialize();
    }
    void OnDisable()
    {
        GlobalSettings.GamePlaySettings.languageChange -= heroUIInitialize;
        heroChooseManager.chooseOnHero -= CheckPress;
        UnlockDataManager.OnPointsChanged -= heroUIInitialize;//增加新增取消订阅解锁点数修改时间
    }

    void Start()
    {
        heroUIInitialize();
    }
}
