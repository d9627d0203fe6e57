/*
 * Holds the shared settings that child BulletCreate emitters copy onto each bullet they spawn.
 * Awake backs up the inspector values and OnEnable restores them, so changes made to a pooled
 * launcher during one use are undone on reuse. Emitters add themselves to bullets when enabled and
 * remove themselves after firing. Once the list is empty, Update recycles the launcher through its
 * RecyclableObject.
 */
using System.Collections.Generic;
using UnityEngine;

public class BulletsCreate : MonoBehaviour
{
    [Header("属性")]
    [Tooltip("是次级子弹")]
    public bool isChildBullet = false;
    private bool _isChildBullet;

    [Tooltip("创建此物体的武器代码")]
    public Basic_Weapon weaponScr;

    [Tooltip("创建对象")]
    public List<GameObject> bullets;

    [Tooltip("发射器拥有者脚本")]
    public Basic_CharactorController ownerBasicChr;

    [Tooltip("斩杀管理器脚本")]
    public SlashManager slashManager;


    [Header("子弹属性")]

    [Tooltip("阵营")]
    public int team;      // -1 自动锁定，0 战斗   1 诗想

    [Tooltip("自动瞄准")]
    public bool autoTrack = false;

    [Tooltip("伤害")]
    public int Damage;

    public int SpecialDamage = 0;

    [Tooltip("子弹缩放")]
    public float scale = 1f;

    /// <summary>
    /// -1 means no override: weapon bullets take the weapon's bounce count, child weapon bullets
    /// get 0, and bullets without a weapon keep their own.
    /// </summary>
    [Tooltip("弹跳次数")]
    public int bounceTime = -1;

    /// <summary>
    /// With a weapon, only values above 0 override it; with neither a weapon nor a slash manager,
    /// any value but -1 is copied.
    /// </summary>
    [Tooltip("穿透次数")]
    public int penetrateTime;

    [Tooltip("可击退子弹")]
    public bool canBeatBullet = false;

    [Tooltip("可消除子弹")]
    public bool canDesBullet = false;

    [Header("特殊逻辑")]
    public bool isLastAmmoPercent = false;
    public bool _isisLastAmmoPercent;

    [Tooltip("火焰buff触发概率")]
    public float burnRate = 0;

    [Tooltip("冰冻buff触发概率")]
    public float iceRate = 0;

    [Tooltip("闪电buff触发概率")]
    public float lightRate = 0;

    [Tooltip("辐射buff触发概率")]
    public float nucRate = 0;

    /// <summary>
    /// BulletCreate acts only on 0 and 1; other values leave the bullet's enemyTeetered unchanged.
    /// </summary>
    [Tooltip("是愤怒子弹")]
    public int isMadHit = -1;         //(-1 = 跟随Weapon的发射属性，0 = 破愤但不击晕，1 = 击晕，2 = 破愤)


    [Tooltip("是最后一发子弹")]
    public bool isLastBullet = false;

    [Tooltip("子弹销毁时额外创建")]
    public GameObject bulletCreateVFX;

    [Tooltip("直接处决低血量怪物")]
    public bool ExcuteLowHp = false;

    

    [Header("逻辑中转")]
    /// <summary>
    /// 在初始化 BulletObj 时如果有要免疫的对象，在这填写
    /// </summary>
    public GameObject ignoreTargetOnce = null;
    public bool sureStrike;


    // 2. 定义私有变量用于备份
    private bool initialAutoTrack;
    private float initialBurnRate;
    private float initialIceRate;
    private float initialLightRate;
    private float initialNucRate;
    private float initialscale;
    private int initialBounceTime;
    private bool initialIsLastBullet;
    private int initialIsMadHit;
    private int initialpenetrateTime;
    private bool initialExcuteLowHp;
    private GameObject initialBulletCreateVFX;
    private bool initialSureStrike;

    private bool _canBeatBullet;
    private bool _canDesBullet;

    /// <summary>
    /// Runs once per instance, so the backups hold the prefab or scene values. Damage,
    /// SpecialDamage, team, weaponScr, ownerBasicChr and slashManager are not backed up and keep
    /// whatever was last assigned across reuse.
    /// </summary>
    void Awake()
    {
        // 3. 在 Awake 中读取并备份场景编辑器中的值
        _isChildBullet = isChildBullet;
        _isisLastAmmoPercent = isLastAmmoPercent;
        _canBeatBullet = canBeatBullet;
        _canDesBullet = canDesBullet;
        initialBurnRate = burnRate;
        initialIceRate = iceRate;
        initialLightRate = lightRate;
        initialNucRate = nucRate;



        // 备份标量值
        initialscale = scale;
        initialBounceTime = bounceTime;
        initialIsLastBullet = isLastBullet;
        initialBulletCreateVFX = bulletCreateVFX;
        initialIsMadHit = isMadHit;


        initialExcuteLowHp = ExcuteLowHp;
        initialpenetrateTime = penetrateTime;
        initialAutoTrack = autoTrack;


        initialSureStrike = sureStrike;

    }



    // 重置所有属性回检查面板时的状态
    private void OnEnable()
    {
        // 恢复布尔值
        canBeatBullet = _canBeatBullet;
        canDesBullet = _canDesBullet;
        isChildBullet = _isChildBullet;
        isLastAmmoPercent = _isisLastAmmoPercent;

        // 恢复标量值
        iceRate = initialIceRate;
        burnRate = initialBurnRate;
        lightRate = initialLightRate;
        nucRate = initialNucRate;
        scale = initialscale;
        bounceTime = initialBounceTime;
        isLastBullet = initialIsLastBullet;
        bulletCreateVFX = initialBulletCreateVFX;
        isMadHit = initialIsMadHit;
        ExcuteLowHp = initialExcuteLowHp;
        penetrateTime = initialpenetrateTime;
        autoTrack = initialAutoTrack;
        ignoreTargetOnce = null; // 清空免疫目标，防止它影响下一次复用
        sureStrike = initialSureStrike;
    }
    /// <summary>
    /// Recycles as soon as the list is empty, including a launcher that has no registered emitters.
    /// </summary>
    void Update()
    {

        if (bullets.Count == 0)   // 如果不挂载任何子弹
        {
            SafeDestroy();
        }
    }

    /// <summary>
    /// Hands the launcher to RecyclableObject.Recycle, so the object must have that component.
    /// </summary>
    public void SafeDestroy()
    {
        // 使用对象池回收
        gameObject.GetComponent<RecyclableObject>().Recycle();
    }
}
