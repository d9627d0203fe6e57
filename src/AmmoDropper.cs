/*
 * On Awake, walks every hero in the map's in-game hero list and adds each weapon's spent ammo, its
 * ammoRoom minus ammoRoomNow, into the toDropAmmo slot for that weapon's AmmoType.
 */
using UnityEngine;
public class AmmoDropper : MonoBehaviour
{
    [Tooltip("玩家脚本")]
    public Basic_CharactorController[] chrScr;
    [Tooltip("掉落脚本")]
    public DropPackage dropScr;
    [Tooltip("玩家脚本")]
    public MapCreator mapScr;
    [Tooltip("弹药计数")]
    public int[] toDropAmmo;
    private void Awake()
    {
        toDropAmmo = new int[7];
        mapScr = GlobalSettings.GamePlaySettings.mapScr;
        for (int i = 0; i < mapScr.inGameHeroes.Count; i++)
        {
            Basic_CharactorController chrScr = mapScr.inGameHeroes[i].GetComponent<Basic_CharactorController>();
            for (int j = 0; j < chrScr.weapon_obj.Length; j++)
            {
                int lostAmmo = chrScr.weapon_Scr[j].Dofire.ammoRoom - chrScr.weapon_Scr[j].Dofire.ammoRoomNow;
                int ammoType = chrScr.weapon_Scr[j].Dofire.AmmoType;
                // toDropAmmo has seven slots, so an AmmoType outside 0 to 6 throws here; a full
                // magazine adds zero.
                toDropAmmo[ammoType] += lostAmmo;
            }
        }
    }
    private void DropAmmo()
    {

    }
}
