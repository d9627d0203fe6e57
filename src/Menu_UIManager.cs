/*
 * Drives the main menu: button sounds, switching between the main, hero-selection and settings
 * panel groups, and loading the next scene. LoadInGameScence hides the hero panels and starts
 * LoadLevel. LoadLevel additively loads the scene after the active one in build order, while the
 * slider and percentage show progress. When the map reports a reset, OnMapReset sets mapIsSet and
 * hides the in-game roots. Update then shows a continue prompt and, on the first AnyKey press,
 * starts the fight, shows the in-game roots and unloads MainMenu.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Users;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class Menu_UIManager : MonoBehaviour
{

    [Header("音效")]
    [Tooltip("鼠标进过音效")]
    public AudioClip enterSound;
    [Tooltip("鼠标按下音效")]
    public AudioClip clickSound;
    [Tooltip("播放器")]
    public AudioSource audioSource;
    [Header("按钮")]
    [Tooltip("接受按下音效的按钮")]
    public Button[] uiButton;
    [Header("界面组")]
    [Tooltip("主界面对象")]
    public GameObject[] mainUI;
    [Tooltip("选英雄界面对象")]
    public GameObject[] chooseHeroUI;
    
    [Tooltip("UI界面")]
    public GameObject[] settingUI;
    
    [Tooltip("加载滑块")]
    public Slider slider;
    [Tooltip("加载数字")]
    public TextMeshProUGUI loadText;
    [Tooltip("加载界面")]
    public GameObject loadScreen;
    public InputActionAsset playerInputActions;
    public InputAction anyKeyAction;
    public bool mapIsSet;
    private bool fightStarted;
    [System.Obsolete]
    public void LoadInGameScence(){

        chooseHeroUI[0].SetActive(false);
        chooseHeroUI[1].SetActive(false);
        StartCoroutine(LoadLevel());
    



    }

    void Update()
    {
        
        if(mapIsSet){
            slider.value = 1f;
            // Once the map is ready the bar is pinned full and the text reads 100%.
            loadText.text = ((1) *100).ToString("F0")+"%";
        }
        if(slider.value >= 1 && mapIsSet){
            loadText.text = "Press AnyKey to continue";
        }
        // A full bar without a ready map means the scene has loaded but map generation is still
        // running.
        if(slider.value >= 1 && !mapIsSet){
            loadText.text = "Map is generating";
        }
        // The AnyKey value is polled every frame. fightStarted stops later frames from repeating
        // the hand-over.
        if(anyKeyAction.ReadValue<float>() > 0 && mapIsSet && !fightStarted){
            fightStarted = true;
            MapCreator mapCreator = FindObjectOfType<MapCreator>();
            if(mapCreator != null){
                // Unsubscribing first means a later reset event no longer reaches OnMapReset,
                // which would hide the roots again.
                mapCreator.MapResetEvent -= OnMapReset;
                mapCreator.FightStart();
            }
            SetInGameRoot(true);
            UnLoadMainScene();
        }
    }
    IEnumerator LoadLevel(){
        Cursor.visible = false;
        loadScreen.SetActive(true);

        var m = SceneManager.GetActiveScene();
        // The next build index is loaded on top of the menu, so the menu stays loaded until
        // UnLoadMainScene.
        AsyncOperation operation = SceneManager.LoadSceneAsync(m.buildIndex + 1,LoadSceneMode.Additive);
        
        while (!operation.isDone)
        {
            //提前显示 打包后开启
            if(!mapIsSet){
                slider.value = operation.progress;
                loadText.text = (operation.progress * 100).ToString("F0")+"%";
            }

            yield return null;
        }
        do{
            m = SceneManager.GetActiveScene();
            m = SceneManager.GetSceneAt(m.buildIndex + 1);

        }while(!m.isLoaded);
        // The map reset is only requested when a MapCreator exists. OnEnable subscribed OnMapReset
        // to this map script's MapResetEvent.
        if(FindObjectOfType<MapCreator>() != null){
            GlobalSettings.GamePlaySettings.mapScr.ResetMapFunc();
        }
    }

    void OnEnable()
    {
        GlobalSettings.GamePlaySettings.mapScr.MapResetEvent += OnMapReset;
        anyKeyAction.performed += OnAnyKeyPressed;
    }
    void OnDisable()
    {
        if (playerInputActions != null)
        {
            playerInputActions.Disable();
        }
        GlobalSettings.GamePlaySettings.mapScr.MapResetEvent -= OnMapReset;
        anyKeyAction.performed -= OnAnyKeyPressed;
    }

    void SetInGameRoot(bool bl)
    {
        // Toggles the top-level object named Root and the Root child under MapManager in the
        // InGame scene. OnMapReset hides them while waiting, and Update shows them once the fight
        // starts.
        Scene targetScene = SceneManager.GetSceneByName("InGame");
        GameObject[] rootObjects = targetScene.GetRootGameObjects();
        foreach (GameObject rootObj in rootObjects)
        {
            if (rootObj.name == "Root")
            {
                rootObj.SetActive(bl);
            }

            if (rootObj.name == "MapManager") // 直接找父对象
            {
                Transform rootChild = rootObj.transform.Find("Root"); // 在父对象下操作子对象
                if (rootChild != null)
                {
                    rootChild.gameObject.SetActive(bl);
                }
            }
            
        }


    }
    
    void UnLoadMainScene()
    {
        SceneManager.UnloadSceneAsync("MainMenu");
    
    }

    void OnMapReset()
    {
        mapIsSet = true;
        
        // 立即获取引用并取消订阅
        var mapCreator = FindObjectOfType<MapCreator>();
        if (mapCreator != null)
        {
            mapCreator.MapResetEvent -= OnMapReset; // 提前退订
        }
        
        SetInGameRoot(false);
    }

    public void LoadBattleScence()
    {

        // Single mode replaces every loaded scene, unlike the additive load in LoadLevel.
        SceneManager.LoadScene("InGame",LoadSceneMode.Single);

    }
    public void GoSettingUI()
    {
        GoUI(mainUI, settingUI);
    }

    public void GoChooseHeroUI()
    {
        GoUI(mainUI, chooseHeroUI);
    }

    public void GoMainUI()
    {
        GoUI(chooseHeroUI, mainUI);
    }



    /// <summary>
    /// All of nowGrp is deactivated before goGrp is activated, so an object in both groups ends up
    /// active.
    /// </summary>
    public void GoUI(GameObject[] nowGrp, GameObject[] goGrp)
    {
        for (int i = 0; i < nowGrp.Length; i++)
        {
            nowGrp[i].gameObject.SetActive(false);
        }

        for (int i = 0; i < goGrp.Length; i++)
        {
            goGrp[i].gameObject.SetActive(true);
        }
    }
    public void PlayEnterSound()
    {

        audioSource.PlayOneShot(enterSound);
    }

    // Start is called before the first frame update
    void Start()
    {
        Cursor.visible = true;
        if(audioSource == null)
            audioSource = GetComponent<AudioSource>();
        // Each button gets PlaySound on click. A null entry is replaced by this object's own
        // Button.
        for (int i = 0; i < uiButton.Length; i++)
        {
            if(uiButton[i] ==null)
                uiButton[i] = GetComponent<Button>();
            uiButton[i].onClick.AddListener(PlaySound);
        }
        playerInputActions.Enable();
        // Passing true makes FindAction throw when the asset has no AnyKey action, so that problem
        // shows up at start rather than later.
        anyKeyAction = playerInputActions.FindAction("AnyKey", true);


    }
    void OnAnyKeyPressed(InputAction.CallbackContext context)
    {

    }
    void PlaySound()
    {

        audioSource.PlayOneShot(clickSound);
    }
}
