/*
 * Holds up to four slotted mods plus intrinsic ones and rebuilds the weapon from them on Start and
 * after every install or uninstall. A rebuild removes each IWeaponModLogic component on this
 * object and resets fire mode, charge time and bullet from weaponData. It then applies the
 * highest-priority override, adds each mod's logic scripts by type name, calls OnInstall and
 * passes the full list to the buff manager. Scripts installed in a rebuild therefore record the
 * values after the reset and override as their originals.
 */
using System.Collections.Generic;
using UnityEngine;

public class WeaponModManager : MonoBehaviour
{
    /// <summary>
    /// Slot 3 takes only overlimit mods and slots 0 to 2 only the rest; null marks an empty slot.
    /// </summary>
    public WeaponModSO[] slots = new WeaponModSO[4];
    public List<WeaponModSO> intrinsicMods = new List<WeaponModSO>();
    private Basic_Weapon _weapon;
    private List<IWeaponModLogic> active;

    public void Init(Basic_Weapon weapon) {
        _weapon = weapon;
    }

    private void Start() {
        //刷新武器
        RefreshWeapon();
    }

    public bool TryInstallMod(WeaponModSO mod, int slotIndex) {
        if (slotIndex < 0 || slotIndex >= slots.Length) return false;
        if (mod.isOverlimit && slotIndex != 3) return false; 
        if (!mod.isOverlimit && slotIndex == 3) return false; 
        if (!mod.IsCompatible(_weapon.Dofire.weaponData.type)) return false;

        Basic_HeroBackPack backpack = _weapon.controllerScript.backPackScr;
        // A displaced mod goes back to the backpack first, so a swap loses nothing.
        if (slots[slotIndex] != null) backpack.ownedWeaponMods.Add(slots[slotIndex]);
        slots[slotIndex] = mod;
        if (backpack.ownedWeaponMods.Contains(mod)) backpack.ownedWeaponMods.Remove(mod);

        RefreshWeapon();
        return true;
    }

    public void UninstallMod(int slotIndex) {
        if (slotIndex < 0 || slotIndex >= slots.Length || slots[slotIndex] == null) return;
        _weapon.controllerScript.backPackScr.ownedWeaponMods.Add(slots[slotIndex]);
        slots[slotIndex] = null;
        RefreshWeapon();
    }

    public void RefreshWeapon() {
        if (_weapon == null) _weapon = GetComponent<Basic_Weapon>();
        if (_weapon == null || _weapon._buffManager == null) return;

        //确保音效组件已存在
        Mod_ExtraSoundLogic soundLogic = GetComponent<Mod_ExtraSoundLogic>();
        if (soundLogic == null) {
            soundLogic = gameObject.AddComponent<Mod_ExtraSoundLogic>();
        }
        soundLogic.Init(_weapon);
        // Mod_ExtraSoundLogic is not an IWeaponModLogic, so the teardown below leaves it in place;
        // its pools are refilled in step 4.
        soundLogic.ClearPool();

        // 1. 组件拆除
        foreach (var oldLogic in GetComponents<IWeaponModLogic>()) {
            oldLogic.OnUninstall(_weapon);
            // The FireMode and ChargeTime put back here are overwritten by the reset below anyway;
            // OnUninstall still matters for unhooking events and stopping coroutines.
            Destroy(oldLogic as MonoBehaviour);
        }

        // 2. 合并 Mod 列表
        List<WeaponModSO> finalMods = new List<WeaponModSO>();
        // Intrinsic mods come first, then slots in index order; this order settles priority ties
        // and install order.
        if (intrinsicMods != null) finalMods.AddRange(intrinsicMods);
        foreach (var m in slots) if (m != null) finalMods.Add(m);

        // 3. 【优先级仲裁】决定射击模式和子弹 (带优先级判定)
        WeaponModSO dominantShootingMod = null;
        int highestPriority = -1;

        foreach (var mod in finalMods) {
            // 只有当 Mod 明确修改了射击行为时才参与竞争
            if (mod.overrideFireMode != -1 || mod.overrideBullet != null) {
                // 只有优先级大于当前最高的才能覆盖（相等则先装备的保留）
                if (mod.priority > highestPriority) {
                    highestPriority = mod.priority;
                    dominantShootingMod = mod;
                }
            }
        }

        // 先重置为武器原始设定，确保数据干净
        _weapon.Dofire.FireMode = _weapon.Dofire.weaponData.fireMode;
        _weapon.Dofire.ChargeTime = _weapon.Dofire.weaponData.chargeTime;
        _weapon.Dofire.Bullet = _weapon.Dofire.weaponData.bullet;
        if (dominantShootingMod != null) {
            if (dominantShootingMod.overrideFireMode != -1) 
                _weapon.Dofire.FireMode = dominantShootingMod.overrideFireMode;
            if (dominantShootingMod.overrideBullet != null) 
                _weapon.Dofire.Bullet = dominantShootingMod.overrideBullet;
        }

        // 4. 分配器材组件与单次性属性修正
        foreach (var mod in finalMods) {
            if (mod == null) continue;

            // 音效池注入
            if (mod.extraFireSounds != null && mod.extraFireSounds.Length > 0) {
                soundLogic.AddSoundPool(mod.extraFireSounds);
            }

            // 【核心】：脚本名字驱动组件挂载
            if (mod.logicScriptNames != null) {
                foreach (string scriptName in mod.logicScriptNames) {
                    // A name that Type.GetType cannot resolve yields null and is skipped; two mods
                    // naming the same script add two separate components.
                    System.Type scriptType = System.Type.GetType(scriptName);
                    if (scriptType != null) {
                        var logic = gameObject.AddComponent(scriptType) as IWeaponModLogic;
                        if (logic != null) 
                            logic.OnInstall(_weapon);
                    }
                }
            }
        }

        // 5. 最后执行属性计算结算
        _weapon._buffManager.RefreshRuntimeMods(finalMods.ToArray());
        _weapon._buffManager.ClearAllBuffs();
        _weapon.RecalculateAllWeaponStats();
    }
}
