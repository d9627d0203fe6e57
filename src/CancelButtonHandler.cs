/*
 * Clicks its Button when the UI Cancel input action fires. This starts only once the shared input
 * object exists, and works only while the button is interactable and any parent CanvasGroup allows
 * interaction.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using System.Collections;

[RequireComponent(typeof(Button))]
public class CancelButtonHandler : MonoBehaviour
{
    private Button myButton;
    private GameInput playerInput;
    private CanvasGroup parentCanvasGroup;
    private bool isSubscribed = false;

    void Awake()
    {
        myButton = GetComponent<Button>();
        parentCanvasGroup = GetComponentInParent<CanvasGroup>();
    }

    void OnEnable()
    {
        // 必须使用协程等待，确保 InputManager 已经加载完全
        StartCoroutine(WaitAndSubscribe());
    }

    private IEnumerator WaitAndSubscribe()
    {
        // 持续检查直到 globalListener 存在且 PlayerInput 初始化完成
        while (GlobalSettings.GamePlaySettings.gameProgressScr?.globalListener?.PlayerInput == null)
        {
            yield return null; // 每帧检查一次
        }

        // The loop above waits frame by frame, because the null-conditional chain stays null until
        // gameProgressScr, its globalListener and PlayerInput all exist.
        playerInput = GlobalSettings.GamePlaySettings.gameProgressScr.globalListener.PlayerInput;

        // 订阅前自检和动作启用
        if (!isSubscribed)
        {
            // 确保 UI 动作映射是开启的
            playerInput.UI.Enable();

            // 绑定事件
            playerInput.UI.Cancel.performed += OnCancelPressed;
            // The flag keeps a second OnEnable from adding the handler twice; OnDisable clears it
            // after unsubscribing.
            isSubscribed = true;
        }
    }

    void OnDisable()
    {
        // 只有订阅了才解绑
        if (isSubscribed && playerInput != null)
        {
            playerInput.UI.Cancel.performed -= OnCancelPressed;
            isSubscribed = false;
        }
    }

    void OnCancelPressed(InputAction.CallbackContext context)
    {
        if (!gameObject.activeInHierarchy || myButton == null) return;

        // 【关键校验】防止非激活状态（被遮挡）的页面响应输入
        bool isInputActive = (parentCanvasGroup == null || parentCanvasGroup.interactable);

        // GetComponentInParent also checks this object; with no CanvasGroup found, the input
        // always counts as active.
        if (myButton.interactable && isInputActive)
        {
            Debug.Log($"[Build OK] Cancel triggered for {gameObject.name}");
            myButton.onClick.Invoke();
        }
    }
}
