/*
 * Connects the generated GameInput actions to the title screen: AnyKey raises getAnyKey and Excute
 * raises getSpaceKey. goMenu listens on getAnyKey. While the progress is beforeGame, a key press
 * plays the intro sound, hides the any-key prompt, plays the menu intro animation, sets the
 * progress to InMenu and starts the background music. Awake creates the GameInput instance and
 * initializes the global settings; this runs before OnEnable subscribes to the actions.
 */
using LitJson;
using System;
using UnityEngine;
using UnityEngine.InputSystem;

public class GlobalListener:MonoBehaviour
{

    [Header("按键响应")]
    [Tooltip("输入系统")]
    public InputActionAsset playerInputActions;
    [Tooltip("输入管理器")]
    public GameInput PlayerInput;
    [Tooltip("按下任意键音效")]
    public AudioClip anyKeyAudio;
    [field: Tooltip("任意键事件")]
    public event Action getAnyKey;
    [field: Tooltip("空白键事件")]
    public event Action getSpaceKey;
    public InputAction anyKeyAction;
    public GameObject menuListObject;
    [Tooltip("主界面动效管理")] public MenuAnimaController menuAnimaCtl;
    [Tooltip("英雄界面动销管理")] public MenuAnimaController heroHomeAnimaCtl;
    public GameObject anyKeyObject;
    #region 按键感应
    private void pressSpaceKey(InputAction.CallbackContext obj)
    {
        getSpaceKey?.Invoke();
    }
    private void pressAnyKey(InputAction.CallbackContext obj)
    {
        getAnyKey?.Invoke();
    }

    private void goMenu()
    {
        // This check makes the transition run once, because goInMenu moves the progress to InMenu
        // and later presses are ignored.
        if (InGameData.nowProgress == EnumGameProgress.beforeGame)
        {
            AudioManager.Instance.PlaySFX(GlobalSettings.GamePlaySettings.gameProgressScr.introBomb.name, .75f);

            goInMenu();
            AudioManager.Instance.PlayBGM(GlobalSettings.GamePlaySettings.gameProgressScr.backgroundMusic.name);
        }
    }
    void goInMenu(){ 
        anyKeyObject.SetActive(false);
        menuAnimaCtl.ShowIn();
          InGameData.nowProgress =  EnumGameProgress.InMenu;
    }
    #endregion
    

    

    void OnEnable()
    {
        PlayerInput.Enable();
        PlayerInput.Player.AnyKey.performed += pressAnyKey;
        PlayerInput.Player.Excute.performed += pressSpaceKey;
        // goMenu is added here and removed in OnDisable, so it only reacts while this component is
        // enabled.
        getAnyKey += goMenu;
    }

    void OnDisable()
    {

        PlayerInput.Player.AnyKey.performed -= pressAnyKey;
        PlayerInput.Player.Excute.performed -= pressSpaceKey;
        getAnyKey -= goMenu;
    }

    void Awake() 
    {
        PlayerInput = new GameInput();
        
        // 初始化全局设置
        GlobalSettings.GamePlaySettings.Initialize();
    }


}
