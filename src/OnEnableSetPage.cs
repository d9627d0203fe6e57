/*
 * When enabled, selects firstButton in the EventSystem and marks it active through its
 * ButtonManager. It then deactivates pagesToClose, makes disactiveCanvasGroup non-interactable,
 * activates pagesToOpen and makes activeCanvasGroup interactable, skipping null entries.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems; // 必须添加

public class OnEnableSetPage : MonoBehaviour
{
    [Header("UI 状态设置")]
    [Tooltip("将需要在此UI激活时【关闭】的所有游戏对象拖到这里")]
    public List<GameObject> pagesToClose;
    public List<CanvasGroup> disactiveCanvasGroup;
    [Tooltip("将需要在此UI激活时【打开】的所有游戏-对象拖到这里")]
    public List<GameObject> pagesToOpen;
    public List<CanvasGroup> activeCanvasGroup;
    [Tooltip("激活首个按钮")]
    public GameObject firstButton;

    public void SetFirstButton()
    {
        if (firstButton)
        {
            // EventSystem.current has to exist whenever firstButton is assigned. The button is
            // selected before any page is toggled.
            EventSystem.current.SetSelectedGameObject(firstButton);
            ButtonManager bm = firstButton.GetComponent<ButtonManager>();
            if (bm != null)
            {
                bm.SetAsActive();
            }
        }
    }

    void OnEnable()
    {
        if (InputManager.Instance != null)
            SetFirstButton();
        else
            SetFirstButton();

        // 关闭设定的对象
        foreach (var pageToClose in pagesToClose)
        {
            if (pageToClose != null)
            {
                pageToClose.SetActive(false);
            }
        }
        foreach (var pageToClose in disactiveCanvasGroup)
        {
            if (pageToClose != null)
            {
                pageToClose.interactable = false;
            }
        }
        // 打开设定的对象
        foreach (var pageToOpen in pagesToOpen)
        {
            if (pageToOpen != null)
            {
                pageToOpen.SetActive(true);
            }
            
        }

        foreach (var pageToClose in activeCanvasGroup)
        {
            if (pageToClose != null)
            {
                pageToClose.interactable = true;
            }
        }
    }
    //用于取消掉UI在使用设备的时候按一次就选中
    public bool gamePadCheckToPress = true;
    
}
