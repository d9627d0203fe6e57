/*
 * Switches menus by calling ShowOut on each closeRoot controller and then ShowQuickIn on each
 * openRoot controller.
 */
using UnityEngine;
using GlobalSettings;
using UnityEngine.EventSystems;

public class UI_BackToSomeMenui : MonoBehaviour
{
    [Header("关闭本界面，进入某界面功能")]
    [Tooltip("需要关闭的对象及摄像机")]
    public MenuAnimaController[] closeRoot;
    [Tooltip("需要开启的对象及摄像机")]
    public MenuAnimaController[] openRoot;

    [Tooltip("需要检查的页面")]
    public MenuAnimaController myMenuAnimaController;
    [Tooltip("需要检查的按钮")]
    public GameObject checkButton;
    
    public void goSomeMenu()
    {
        // When both fields are set and checkButton is currently selected, the switch is skipped
        // and selection moves to the page's firstButton. In every other case the switch happens.
        if(checkButton != null && myMenuAnimaController != null)
        {
            if(EventSystem.current.currentSelectedGameObject != checkButton)
            {
                DoGoSomeMenu();
            }
            else
            {
                EventSystem.current.SetSelectedGameObject(myMenuAnimaController.firstButton);
            }
        }
        else
        {
            DoGoSomeMenu();
        }


    }

    private void DoGoSomeMenu()
    {
        // Every close starts before any open, and both arrays must be non-null or Length throws.
        for (int i = 0; i < closeRoot.Length; i++)
        {
            closeRoot[i].ShowOut();
        }

        for (int i = 0; i < openRoot.Length; i++)
        {
            openRoot[i].ShowQuickIn();
        }
    }
}
