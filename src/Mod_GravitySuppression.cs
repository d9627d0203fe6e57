/*
 * Each enemy hit looks up this mod's WeaponModSO in the weapon's slots. For every CustomLogic
 * action with a prefab, it spawns a pooled child bullet at the hitting bullet's lastHitPos. The
 * action's value becomes that bullet's damage, and the child takes the shooter's owner and team
 * with scale 0.5.
 */
using UnityEngine;

// 命中敌人时在命中点生成引力子弹
public class Mod_GravitySuppression : MonoBehaviour, IWeaponModLogic 
{
    private Basic_Weapon _w;

    public void OnInstall(Basic_Weapon weapon) 
    {
        _w = weapon;
        _w.onHitEnemy -= HandleGravityWave;
        _w.onHitEnemy += HandleGravityWave; // 监听命中事件
    }

    public void OnUninstall(Basic_Weapon weapon) 
    {
        if (weapon != null) weapon.onHitEnemy -= HandleGravityWave;
    }

    private void HandleGravityWave(Basic_CharactorController victim, Bullet_Basic bullet)
    {
        if (_w == null || victim == null) return;
        // 从武器插槽中找到自己对应的插件数据
        WeaponModSO myMod = FindMyModSO();
        if (myMod == null) return;
        
        foreach (var group in myMod.effectGroups) {
            foreach (var action in group.actions) {
                if (action.type == ModActionType.CustomLogic && action.effectPrefab != null) {
                    // Uses the bullet's lastHitPos rather than the victim's position, so the spawn
                    // sits where the shot landed.
                    SpawnGravityBullet(action.effectPrefab, bullet.lastHitPos, action.value);
                }
            }
        }
    }

    private void SpawnGravityBullet(GameObject prefab, Vector3 position, float customDamage) 
    {
        GameObject go = ObjectPoolManager.Instance.GetObject(prefab, position, Quaternion.identity);
        if (GlobalSettings.GamePlaySettings.mapScr?.bullets != null) 
            go.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);

        if (go.TryGetComponent<BulletsCreate>(out var bc)) {
            bc.ownerBasicChr = _w.controllerScript;
            bc.team = _w.controllerScript.team;
            // The cast truncates, so a value of 7.9 gives 7 damage.
            bc.Damage = (int)customDamage;
            bc.scale = 0.5f;
            
            bc.weaponScr = null; 
            
            //新生成
            bc.isChildBullet = true;
        }
    }

    private WeaponModSO FindMyModSO() {
        if (_w._modManager == null) return null;
        foreach (var m in _w._modManager.slots) {
            // Matched by script name; the first slot that lists it wins, and intrinsicMods is not
            // searched.
            if (m != null && m.logicScriptNames.Contains("Mod_GravitySuppression")) return m;
        }
        return null;
    }
}
