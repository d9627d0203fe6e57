/*
 * Owns one GameInput for the whole game and restores saved rebinds into it before enabling the
 * Player map. It also watches every raw input event to track whether keyboard/mouse or a gamepad
 * was used last. Listeners subscribe to onDeviceChanged for device switches and to
 * onBindingsChanged for rebind updates. Rebinds are kept as JSON under a single PlayerPrefs key,
 * which the save, load and reset methods all read or write.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Users;

// 定義設備類型：KeyboardMouse, Gamepad
public enum InputDeviceType
{
    KeyboardMouse,
    Gamepad
}

/// <summary>
/// 管理玩家的所有輸入，包括鍵盤鼠標和手柄。
/// 能實時檢測並通知其他系統當前使用的輸入設備改變。
/// 還能保存&讀取重綁定設置
/// </summary>
public class InputManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first InputManager to wake; any later copy destroys its own GameObject.
    /// </summary>
    public static InputManager Instance { get; private set; }
    public GameInput PlayerInputActions { get; private set; }
    public InputDeviceType CurrentInputDevice { get; private set; }

    // 當使用的設備改變時觸發的事件
    public event System.Action<InputDeviceType> onDeviceChanged;

    // 當按鍵被重新綁定時觸發的事件
    public event System.Action onBindingsChanged;

    // 外部調用來觸發更新
    public void NotifyBindingsChanged()
    {
        onBindingsChanged?.Invoke();
    }

    private void Awake()
    {
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        PlayerInputActions = new GameInput();

        // 加載保存的按鍵綁定
        LoadBindingOverrides();

        // Overrides are loaded before the Player map is enabled, so the first active bindings
        // already include the player's rebinds.
        PlayerInputActions.Player.Enable();

        // 註冊事件監聽
        InputSystem.onEvent += OnInputEvent;
    }

    private void OnDestroy()
    {
        // Only the registered instance unhooks, so destroying a duplicate leaves the live
        // instance's listener and actions untouched.
        if (Instance == this)
        {
            // 清理事件監聽
            if (PlayerInputActions != null)
            {
                PlayerInputActions.Player.Disable();
            }
            InputSystem.onEvent -= OnInputEvent;
        }
    }

    // 輸入事件處理回調
    private void OnInputEvent(InputEventPtr eventPtr, InputDevice device)
    {
        if (eventPtr.type == StateEvent.Type && !eventPtr.IsA<StateEvent>())
        {
            return;
        }

        // 確定設備類型
        var inputDeviceType = CurrentInputDevice;
        switch (device)
        {
            case Gamepad _:
                inputDeviceType = InputDeviceType.Gamepad;
                break;
            case Keyboard _:
            case Mouse _:
                inputDeviceType = InputDeviceType.KeyboardMouse;
                break;
        }

        // 如果設備類型發生變化，通知所有訂閱者
        if (inputDeviceType != CurrentInputDevice)
        {
            CurrentInputDevice = inputDeviceType;
            onDeviceChanged?.Invoke(CurrentInputDevice);
        }
    }

    public void ResetAllBindings()
    {
        if (PlayerInputActions == null)
        {
            return;
        }

        // 重置所有綁定
        PlayerInputActions.RemoveAllBindingOverrides();

        // 清除保存的重綁定數據
        PlayerPrefs.DeleteKey("inputRebinds");
        PlayerPrefs.Save();

        Debug.Log("所有输入绑定已重置为默认值。");

        // 通知重綁定UI更新
        NotifyBindingsChanged();
    }

    // 獲取保存的綁定狀態
    public string GetSavedBindingOverrides()
    {
        // Returns an empty string when no rebinds have been saved.
        return PlayerPrefs.GetString(REBINDS_KEY, string.Empty);
    }

    // 保存輸入綁定
    private const string REBINDS_KEY = "inputRebinds";
    public void SaveBindingOverrides()
    {
        // Only the overrides are serialized, so loading them later reapplies the player's changes
        // on top of the default bindings.
        string rebinds = PlayerInputActions.SaveBindingOverridesAsJson();
        PlayerPrefs.SetString(REBINDS_KEY, rebinds);
        PlayerPrefs.Save();
        Debug.Log("Input bindings saved!");
    }

    // 加載輸入綁定
    public void LoadBindingOverrides()
    {
        // With no saved key, the default bindings stay in effect.
        if (PlayerPrefs.HasKey(REBINDS_KEY))
        {
            string rebinds = PlayerPrefs.GetString(REBINDS_KEY);
            PlayerInputActions.LoadBindingOverridesFromJson(rebinds);
            Debug.Log("Input bindings loaded!");
        }
    }

    // 重置到默認綁定
    public void ResetToDefault()
    {
        PlayerInputActions.RemoveAllBindingOverrides();
        PlayerPrefs.DeleteKey(REBINDS_KEY);
        Debug.Log("Input bindings reset to default.");

        // 通知重綁定UI更新
        NotifyBindingsChanged();
    }

}
