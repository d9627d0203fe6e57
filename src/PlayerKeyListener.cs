/*
 * Turns one player's Input System actions into polled fields and C# events. On enable it waits a
 * frame and then unpairs this player's input user. It re-pairs the keyboard, the mouse (player 0
 * only) and gamepads according to pad count and single- or two-player mode, then loads saved
 * binding overrides and refreshes the key-hint UI. Update polls Fire, Move and Look each frame and
 * adds auto-fire when an aim target is in clear line of sight. Start wires the remaining actions
 * to events, and padOn records whether this player's last input came from a gamepad, which drives
 * look mode, key hints and vibration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Users;
using Pathfinding;

/// <summary>
/// One instance per player; _playerIndex 1 selects control scheme P2, and any other value selects
/// P1.
/// </summary>
public class PlayerKeyListener : MonoBehaviour {
    [Header("配置")]
    public Basic_CharactorController chrScr;
    /// <summary>
    /// 0 gets the mouse and the first pad; 1 gets the second pad, or the only pad when not in
    /// single-player mode.
    /// </summary>
    public int _playerIndex;
    public PlayerInput _unityPlayerInput;
    /// <summary>
    /// When true, getExcuteKey is raised on release of Excute; when false, on press.
    /// </summary>
    public bool isChargeMode = true;
    /// <summary>
    /// When its targetScr is set, Update treats that object as the enemy to test for auto-fire.
    /// </summary>
    public AutoAimForGamePad autoAimScr;


    [Header("自动射击设置")]
    LayerMask wallMask; 

    [Header("状态")]
    public bool padOn;
    /// <summary>
    /// Holds the screen mouse position in keyboard mode and the raw stick axes in gamepad mode.
    /// </summary>
    public float mouseX;
    public float mouseY;
    /// <summary>
    /// The stick vector in gamepad mode, and zero in keyboard mode.
    /// </summary>
    public Vector2 lookInput;

    [Header("战斗/移动状态")]
    public float moveX;
    public float moveY;
    public bool fireKey;
    /// <summary>
    /// Set on the frame fire goes from released to held. Update clears it only while paused, so it
    /// otherwise stays true until InGameReset or other code resets it.
    /// </summary>
    public bool fireKey1Shot;
    /// <summary>
    /// True between the started and canceled callbacks of Excute.
    /// </summary>
    public bool excuteHold;

    public event Action getFireKey;
    public event Action changeWeapon1;
    public event Action changeWeapon2;
    public event Action reload;
    public event Action getExcuteKey;
    public event Action useWeapon1Event;
    public event Action useWeapon2Event;
    public event Action useWeapon3Event;
    public event Action playerOption;

    /// <summary>
    /// A one-slot buffer, so the raycast allocates nothing; only the hit count is read.
    /// </summary>
    private RaycastHit2D[] rayHits = new RaycastHit2D[1];

    /// <summary>
    /// Clears the movement, fire and look state, but leaves mouseX and mouseY at their last values.
    /// </summary>
    public void InGameReset() {
        fireKey = false;
        fireKey1Shot = false;
        excuteHold = false;
        moveX = 0;
        moveY = 0;
        lookInput = Vector2.zero;
        padOn = false;
    }


    private void Awake() {
        if(_unityPlayerInput == null) {
            _unityPlayerInput = GetComponent<PlayerInput>();
        }
        wallMask = LayerMask.GetMask("Wall");
    }

    /// <summary>
    /// The bindings subscription is only made if InputManager.Instance exists at enable time.
    /// StopAllCoroutines cancels any pending coroutine on this component before a fresh delayed
    /// pairing starts.
    /// </summary>
    void OnEnable() {
        if(_unityPlayerInput != null && _unityPlayerInput.actions != null) {
            _unityPlayerInput.actions.Enable();
        }
        InputSystem.onDeviceChange += OnDeviceChange;
        if(InputManager.Instance != null) {
            InputManager.Instance.onBindingsChanged += SyncBindingOverrides;
        }
        StopAllCoroutines();
        StartCoroutine(DelayForcePair());
    }

    /// <summary>
    /// Releases the paired devices so that another user can pair them while this one is disabled.
    /// </summary>
    void OnDisable() {
        InputSystem.onDeviceChange -= OnDeviceChange;
        if(InputManager.Instance != null) {
            InputManager.Instance.onBindingsChanged -= SyncBindingOverrides;
        }
        if(_unityPlayerInput != null) {
            if(_unityPlayerInput.user.valid) {
                _unityPlayerInput.user.UnpairDevices();
            }
        }
    }

    /// <summary>
    /// Only gamepad changes matter here. On removal the player drops to keyboard hints first, then
    /// the devices are re-paired so the pad split is recomputed.
    /// </summary>
    void OnDeviceChange(InputDevice device, InputDeviceChange change) {
        if(device is Gamepad) {
            switch(change) {
                case InputDeviceChange.Added:
                case InputDeviceChange.Reconnected:
                    Debug.Log($"手柄插入/重新连接: {device.displayName}，重新分配设备");
                    StartCoroutine(DelayForcePair());
                    break;
                case InputDeviceChange.Removed:
                case InputDeviceChange.Disconnected:
                    Debug.Log($"手柄断开: {device.displayName}");
                    UpdatePadStatus(false);
                    StartCoroutine(DelayForcePair());
                    break;
            }
        }
    }

    /// <summary>
    /// Yields one frame, so pairing runs after the current enable or device-change handling instead
    /// of inside it.
    /// </summary>
    IEnumerator DelayForcePair() {
        yield return null;
        ForcePairDevices();
        SyncBindingOverrides();
        RefreshUIExplicitly();
    }

    /// <summary>
    /// Refreshes the hints unconditionally, unlike UpdatePadStatus, which refreshes only when padOn
    /// flips.
    /// </summary>
    public void RefreshUIExplicitly() {
        HeroSkillManager skillScr = GetComponent<HeroSkillManager>();
        if(skillScr != null) skillScr.RefreshKeyDisplayUI();
        if(chrScr != null && chrScr.itemGetter != null)
            chrScr.itemGetter.CacheKeyStrings();
        if(chrScr != null && chrScr.playerUIManager != null)
            chrScr.playerUIManager.SetKeyDisplayMode(padOn);
    }

    /// <summary>
    /// Every player gets the keyboard, so in two-player mode the keyboard is shared. For example,
    /// with one pad in two-player mode, P1 holds keyboard and mouse while P2 holds keyboard and the
    /// pad.
    /// </summary>
    public void ForcePairDevices() {
        if(_unityPlayerInput == null) 
            return;

        _unityPlayerInput.user.UnpairDevices();

        if(Keyboard.current != null) InputUser.PerformPairingWithDevice(Keyboard.current, _unityPlayerInput.user);
        if(_playerIndex == 0 && Mouse.current != null) InputUser.PerformPairingWithDevice(Mouse.current, _unityPlayerInput.user);

        var allPads = Gamepad.all;
        int padCount = allPads.Count;
        bool isSingle = true;
        // Defaults to single-player when no GameProgressControll instance exists.
        if(GameProgressControll.Instance != null) isSingle = GameProgressControll.Instance.isSinglePlayer;

        // With no pads, only the keyboard (and mouse for P1) stays paired. With more than two
        // pads, the pads beyond index 1 are left unpaired.
        if(padCount == 1) {
            if(isSingle) {
                if(_playerIndex == 0) {
                    InputUser.PerformPairingWithDevice(allPads[0], _unityPlayerInput.user);
                    Debug.Log("单人模式：手柄分配给 P1");
                }
            } else {
                if(_playerIndex == 1) {
                    InputUser.PerformPairingWithDevice(allPads[0], _unityPlayerInput.user);
                    Debug.Log("双人模式：1个手柄分配给 P2");
                }
            }
        } else if(padCount >= 2) {
            if(_playerIndex == 0) InputUser.PerformPairingWithDevice(allPads[0], _unityPlayerInput.user);
            else if(_playerIndex == 1) InputUser.PerformPairingWithDevice(allPads[1], _unityPlayerInput.user);
            Debug.Log($"多手柄模式：玩家 {_playerIndex} 已分配独立手柄");
        }

        string schemeToActivate = (_playerIndex == 1) ? "P2" : "P1";
        _unityPlayerInput.user.ActivateControlScheme(schemeToActivate);
        // padOn stays false until onActionTriggered reports gamepad input.
        CheckInitialPadStatus();
    }

    void CheckInitialPadStatus() {
        padOn = false;
    }

    /// <summary>
    /// Accepts only performed actions from this player's own asset, and sets padOn without
    /// refreshing any UI.
    /// </summary>
    void OnActionChange(object obj, InputActionChange change) {
        if(change == InputActionChange.ActionPerformed) {
            InputAction action = (InputAction)obj;
            if(action.actionMap.asset == _unityPlayerInput.actions && action.activeControl != null) {
                bool newPadStatus = action.activeControl.device is Gamepad;
                if(padOn != newPadStatus) {
                    padOn = newPadStatus;
                }
            }
        }
    }

    /// <summary>
    /// Any scheme name containing "Gamepad" counts as gamepad mode.
    /// </summary>
    void OnControlsChanged(PlayerInput input) {
        bool isGamepad = input.currentControlScheme.Contains("Gamepad");
        if(input.user.valid) {
            int devCount = input.devices.Count;
        }
        UpdatePadStatus(isGamepad);
    }

    /// <summary>
    /// The UI work runs only when the mode actually flips, so repeated input from the same kind of
    /// device costs nothing.
    /// </summary>
    void UpdatePadStatus(bool isGamepad) {
        if(padOn != isGamepad) {
            padOn = isGamepad;
            HeroSkillManager skillScr = GetComponent<HeroSkillManager>();
            if(skillScr != null) skillScr.RefreshKeyDisplayUI();
            if(chrScr != null && chrScr.itemGetter != null)
                chrScr.itemGetter.CacheKeyStrings();
            if(chrScr != null && chrScr.playerUIManager != null)
                chrScr.playerUIManager.SetKeyDisplayMode(padOn);
        }
    }

    /// <summary>
    /// Casts only 95% of the distance, so a wall collider at the target's own end is ignored; a
    /// 10-unit gap casts 9.5 units.
    /// </summary>
    bool IsWallObstructing(Vector2 start, Vector2 end) {
        Vector2 dir = end - start;
        float dist = dir.magnitude;
        int hitCount = Physics2D.RaycastNonAlloc(start, dir, rayHits, dist * 0.95f, wallMask);
        if(hitCount > 0) return true;
        return false;
    }

    /// <summary>
    /// When paused, move and fire are cleared and the method returns before Look is read, so the
    /// look values keep their last state.
    /// </summary>
    private void Update() {
        if(_unityPlayerInput == null) return;
        if(GlobalSettings.GamePlaySettings.isPause || (chrScr != null && chrScr.isPause)) {
            moveX = 0;
            moveY = 0;
            fireKey = false;
            fireKey1Shot = false;
            return;
        }

        var fireAction = _unityPlayerInput.actions.FindAction("Fire");
        if(fireAction != null) {
            bool originalFire = fireAction.IsPressed();
            bool isAutoOverride = false;
            // Auto-fire needs a target, the autoFire setting and EnemyCanAttack; even then it only
            // fires when the weapon is ready and no wall blocks the line.
            if(autoAimScr != null && autoAimScr.targetScr != null && GlobalSettings.GamePlaySettings.gameProgressScr.setObj.autoFire && GlobalSettings.GamePlaySettings.EnemyCanAttack) {
                Vector2 playerPos = (Vector2)transform.position;
                Vector2 enemyPos = (Vector2)autoAimScr.targetScr.transform.position;
                bool isWeaponReady = false;
                // A null active weapon is never ready. A FireMode other than 6 is always ready,
                // and FireMode 6 is ready only while chargeOK is false.
                if(chrScr.weapon_Scr[chrScr.weapon_Active] != null) {
                    if(chrScr.weapon_Scr[chrScr.weapon_Active].Dofire.FireMode != 6) {
                        isWeaponReady = true;
                    } else {
                        if(!chrScr.weapon_Scr[chrScr.weapon_Active].Dofire.chargeOK) {
                            isWeaponReady = true;
                        } else {
                            isWeaponReady = false;
                        }
                    }
                }
                if(!IsWallObstructing(playerPos, enemyPos)) {
                    if(isWeaponReady) isAutoOverride = true;
                }
            }
            bool finalFire = originalFire || isAutoOverride;
            // A rising edge: manual or auto fire now true while fireKey was still false from the
            // previous frame.
            if(finalFire && !fireKey && !GlobalSettings.GamePlaySettings.isPause) {
                fireKey1Shot = true;
            }
            fireKey = finalFire;
            if(GlobalSettings.GamePlaySettings.isPause) {
                fireKey1Shot = false;
                return;
            } else {
                // getFireKey is raised every frame that fire is held, not only on the press frame.
                if(fireKey1Shot || fireKey) {
                    getFireKey?.Invoke();
                }
            }
        }

        var moveAction = _unityPlayerInput.actions.FindAction("Move");
        if(moveAction != null) {
            Vector2 move = moveAction.ReadValue<Vector2>();
            moveX = move.x;
            moveY = move.y;
        }

        var lookAction = _unityPlayerInput.actions.FindAction("Look");
        if(lookAction != null) {
            Vector2 look = lookAction.ReadValue<Vector2>();
            // A gamepad reads the stick, while keyboard mode reads the absolute mouse position
            // instead of the Look value.
            if(padOn) {
                lookInput = look;
                mouseX = look.x;
                mouseY = look.y;
            } else {
                lookInput = Vector2.zero;
                if(Mouse.current != null) {
                    Vector2 mousePos = Mouse.current.position.ReadValue();
                    mouseX = mousePos.x;
                    mouseY = mousePos.y;
                }
            }
        }
    }

    void KeyPause(InputAction.CallbackContext context) {
        if(GlobalSettings.GamePlaySettings.inGameEvents != null) {
            GlobalSettings.GamePlaySettings.inGameEvents.OnEscKeyPressed(context, chrScr);
        }
    }

    /// <summary>
    /// Does nothing outside gamepad mode; otherwise every paired pad vibrates and gets its own stop
    /// timer.
    /// </summary>
    public void SendVibration(float lowFrequency, float highFrequency, float duration) {
        if(!padOn || _unityPlayerInput == null || !_unityPlayerInput.user.valid) return;
        foreach(var device in _unityPlayerInput.user.pairedDevices) {
            if(device is Gamepad gamepad) {
                gamepad.SetMotorSpeeds(lowFrequency, highFrequency);
                StartCoroutine(StopVibrationAfterDelay(gamepad, duration));
            }
        }
    }

    /// <summary>
    /// A non-empty JSON replaces the existing overrides, and an empty value restores the defaults.
    /// Nothing happens without an InputManager instance.
    /// </summary>
    public void SyncBindingOverrides() {
        if(_unityPlayerInput == null || _unityPlayerInput.actions == null) return;
        if(InputManager.Instance != null) {
            string savedOverrides = InputManager.Instance.GetSavedBindingOverrides();
            if(!string.IsNullOrEmpty(savedOverrides)) {
                _unityPlayerInput.actions.LoadBindingOverridesFromJson(savedOverrides, true);
                Debug.Log($"[P{_playerIndex + 1}] 已成功同步改键！");
            } else {
                _unityPlayerInput.actions.RemoveAllBindingOverrides();
                Debug.Log($"[P{_playerIndex + 1}] 已恢复为默认按键！");
            }
            RefreshUIExplicitly();
        }
    }

    /// <summary>
    /// Uses unscaled time, so the motors still stop while timeScale is 0.
    /// </summary>
    IEnumerator StopVibrationAfterDelay(Gamepad gamepad, float duration) {
        yield return new WaitForSecondsRealtime(duration);
        if(gamepad != null) gamepad.SetMotorSpeeds(0f, 0f);
    }

    /// <summary>
    /// Handlers are added once per component lifetime. Each named action must exist in the asset,
    /// because the result of FindAction is used without a check.
    /// </summary>
    void Start() {
        var actionsAsset = _unityPlayerInput.actions;
        if(actionsAsset == null) return;

        // Input from a device not paired to this player is ignored, so a shared keyboard or
        // another player's pad cannot flip this player's mode.
        _unityPlayerInput.onActionTriggered += ctx => {
            if(ctx.action.actionMap.name != "Player") return;
            if(ctx.control != null) {
                if(ctx.performed || ctx.started) {
                    bool isMine = false;
                    foreach(var dev in _unityPlayerInput.user.pairedDevices) {
                        if(dev == ctx.control.device) {
                            isMine = true;
                            break;
                        }
                    }
                    if(isMine) {
                        bool isGamepad = ctx.control.device is Gamepad;
                        UpdatePadStatus(isGamepad);
                    }
                }
            }
        };

        var reloadAction = actionsAsset.FindAction("Reload");
        reloadAction.performed += ctx => { reload?.Invoke(); };

        var changeW1 = actionsAsset.FindAction("ChangeWeapon1");
        changeW1.started += ctx => { changeWeapon1?.Invoke(); };

        var changeW2 = actionsAsset.FindAction("ChangeWeapon2");
        changeW2.started += ctx => { changeWeapon2?.Invoke(); };

        var excuteAction = actionsAsset.FindAction("Excute");
        // Charge mode raises getExcuteKey on release, so excuteHold covers the hold period;
        // otherwise it fires immediately on press.
        excuteAction.started += ctx => { excuteHold = true; if(!isChargeMode) getExcuteKey?.Invoke(); };
        excuteAction.canceled += ctx => { excuteHold = false;  if(isChargeMode) getExcuteKey?.Invoke(); };

        var optionAction = actionsAsset.FindAction("Option");
        optionAction.started += ctx => { playerOption?.Invoke(); };

        var w1Action = actionsAsset.FindAction("UseWeapon1");
        w1Action.started += ctx => { useWeapon1Event?.Invoke(); };

        var w2Action = actionsAsset.FindAction("UseWeapon2");
        w2Action.started += ctx => { useWeapon2Event?.Invoke(); };

        var w3Action = actionsAsset.FindAction("UseWeapon3");
        w3Action.started += ctx => { useWeapon3Event?.Invoke(); };

        var pauseAction = actionsAsset.FindAction("EscKey");
        pauseAction.started += KeyPause;

        padOn = false;
    }

    /// <summary>
    /// Forces keyboard hints. Unlike RefreshUIExplicitly, it does not recache the itemGetter key
    /// strings.
    /// </summary>
    void RefreshKeyDisplayOnStart() {
        padOn = false;
        CheckInitialPadStatus();
        HeroSkillManager skillScr = GetComponent<HeroSkillManager>();
        if(skillScr != null) skillScr.RefreshKeyDisplayUI();
        if(chrScr != null && chrScr.playerUIManager != null) {
            chrScr.playerUIManager.SetKeyDisplayMode(padOn);
        }
    }
}
