/*
 * On each enemy hit reported by the weapon, looks up this mod's own WeaponModSO among the weapon's
 * slots. For every CustomLogic action that carries a prefab, it spawns a pooled child bullet at
 * the victim with a random facing. The child takes the shooter and team, carries a fifth of the
 * weapon's damage and is flagged as a child bullet.
 */
using UnityEngine;

public class Mod_AssassinAmmo : MonoBehaviour, IWeaponModLogic 
{
    private Basic_Weapon _w;

    public void OnInstall(Basic_Weapon weapon) 
    {
        _w = weapon;
        // Removing before adding keeps a repeated install from hooking the handler twice.
        _w.onHitEnemy -= HandleSplitShot;
        _w.onHitEnemy += HandleSplitShot;
    }

    public void OnUninstall(Basic_Weapon weapon) 
    {
        if (weapon != null) weapon.onHitEnemy -= HandleSplitShot;
    }

    private void HandleSplitShot(Basic_CharactorController victim, Bullet_Basic bullet)
    {
        if (_w == null || victim == null) return;
        WeaponModSO myMod = FindMyModSO();
        if (myMod == null) return;
        
        foreach (var group in myMod.effectGroups) {
            foreach (var action in group.actions) {
                if (action.type == ModActionType.CustomLogic && action.effectPrefab != null) {
                    // Two matching actions spawn two bullets for the same hit.
                    SpawnSplitBullet(action.effectPrefab, victim.transform.position, victim);
                }
            }
        }
    }

    private void SpawnSplitBullet(GameObject prefab, Vector3 position, Basic_CharactorController victim) 
    {
        float randomAngle = Random.Range(0f, 360f);
        Quaternion spawnRot = Quaternion.Euler(0, 0, randomAngle);
        GameObject go = ObjectPoolManager.Instance.GetObject(prefab, position, spawnRot);
        
        if (GlobalSettings.GamePlaySettings.mapScr?.bullets != null) 
            go.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);

        if (go.TryGetComponent<BulletsCreate>(out var bc)) {
            // 复刻原子弹主人与阵营
            bc.ownerBasicChr = _w.controllerScript;
            bc.team = _w.controllerScript.team;
            
            bc.weaponScr = null; //手动解除引用
            
            bc.ignoreTargetOnce = victim.gameObject;
            
            // A fifth of the weapon damage, never below 1: a damage of 50 gives 10, and 3 gives 1.
            bc.Damage = Mathf.Max(1, _w.Dofire.Damage / 5);
            bc.isChildBullet = true;
        }

        foreach (var ownerComp in go.GetComponents<Basic_OwnerCreate>()) {
            ownerComp.owner = _w.controllerScript;
           
            ownerComp.weaponScr = null;
        }
    }

    private WeaponModSO FindMyModSO()
    {
        // Only the slots array is searched, matching on the script name string; the first slot
        // that lists it wins.
        if (_w._modManager == null) return null;
        foreach (var m in _w._modManager.slots) {
            if (m != null && m.logicScriptNames.Contains("Mod_AssassinAmmo")) return m;
        }
        return null;
    }
}
