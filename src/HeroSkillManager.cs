/*
 * Drives a hero's skill slots on each unpaused frame: it counts cooldowns down, paints each slot's
 * fill, icon and key label, reads each slot's input action, and casts through the slot's skill
 * asset once the cooldown reaches zero. A press that arrives just after a cast, or just before a
 * slot is ready, is buffered and retried every frame until it fires. InitializeSkills must run
 * first, since it resolves the input actions, per-level cooldowns and label strings that the
 * per-frame code relies on. The second slot is special: it starts on full cooldown, recharges at a
 * buff-scaled rate and announces when it is ready.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class HeroSkillManager : MonoBehaviour
{
    [Header("技能列表")]
    public List<SkillConfig> skills = new List<SkillConfig>();
    [Tooltip("角色控制脚本")]
    public Basic_CharactorController baseScr;

    /// <summary>
    /// Written by InitializeSkills and SetKeyDisplayMode and used only to detect a mode change; the
    /// labels themselves follow keyListener.padOn.
    /// </summary>
    private bool _isUsingGamepad = false;
    [Header("大招完成音")]
    public AudioClip completeAudio;
    /// <summary>
    /// Starts false, so a gamepad that is already active before the first unpaused frame triggers
    /// one label refresh.
    /// </summary>
    private bool _lastPadStatus;

    /// <summary>
    /// Raised with no arguments just before any slot casts.
    /// </summary>
    public event Action skillOn;
    void Update()
    {
        // Both the global pause and the character's own pause freeze cooldowns and input together.
        if (!GlobalSettings.GamePlaySettings.isPause && !baseScr.isPause)
        {
            CDRefresh();
            CheckInput();

            // Polling the pad flag here swaps the key labels when the player changes device
            // mid-game.
            if (baseScr.keyListener.padOn != _lastPadStatus)
            {
                _lastPadStatus = baseScr.keyListener.padOn;
                RefreshKeyDisplayUI();
            }
        }
    }

    /// <summary>
    /// Decides whether a press during cooldown is kept for later. Example with cooldownTime 5 and
    /// both windows at 0.2: remaining 0.1 falls in the closing window and is buffered; remaining
    /// 4.9 means 0.1 s have passed since the cast, so it is buffered too; remaining 2 is dropped. A
    /// ready slot is left alone because TryCastSkill fires it directly.
    /// </summary>
    void ClickCheck(SkillConfig sk)
    {
        if (sk.currentCooldown > 0f)
        {
            if (sk.currentCooldown < sk.bufferWindowLast)
            {
                sk.hasBufferedInput = true;

            }

            else if (sk.cooldownTime - sk.currentCooldown < sk.bufferWindowBegin)
            {
                sk.hasBufferedInput = true;

            }
        }
    }

    /// <summary>
    /// Shortens a slot's remaining cooldown by time seconds from outside the frame loop. Remaining
    /// 3 with time 1 leaves 2. Remaining 0.5 with time 1 clamps to 0 and, if the slot uses the same
    /// skill asset as skills[1], plays the completion sound and floating text. A slot that is
    /// already ready is untouched, so the cue never repeats.
    /// </summary>
    public void SkillFreshPlus(SkillConfig skl, float time)
    {
        if (skl.currentCooldown > 0f)
        {
            if ((skl.currentCooldown - time) > 0f)
            {
                skl.currentCooldown -= time;
                return;
            }
            else
            {
                skl.currentCooldown = 0f;
                if (skl.skill == skills[1].skill)
                {
                    AudioManager.Instance.PlaySFXAtPosition(completeAudio, transform.position);
                    GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, this.transform.gameObject, Color.red, GlobalSettings.GamePlaySettings.GetGameString(101) ?? "", 50);
                }


            }
        }
    }

    /// <summary>
    /// Runs before CheckInput in Update, so a slot that reaches zero this frame can be cast in the
    /// same frame.
    /// </summary>
    void CDRefresh()
    {
        if (skills == null || skills.Count == 0) return;
        foreach (var skill in skills)
        {
            // A config missing either cdUi or icon is skipped entirely, so its cooldown does not
            // tick here at all.
            if (skill.cdUi == null || skill.icon == null) continue;
            if (skill.currentCooldown > 0f)
            {
                if (skill == skills[1])
                {
                    // Slot 1 recharges at (1 + Skill2CdSpeedRate) times real time; a rate of 0.5
                    // turns a 10 s cooldown into about 6.7 s.
                    skill.currentCooldown -= Time.deltaTime * (baseScr.buffManager.Skill2CdSpeedRate + 1f);

                }

                else
                {
                    skill.currentCooldown -= Time.deltaTime;
                }
                    if (skill == skills[1])
                {
                    // During the tutorial, slot 1 is pinned at full cooldown every frame, so it
                    // never becomes castable there.
                    if (GlobalSettings.GamePlaySettings.inGameEvents.inTutorial)
                    {
                        skill.currentCooldown = skill.cooldownTime;
                    }
                    
                }
                // Dropping below zero is the moment the slot becomes ready, so the clamp and the
                // ready cue happen once here; later frames take the else branch.
                if (skill.currentCooldown < 0f)
                {
                    skill.currentCooldown = 0f;
                    if (skill.skill == skills[1].skill)
                    {
                        AudioManager.Instance.PlaySFXAtPosition(completeAudio, transform.position);
                        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowTextFollow(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, this.transform.gameObject, Color.red, GlobalSettings.GamePlaySettings.GetGameString(101) ?? "", 50);
                    }
                }

                // Fill grows from 0 right after a cast to 1 when ready: 1 s remaining of a 4 s
                // cooldown gives 0.75.
                float fillAmount = skill.currentCooldown / skill.cooldownTime;
                skill.cdUi.fillAmount = 1f-fillAmount;

                // While cooling, the icon is half transparent and the key label is gray; the ready
                // branch restores full opacity and white.
                Color color1 = skill.icon.color;
                color1.a = 0.5f;
                skill.icon.color = color1;
                
                if (skill.keyName != null)
                {
                    Color colorT = skill.icon.color;
                    colorT.a = 0.5f;
                    skill.keyName.color = Color.gray;
                }
            }
            else
            {
                skill.currentCooldown = 0f;
                skill.cdUi.fillAmount = 1f;

                Color color1 = skill.icon.color;
                color1.a = 1f;
                skill.icon.color = color1;
                
                if (skill.keyName != null)
                {
                    Color colorT = skill.icon.color;
                    colorT.a = 1f;
                    skill.keyName.color = Color.white;
                }
            }
        }

    }

    void CheckInput()
    {
        // Input cannot be read until the whole player input chain exists.
        if (baseScr == null || baseScr.keyListener == null || baseScr.keyListener._unityPlayerInput == null)
        {
            return;
        }

        // No slot can be used while the hero is dead, mid-action, locked by unoperable or paused.
        if (skills == null || skills.Count == 0 || !baseScr.isAlive || baseScr.isAction || baseScr.unoperable > 0 || baseScr.isPause)
        {
            return;
        }

        foreach (var config in skills)
        {
            // Slots whose action name failed to resolve in InitializeSkills have no action and are
            // skipped.
            if (config.actionInstance == null || config.skill == null) continue;

            // A fresh press is first checked for buffering (only while the skill cools down), then
            // cast if ready; a buffered press is retried on later frames.
            if (config.actionInstance.triggered)
            {
                ClickCheck(config);
                TryCastSkill(config);
            }

            else if (config.hasBufferedInput)
            {
                TryCastSkill(config);
            }
        }
    }



    private void TryCastSkill(SkillConfig config)
    {
        if (config == null || config.skill == null) return;

        // Only a ready slot fires; otherwise a buffered press stays set and is tried again on the
        // next frame.
        if (config.currentCooldown <= 0f)
        {
            skillOn?.Invoke();
            baseScr.PerformGrazeScan(6);
            if (skills.Count >= 2)
            {

                // Slot 1 casts also send a controller vibration and unlock an achievement when the
                // achievement manager exists.
                if (config == skills[1])
                {
                    if (baseScr != null && baseScr.keyListener != null)
                    {
                        // 强度1.0，持续0.4秒，模拟有点瞬间的"咚"的一下
                        baseScr.keyListener.SendVibration(0.8f, 1.0f, 0.4f);
                    }
                    if (AchievementManager.Instance != null)
                    {
                        AchievementManager.Instance.Unlock(AchievementID.ACH_5);
                    }
                }
            }
            // The cooldown restarts after DoSkill returns, whether or not the skill itself went
            // ahead; the buffer is cleared only here.
            config.skill.DoSkill(this.gameObject, config.actionInstance);
            config.currentCooldown = config.cooldownTime;
            config.hasBufferedInput = false;
        }
    }


    public void InitializeSkills()
    {
        if (skills == null || skills.Count == 0) return;

        // Without a PlayerInput on the character, nothing is initialized, including cooldowns and
        // labels.
        PlayerInput playerInput = baseScr.GetComponent<PlayerInput>();
        if (playerInput == null)
        {
            Debug.LogError("HeroSkillManager 找不到 PlayerInput 组件！");
            return;
        }
        // Slot 0 starts ready and slot 1 starts on full cooldown; slot 1 uses the cooldownTime
        // stored before the loop below recomputes it from the skill asset.
        skills[0].currentCooldown = 0;
        skills[1].currentCooldown = skills[1].cooldownTime;

        // 遍历所有技能配置
        foreach (var config in skills)
        {
            // 跳过配置不完整的技能 (例如没有技能资产)
            if (config.skill == null) continue;


            // --- 通过名称查找 Action ---
            if (!string.IsNullOrEmpty(config.inputActionName))
            {
                // PlayerInput.actions 返回的是一个自定义的 InputActionAsset，
                // 上面挂载了当前玩家的所有自定义按键数据。
                config.actionInstance = playerInput.actions.FindAction(config.inputActionName);

                // An unresolved name is logged and the rest of this slot's setup is skipped, so
                // its skill is not bound, reset or given a cooldown.
                if (config.actionInstance == null)
                {
                    Debug.LogError($"玩家 {playerInput.playerIndex} 找不到名为 '{config.inputActionName}' 的动作");
                    continue;
                }
            }
            // ---------------------------------------

            // 初始化技能的执行者
            config.skill.SetSelf(this.gameObject);
            // Reset acts on the skill asset itself, which other heroes may share. After it, the
            // cooldown is taken from cdTime at the slot's level; level 2 with a two-entry cdTime
            // gives 999 s.
            config.skill.Reset();

            // 初始化数值和UI
            if (config.level < config.skill.cdTime.Length)
                config.cooldownTime = config.skill.cdTime[config.level];
            else
                config.cooldownTime = 999f; // 防止配置错误导致数组越界

            if (config.icon != null)
                config.icon.sprite = config.skill.icon;
        }

        // With every action resolved, labels and cooldown visuals are painted once, so the HUD is
        // correct before the first Update.
        _isUsingGamepad = baseScr.keyListener.padOn;
        RefreshKeyDisplayUI();
        CDRefresh();
    }
    /// <summary>
    /// 【核心方法】刷新所有技能的按键文本缓存
    /// 逻辑：
    /// 1. 严格按设备拆分 (Keyboard&Mouse vs Gamepad)
    /// 2. 优先寻找当前玩家专属的 Binding (P1/P2)
    /// 3. 只有在没有专属绑定时，才使用通用兜底
    /// </summary>
    public void UpdateBindingCache()
    {
        if (skills == null || baseScr == null || baseScr.keyListener == null) return;

        foreach (var config in skills)
        {
            if (config.actionInstance != null)
            {
                // Player index 0 maps to group P1; every other index maps to P2.
                string playerGroup = baseScr.keyListener._playerIndex == 0 ? "P1" : "P2";

                // 核心：分别计算键盘和手柄的显示字符串
                // 1. 计算键盘按键
                config.keyboardBindingString = GetSpecificBindingString(config.actionInstance, "Keyboard&Mouse", playerGroup);

                // 2. 计算手柄按键
                config.gamepadBindingString = GetSpecificBindingString(config.actionInstance, "Gamepad", playerGroup);
            }
        }
    }

    /// <summary>
    /// 获取特定设备、特定玩家的按键显示 (带通用兜底)
    /// </summary>
    private string GetSpecificBindingString(InputAction action, string deviceGroup, string playerGroup)
    {
        // A null action yields an empty string, which the label code shows as N/A.
        if (action == null) return "";

        // 1. 遍历查找专属绑定 (Custom)
        // 必须满足：属于此设备 且 属于此玩家
        for (int i = 0; i < action.bindings.Count; i++)
        {
            var binding = action.bindings[i];
            string groups = binding.groups;

            // A binding qualifies when its group string contains both names as substrings, for
            // example Gamepad;P2. The first match in binding order wins, and its long display name
            // goes through InputUtils.ApplyCustomMapping. The fallback below filters by player
            // only, so it can show a binding of the other device and skips the custom mapping.
            if (!string.IsNullOrEmpty(groups) && groups.Contains(deviceGroup) && groups.Contains(playerGroup))
            {
                // 找到了此玩家此设备的绑定
                return InputUtils.ApplyCustomMapping(action.GetBindingDisplayString(i,
                    InputBinding.DisplayStringOptions.DontUseShortDisplayNames));
            }
        }

        // 2. 如果没找到专属绑定，按玩家分组兜底
        return action.GetBindingDisplayString(InputBinding.MaskByGroup(playerGroup));
    }

    private void OnEnable()
    {
        // Subscribes only if the InputManager exists when this component is enabled.
        if (InputManager.Instance != null)
            InputManager.Instance.onBindingsChanged += OnBindingsChanged;
    }

    private void OnDisable()
    {
        if (InputManager.Instance != null)
            InputManager.Instance.onBindingsChanged -= OnBindingsChanged;
        // A disabled hero stops its skill coroutines without their finally blocks, so each skill
        // is cancelled here.
        foreach (var config in skills)
            if (config != null && config.skill != null) config.skill.CancelSkill(gameObject);
    }

    // 回调函数，当 InputManager 触发更改时被调用
    private void OnBindingsChanged()
    {
        RefreshKeyDisplayUI();
    }

    public void RefreshKeyDisplayUI()
    {
        UpdateBindingCache();
        // Labels follow the live pad flag, not _isUsingGamepad, so the argument of
        // SetKeyDisplayMode only decides whether a refresh happens.
        bool useGamepad = baseScr.keyListener.padOn;

        foreach (var config in skills)
        {
            // Slots without a label or a resolved action keep their current text; an empty binding
            // shows as [N/A].
            if (config.keyName != null && config.actionInstance != null)
            {
                string target = useGamepad ? config.gamepadBindingString : config.keyboardBindingString;

                // 兜底显示
                if (string.IsNullOrEmpty(target)) target = "N/A";

                // 统一格式化
                config.keyName.text = $"[{target}]";
            }
        }
    }

    public void SetKeyDisplayMode(bool useGamepad)
    {
        if (_isUsingGamepad != useGamepad)
        {
            _isUsingGamepad = useGamepad;
            RefreshKeyDisplayUI();
        }
    }

    /// <summary>
    /// Per-slot settings and runtime state: serialized fields come from the inspector, while the
    /// NonSerialized ones are filled by InitializeSkills and UpdateBindingCache.
    /// </summary>
    [Serializable]
    public class SkillConfig
    {
        /// <summary>
        /// Set by ClickCheck and cleared only by a successful cast.
        /// </summary>
        public bool hasBufferedInput;
        [Tooltip("技能实例")]
        public SkillBase skill; 
        [Tooltip("技能等级")]
        public int level;        
        [Tooltip("绑定输入动作的名称 (例如 'Skill1')")]
        public string inputActionName; 

        [Tooltip("冷却时间")]
        public float cooldownTime;
        [Tooltip("刷新图形")] public Image cdUi;
        [Tooltip("图标图形")] public Image icon;
        [Tooltip("按键文字")] public Text keyName;

        /// <summary>
        /// Remaining seconds until ready; 0 means castable.
        /// </summary>
        public float currentCooldown = 0f;


        [NonSerialized] public InputAction actionInstance;

        [NonSerialized] public string keyboardBindingString;
        [NonSerialized] public string gamepadBindingString;

        /// <summary>
        /// Seconds after a cast during which a press is buffered; bufferWindowLast is the number of
        /// seconds before the slot becomes ready that are treated the same way.
        /// </summary>
        [Tooltip("预存窗口时间")]
        public float bufferWindowBegin = 0.2f;
        public float bufferWindowLast = 0.2f;
    }
}
