/*
 * Handles P2 joining and leaving on the hero select screen, and the prompt text that names the
 * join key. The join action toggles isP2Joined, plays a sound while state is 0, and sets
 * GameProgressControll.Instance.isSinglePlayer to the opposite of isP2Joined. RefreshUI rebuilds
 * the prompt from string 206 when P2 has not joined, or from strings 208 and 207 when P2 has
 * joined, then applies the mode read from gameProgressScr. It runs on enable, on the join action,
 * on a switch between gamepad and non-gamepad input, on a control scheme change and when the
 * polled nowChooseHeroInt changes.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem; // 必须引入新输入系统

public class P2JoinTextController : MonoBehaviour
{
    [Header("英雄UI数据")]
    public HeroChooseManager heroChooseManager;//英雄选择系统的ui管理器

    [Header("UI 引用")]
    public Text targetText; // 策划指定的目标文本
    [Header("输入设置")]
    public InputActionReference p2JoinActionRef; // 读取 InputActionAsset 里的加入动作
    public PlayerInput unityPlayerInput;         // 可选：只是为了顺便刷新一下

    // --- 状态 ---
    private bool isP2Joined = false; // P2 是否已加入
    /// <summary>
    /// This flag picks which binding group the prompt shows; it changes only when some performed
    /// action comes from a different kind of device.
    /// </summary>
    private bool isUsingGamepad = false; // 当前是否使用手柄
    /// <summary>
    /// It starts at 0, so the first Update that sees a nonzero nowChooseHeroInt refreshes the text.
    /// </summary>
    private int lastHeroInt;
    /// <summary>
    /// Null means no mode has been seen yet, so the first RefreshUI after enabling always counts as
    /// a mode change.
    /// </summary>
    private bool? lastSinglePlayerMode; // 上次刷新时的单人/双人模式
    public AudioClip activeAudioClip;
    public AudioClip disactiveAudioClip;
    // --- 生命周期 ---
    void OnEnable()
    {
        // 1. 手动开启并订阅动作
        if (p2JoinActionRef != null)
        {
            // The referenced action has to be enabled for performed to fire, whether or not a
            // PlayerInput is present.
            p2JoinActionRef.action.Enable();
            p2JoinActionRef.action.performed += OnP2JoinPressed;
        }

        // 2. 【监听设备切换】用于实时更新按键提示文本
        InputSystem.onActionChange += OnActionChange;
        if (unityPlayerInput != null)
            unityPlayerInput.onControlsChanged += OnControlsChanged;

        // 3. 初始化 UI
        lastSinglePlayerMode = null;
        RefreshUI();
        heroChooseManager.OnChooseOnHero();
    }
    void OnDisable()
    {
        // P2 未完成加入前退出选人界面，强制恢复为单人状态
        if (isP2Joined && GlobalSettings.GamePlaySettings.gameProgressScr.state == 0)
        {
            ResetToSinglePlayer();
        }

        // 清理全局监听，防止内存泄漏或报错
        InputSystem.onActionChange -= OnActionChange;
        
        if (p2JoinActionRef != null)
        {
            p2JoinActionRef.action.performed -= OnP2JoinPressed;
        }

        if (unityPlayerInput != null)
            unityPlayerInput.onControlsChanged -= OnControlsChanged;
        heroChooseManager.OnChooseOnHero();
    }

    // --- 设备检测 (这是决定 UI 显示的关键) ---
    // 当系统检测到动作触发时，检查是谁触发的
    void OnActionChange(object obj, InputActionChange change)
    {
        if (change == InputActionChange.ActionPerformed)
        {
            var action = (InputAction)obj;
            // 严谨检查动作和设备是否存在
            if (action.activeControl != null)
            {
                // Keyboard and mouse both count as not gamepad here, so only the switch between
                // gamepad and anything else triggers a refresh.
                bool isGamepad = action.activeControl.device is Gamepad;

                // 只有当状态改变时才刷新
                if (isUsingGamepad != isGamepad)
                {
                    isUsingGamepad = isGamepad;
                    RefreshUI();
                }
            }
        }
    }

    // 备用：当切换控制方案时也刷新
    void OnControlsChanged(PlayerInput input)
    {
        RefreshUI();
    }


    // --- 核心逻辑 ---
    void OnP2JoinPressed(InputAction.CallbackContext context)
    {
        // The sound is chosen from the state before the toggle: leaving plays disactiveAudioClip
        // and joining plays activeAudioClip. When state is not 0 no sound plays, but the toggle
        // still happens.
        if(GlobalSettings.GamePlaySettings.gameProgressScr.state == 0 && isP2Joined)
        {
            AudioManager.Instance.PlaySFX(disactiveAudioClip.name,1f);
        }
        if (GlobalSettings.GamePlaySettings.gameProgressScr.state == 0 && isP2Joined == false)
        {
            AudioManager.Instance.PlaySFX(activeAudioClip.name,1f);
        }
        // 切换状态
        isP2Joined = !isP2Joined;

        // 【关键】修改全局变量，让游戏知道该切分屏还是单屏了
        if (GameProgressControll.Instance != null)
        {
            // 如果是加入 (join)，则 isSinglePlayer 设为 false
            // 如果是退出 (leave)，则 isSinglePlayer 设为 true
            GameProgressControll.Instance.isSinglePlayer = !isP2Joined;
        }

        // 刷新文字
        RefreshUI();
    }

    /// <summary>
    /// This clears P2's pointer, marker and choice, points selection back at P1 and hides the Go
    /// button, so play resumes as one player.
    /// </summary>
    private void ResetToSinglePlayer()
    {
        isP2Joined = false;
        //记录现在是单人模式
        GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer = true;
        //将指针重置到1p
        GlobalSettings.GamePlaySettings.gameProgressScr.nowChooseHeroInt = 1;
        //重置2p数据
        GlobalSettings.GamePlaySettings.gameProgressScr.selectHeroP2 = null;
        //隐藏2p标识
        heroChooseManager.RestPlayerMarker(false);
        //归一化UI，隐藏下一步按钮
        heroChooseManager.goMng.SetString();
        //2p模式移动1p选择英雄，1p模式无效
        heroChooseManager.heroMainUI.SetFirstButton();
        //隐藏goButton
        heroChooseManager.goMng.gameObject.SetActive(false);

    }

    /// <summary>
    /// In co-op this runs on every RefreshUI, not only when the mode changes.
    /// </summary>
    private void ResetToCoopPlayer()
    {
        heroChooseManager.RestPlayerMarker(true);
        heroChooseManager.goMng.SetString();
    }

    // 1. 添加 Update 方法，每帧检查变量
    void Update()
    {
        // 如果组件上没挂文本，或者 GameProgressControll 不存在，就不干活
        if (targetText == null) return;
        if (GameProgressControll.Instance == null) return;

        // 2. 检查 nowChooseHeroInt 是否变化
        if (GameProgressControll.Instance.nowChooseHeroInt != lastHeroInt)
        {
            // The stored value is updated before the refresh, so each change of chooser refreshes
            // the text once.
            lastHeroInt = GameProgressControll.Instance.nowChooseHeroInt; // 更新记录
            RefreshUI(); // 变了！赶紧刷新文字
        }
    }//先通过数据判断在什么状态再刷新

    // 核心：刷新按键显示
    public void RefreshUI()
    {
        //判断gameprogress的singleplayer是否为真
        //如果为真，则进入单人模式，否则进入双人模式

        if (targetText == null || p2JoinActionRef == null) return;

        // 1. 获取 InputActionRef 里的【当前按键文本】
        string keyName = GetKeyDisplayName();

        // 2. 根据是否已加入选择提示文本
        if (!isP2Joined)
        {//如果不是coop模式
            // 3. 获得模板字符串
            string template = GlobalSettings.GamePlaySettings.GetGameString(206);

            // 4. 使用 string.Format 将占位符替换为 keyName
            targetText.text = string.Format(template, keyName);
        }
        else
        {
            // The chooser number fills string 208: for example, when P2 is choosing it is 2, and
            // without GameProgressControll it is 1.
            int cureentLanguate1 = GameProgressControll.Instance != null ? GameProgressControll.Instance.nowChooseHeroInt : 1;
            // 3. 获得模板字符串并替换占位符
            string template1 = string.Format(GlobalSettings.GamePlaySettings.GetGameString(208), cureentLanguate1);
            string template2 = string.Format(GlobalSettings.GamePlaySettings.GetGameString(207), keyName);
            targetText.text = template1 + '\n' + template2;

        }
        // The text is already set at this point; only the mode handling needs gameProgressScr.
        if(GlobalSettings.GamePlaySettings.gameProgressScr == null)
        {
            return;
        }
        // Entering single-player mode (or enabling the screen) also clears the hero choice and resets
        // the selection pointer, not only the text.
        bool modeChanged = lastSinglePlayerMode != GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer;
        // The mode is remembered before it is acted on, so repeated refreshes in single-player do
        // not clear the choices again.
        lastSinglePlayerMode = GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer;
        if (GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer)
        {
            if (modeChanged)
            {
                // The hero choice is cleared and the choosers are notified before the P2 data and
                // the markers are reset.
                heroChooseManager.ClearHeroChoose();
                heroChooseManager.OnChooseOnHero();
                ResetToSinglePlayer();
            }
        }
        else
        {
            ResetToCoopPlayer();
        }


    }

    // 自动处理 Keyboard/Gamepad 前缀 (如 "M", "LT", "Button South")
    string GetKeyDisplayName()
    {
        InputAction action = p2JoinActionRef.action;
        // The group name acts as a binding mask, so only bindings in the "Gamepad" or "Keyboard"
        // group are read.
        string expectedGroup = isUsingGamepad ? "Gamepad" : "Keyboard";
        string controlScheme = unityPlayerInput != null ? unityPlayerInput.currentControlScheme : "";

        // 1. 优先严格按当前设备分组获取显示名。
        string keyName = action.GetBindingDisplayString(InputBinding.DisplayStringOptions.DontUseShortDisplayNames, expectedGroup);

        // 2. 只有当前分组找不到时，再退回按控制方案获取的显示名。
        if (string.IsNullOrEmpty(keyName))
            keyName = action.GetBindingDisplayString(default(InputBinding.DisplayStringOptions), controlScheme);
        
        // 4. 清洗一下 (Gamepad 有时会自带前缀)
        if (!string.IsNullOrEmpty(keyName) && keyName.Contains("|"))
            keyName = keyName.Split('|')[0].Trim();

        keyName = InputUtils.ApplyCustomMapping(keyName);

        if (!string.IsNullOrEmpty(keyName))
            return keyName;
        
        // An empty name after mapping shows "???" in the prompt instead of a blank.
        return "???"; // 万一没配置，显示这个
    }
}
