/*
 * Switches between the home menu and the option panel. Opening the panel makes the home canvas
 * non-interactable and sets nowLayer to 1; closing it reverses both and puts focus back on
 * homeOptionUi.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
public class HomeUIManager : MonoBehaviour
{
    public CanvasGroup homeCanvasGroup; // 游戏开始时显示的UI
    public GameObject homeOptionUi;//option界面第一个页签，用来复位时选择
    [Tooltip("设置面板")]
    public GameObject optionUI;// 设置的UI面板

    [Tooltip("当前页签层级")]
    public int nowLayer;
    public void SetFirstButton(GameObject firstButton)
    {

        // Both the EventSystem selection and the ButtonManager state are set, so keyboard or
        // gamepad focus and the button's look agree.
        EventSystem.current.SetSelectedGameObject(firstButton);
        ButtonManager m = firstButton.GetComponent<ButtonManager>();
        if (m != null){
            m.SetAsActive();
        }
    }

    public void OpenOptionUI()
    {
        optionUI.SetActive(true); // 显示设置UI面板
        homeCanvasGroup.interactable = false;
        nowLayer = 1;
        
    }
    public void CloseOptionUI()
    {
        optionUI.SetActive(false); // 隐藏设置UI面板
        homeCanvasGroup.interactable = true;
        SetFirstButton(homeOptionUi);
        nowLayer = 0;
    }
}
