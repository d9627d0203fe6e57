/*
 * Records who owns a spawned object: owning character, team, creating weapon and a buff duration.
 */
using UnityEngine;
using UnityEngine.UI;

public class Basic_OwnerCreate : MonoBehaviour
{
    [Tooltip("物品主人")] public Basic_CharactorController owner;
    public int team;
    
    [Tooltip("创建此物体的武器代码")] public Basic_Weapon weaponScr;
    [Tooltip("BUFF持续时间")] public float buffTime;

    public void SetOwner(Basic_CharactorController on) { owner = on; }
}
