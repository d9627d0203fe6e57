/*
 * Shows one input action's keyboard and gamepad bindings for one player and lets that player
 * rebind them. Initialize sorts the action's bindings into a keyboard list and a gamepad list,
 * picks one writable index for each, and fills the two texts. A click listens on a throwaway
 * action, then writes the captured control as an override onto the real action at the keyboard or
 * gamepad index, chosen by the control's device. While it listens, UI navigation and the Player
 * and UI maps are off, and Update turns a mouse wheel turn into a scroll override.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using TMPro;
using System.Collections.Generic;

public class RebindActionUI : MonoBehaviour
{
    [Header("配置")]
    [SerializeField] private string keyboardScheme = "Keyboard&Mouse";
    [SerializeField] private string gamepadScheme = "Gamepad";
    
    [Header("UI组件引用")]
    [SerializeField] private Text actionNameText;
    
    [Header("按钮设置")]
    public Button rebindButton;
    
    [SerializeField] private GameObject waitingForInputOverlay;
    [SerializeField] private Text waitingText;

    [Header("文本显示分离")]
    public Text keyboardText;
    public Text gamepadText;

    private InputAction actionToRebind;
    private InputActionRebindingExtensions.RebindingOperation rebindingOperation;
    private bool isRebinding = false;

    private List<int> keyboardBindingIndices = new List<int>();
    private List<int> gamepadBindingIndices = new List<int>();

    /// <summary>
    /// These are the binding indices that a captured control overwrites, and -1 means there is
    /// none. The two lists above hold every binding shown, not just these.
    /// </summary>
    private int modifiableKeyboardIndex = -1;
    private int modifiableGamepadIndex = -1;
    
    private int targetPlayerNum = 1; // 存储当前正在修改哪个玩家的按键

    public void Initialize(InputAction action, string displayName, int playerNum)
    {
        actionToRebind = action;
        targetPlayerNum = playerNum; // 记录当前是哪个玩家的面板

        if (actionNameText != null)
        {
            actionNameText.text = displayName;
        }

        FindBindingIndices();
        
        rebindButton.onClick.RemoveAllListeners();
        rebindButton.onClick.AddListener(StartProxyRebinding);

        UpdateUI();
    }

    /// <summary>
    /// Rebuilds both lists from scratch. A binding is kept when its groups are empty or contain the
    /// tag for targetPlayerNum, so player 2 gives "P2". It is then sorted by its groups or by the
    /// device in its effective path.
    /// </summary>
    private void FindBindingIndices()
    {
        keyboardBindingIndices.Clear();
        gamepadBindingIndices.Clear();
        modifiableKeyboardIndex = -1;
        modifiableGamepadIndex = -1;

        if (actionToRebind == null) return;

        // 【核心】：生成当前玩家的 Tag (例如 "P1" 或 "P2")
        string playerTag = "P" + targetPlayerNum;

        for (int i = 0; i < actionToRebind.bindings.Count; i++)
        {
            var binding = actionToRebind.bindings[i];
            // Composite heads are skipped, but their part bindings still pass, so each part is
            // listed on its own.
            if (binding.isComposite) continue;

            string groups = binding.groups ?? "";

            // 只保留属于当前玩家的绑定，未分组的绑定也保留
            if (!string.IsNullOrEmpty(groups) && !groups.Contains(playerTag))
            {
                continue;
            }

            string path = string.IsNullOrEmpty(binding.overridePath) ? binding.path : binding.overridePath;
            if (string.IsNullOrEmpty(path)) path = binding.path ?? "";

            bool isKB = groups.Contains(keyboardScheme) || path.Contains("<Keyboard>") || path.Contains("<Mouse>");
            bool isGP = groups.Contains(gamepadScheme) || path.Contains("<Gamepad>");

            if (isKB)
            {
                keyboardBindingIndices.Add(i);
                // A keyboard path always takes the slot, so the last one wins, and a mouse path
                // never takes it. Bindings 1 <Keyboard>/w, 2 <Mouse>/leftButton and 3 <Keyboard>/e
                // leave the index at 3.
                if (path.Contains("<Keyboard>") || (!path.Contains("<Mouse>") && modifiableKeyboardIndex == -1))
                {
                    modifiableKeyboardIndex = i;
                }
            }
            else if (isGP)
            {
                gamepadBindingIndices.Add(i);
                if (modifiableGamepadIndex == -1)
                {
                    modifiableGamepadIndex = i;
                }
            }
        }

        if (modifiableKeyboardIndex == -1 && keyboardBindingIndices.Count > 0)
            modifiableKeyboardIndex = keyboardBindingIndices[0];
    }

    public void UpdateUI()
    {
        if (actionToRebind == null) return;

        if (keyboardText != null)
        {
            keyboardText.text = GetCombinedDisplayString(keyboardBindingIndices);
        }

        if (gamepadText != null)
        {
            gamepadText.text = GetCombinedDisplayString(gamepadBindingIndices);
        }
    }

    /// <summary>
    /// Joins the display strings with " / ", dropping empty and repeated ones, so A, A, B gives "A
    /// / B". An empty list, or one with no usable strings, gives "---".
    /// </summary>
    private string GetCombinedDisplayString(List<int> indices)
    {
        if (indices == null || indices.Count == 0) return "---";

        List<string> displays = new List<string>();
        foreach (int index in indices)
        {
            string str = actionToRebind.GetBindingDisplayString(index);
            if (!string.IsNullOrEmpty(str) && !displays.Contains(str))
            {
                displays.Add(str);
            }
        }

        if (displays.Count > 0) return string.Join(" / ", displays);
        return "---";
    }

    private void StartProxyRebinding()
    {
        if (modifiableKeyboardIndex == -1 && modifiableGamepadIndex == -1) return;

        isRebinding = true;
        rebindButton.interactable = false;

        if (waitingText != null) 
            waitingText.text = "请按键盘或手柄按键 (Esc取消)...";
        if (waitingForInputOverlay != null) 
            waitingForInputOverlay.SetActive(true);

        // The UI module and both action maps are switched off so the press being captured does not
        // also navigate the menu or trigger gameplay. FinishRebinding switches them back on.
        if (EventSystem.current != null)
        {
            InputSystemUIInputModule module = EventSystem.current.GetComponent<InputSystemUIInputModule>();
            if (module != null) module.enabled = false;
        }

        if (InputManager.Instance != null && InputManager.Instance.PlayerInputActions != null)
        {
            InputManager.Instance.PlayerInputActions.Player.Disable();
            InputManager.Instance.PlayerInputActions.UI.Disable();
        }

        // The listen runs on a separate any-key action, so the real action changes only through
        // ApplyBindingOverride, and only once a control is chosen.
        InputAction tempAction = new InputAction("TempListener");
        tempAction.AddBinding("<AnyKey>"); 

        // Escape and gamepad Start cancel the listen. Mouse controls and both sticks can't be
        // picked, which is why wheel input is read in Update. Both callbacks dispose the temporary
        // action before FinishRebinding.
        rebindingOperation = tempAction.PerformInteractiveRebinding()
            .WithCancelingThrough("<Keyboard>/escape")
            .WithCancelingThrough("<Gamepad>/start")
            .WithBindingGroup("") 
            .WithControlsExcluding("Mouse") 
            .WithControlsExcluding("<Gamepad>/leftStick")
            .WithControlsExcluding("<Gamepad>/rightStick")
            .WithTimeout(20.0f) 
            .OnComplete(operation => {
                ApplyToRealAction(operation.selectedControl);
                tempAction.Dispose(); 
                FinishRebinding();
            })
            .OnCancel(operation => {
                tempAction.Dispose(); 
                FinishRebinding();
            })
            .Start();
    }

    /// <summary>
    /// A control on a Gamepad device goes to the gamepad index and any other control goes to the
    /// keyboard index. A slot of -1 leaves the action unchanged.
    /// </summary>
    private void ApplyToRealAction(InputControl control)
    {
        string realPath = control.path;
        if (control.device is Gamepad)
        {
            if (modifiableGamepadIndex != -1)
                actionToRebind.ApplyBindingOverride(modifiableGamepadIndex, realPath);
        }
        else
        {
            if (modifiableKeyboardIndex != -1)
                actionToRebind.ApplyBindingOverride(modifiableKeyboardIndex, realPath);
        }
    }

    /// <summary>
    /// Runs after both completion and cancellation. It undoes what StartProxyRebinding switched
    /// off, then saves the overrides and notifies listeners through InputManager.
    /// </summary>
    private void FinishRebinding()
    {
        isRebinding = false;
        
        if (rebindingOperation != null) 
        {
            rebindingOperation.Dispose();
            rebindingOperation = null;
        }

        if (InputManager.Instance != null && InputManager.Instance.PlayerInputActions != null)
        {
            InputManager.Instance.PlayerInputActions.Player.Enable();
            InputManager.Instance.PlayerInputActions.UI.Enable();

            InputManager.Instance.SaveBindingOverrides();
            InputManager.Instance.NotifyBindingsChanged();
        }

        if (EventSystem.current != null)
        {
            InputSystemUIInputModule module = EventSystem.current.GetComponent<InputSystemUIInputModule>();
            if (module != null) module.enabled = true;
        }

        rebindButton.interactable = true;
        if (waitingForInputOverlay != null) 
            waitingForInputOverlay.SetActive(false);
        
        // A rescan is needed because the new override path can change which bindings count as
        // keyboard or gamepad.
        FindBindingIndices();
        UpdateUI();
        
        StartCoroutine(RestoreFocus());
    }

    private System.Collections.IEnumerator RestoreFocus()
    {
        yield return null;
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(rebindButton.gameObject);
        }
    }

    private void Update()
    {
        if (!isRebinding || Mouse.current == null) return;

        float scroll = Mouse.current.scroll.y.ReadValue();
        // Values under 0.1 in size count as no scroll. A positive value maps to scroll up and a
        // negative one to scroll down.
        if (Mathf.Abs(scroll) < 0.1f) return;

        if (modifiableKeyboardIndex != -1)
        {
            string overridePath = (scroll > 0) ? "<Mouse>/scroll/up" : "<Mouse>/scroll/down";
            actionToRebind.ApplyBindingOverride(modifiableKeyboardIndex, overridePath);
        }
        
        // Cancelling runs the OnCancel callback and so FinishRebinding, which saves the scroll
        // override just applied.
        if (rebindingOperation != null) 
        {
            rebindingOperation.Cancel();
        }
    }
}
