/*
 * Puts the hero into stealth when one of its weapons runs out of ammo, limited by an internal
 * cooldown. StartStealth moves the hero onto the "Unbeatable" layer, turns weapons and slash off
 * and lowers visualAlpha. Update counts down the stealth timer, turns combat back on after a
 * one-second lock, and ends stealth early when fire input or a slash action appears. EndStealth
 * restores the "Alive" layer, combat and full alpha, and from level index 2 spawns a shockwave
 * tied to the hero. Ammo handlers are attached in OnEnable, and GiveSkill attaches them again on
 * newly given copies.
 */
using UnityEngine;

public class Skill_ShadowCloak : UpgradeSkill_Basic
{
    /// <summary>
    /// Stealth length in seconds per level, counted in the hero's scaled time.
    /// </summary>
    [Header("数值配置")]
    public float[] stealthDurations = new float[] { 2f, 3f, 4f };

    public float stealthAlpha = 0.3f; // 潜行透明度
    /// <summary>
    /// Counted from the start of the last stealth, not its end, because StartStealth records the
    /// trigger time.
    /// </summary>
    public float internalCD = 5f;     // 回避后的内部冷却

    [Header("Lv3 特性")]
    public GameObject shockwavePrefab;// 冲击波预制体

    /// <summary>
    /// Starting far in the past lets the first empty magazine trigger stealth.
    /// </summary>
    private float _lastTriggerTime = -999f;
    private bool _isStealthActive = false;
    private float _stealthTimer = 0f;
    private float _lockTimer = 0f; // 起步封印计时
    /// <summary>
    /// Makes the post-lock SetCombatAbility(true) call happen once per stealth instead of every
    /// frame.
    /// </summary>
    private bool _weaponsUnlocked = false;

    /// <summary>
    /// Layer indices are looked up once in Awake and reused on every start and end of stealth.
    /// </summary>
    private int _layerAlive;
    private int _layerUnbeatable;
    
    public override string SetContext(int type)
    {
        int contentId = (3000 + skillNum) * 10 + level;
        // The template's {0} receives the current level's stealth duration.
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(contentId);

        // 参数注入：修改预览文本，不再包含“状态”二字
        return string.Format(skillContent, stealthDurations[level]);
    }

    // 更新技能文本
    public void SetValue()
    {
        SetInfo();
        if (pointerSrc && pointerSrc.skillPannelScr.skillContentText)
        {
            pointerSrc.contentTrans = SetContext(0);
            pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>()
                .SetText(pointerSrc.contentTrans);
        }
    }

    private void Awake()
    {
        if (pointerSrc)
        {
            DataSet();
            SetValue();
        }
        _layerAlive = LayerMask.NameToLayer("Alive");
        _layerUnbeatable = LayerMask.NameToLayer("Unbeatable");
    }

    private void OnEnable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        RegisterWeaponEvents();
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        UnregisterWeaponEvents();
        // Ending an active stealth here puts the layer, combat ability and alpha back before the
        // component stops updating.
        if (_isStealthActive) EndStealth();
    }

    private void RegisterWeaponEvents()
    {
        // Only weapons present in weapon_Scr at call time get the handler.
        if (bdHero == null || bdHero.weapon_Scr == null) return;
        foreach (Basic_Weapon weapon in bdHero.weapon_Scr)
        {
            if (weapon != null)
            {
                // Removing first keeps a weapon from receiving two handlers when registration runs
                // more than once.
                weapon.onOutOfAmmo -= OnAmmoDepleted;
                weapon.onOutOfAmmo += OnAmmoDepleted;
            }
        }
    }

    private void UnregisterWeaponEvents()
    {
        if (bdHero == null || bdHero.weapon_Scr == null) return;
        foreach (Basic_Weapon weapon in bdHero.weapon_Scr)
        {
            if (weapon != null) weapon.onOutOfAmmo -= OnAmmoDepleted;
        }
    }

    private void OnAmmoDepleted()
    {
        // Empty magazines during stealth or inside the cooldown are ignored. For example, with
        // internalCD 5 and a trigger at time 10, the next stealth is possible from time 15.
        if (!_isStealthActive && Time.time >= _lastTriggerTime + internalCD)
        {
            StartStealth();
        }
    }

    private void StartStealth()
    {
        _isStealthActive = true;
        // The duration and the one-second lock count down together, so with a 2-second duration
        // only the last second lets an attack break stealth.
        _stealthTimer = stealthDurations[level];
        _lockTimer = 1.0f; // 否则，触发潜行状态后的 Update 循环从第二帧才开始执行（_lockTimer 已变为 0.995）
        _weaponsUnlocked = false;
        _lastTriggerTime = Time.time;

        // 原地隐身：仅修改图层与禁用攻击，不执行位移
        bdHero.gameObject.layer = _layerUnbeatable;
        SetCombatAbility(false);
        // Only visualAlpha changes here; position is left as it was.
        bdHero.visualAlpha = stealthAlpha;
        Debug.Log("<color=cyan>暗影潜行：进入影遁</color>");
    }

    private void Update()
    {
        if (!_isStealthActive) return;

        // Scaled by the hero's own time scale, so a slowed hero stays hidden longer in real time.
        float dt = Time.deltaTime * bdHero.myTimeScale;
        _stealthTimer -= dt;

        // --- 维度2：输入判定 ---
        // 起步封印期间（1s）不进行中断检测，这样翻滚触发的暗影手里剑，不会被当做“手动攻击”
        if (_lockTimer > 0)
        {
            // Combat turns back on in the first frame after this countdown reaches zero or below.
            _lockTimer -= dt;
        }
        else
        {
            // 起步锁期结束，开放火控权限
            if (!_weaponsUnlocked)
            {
                SetCombatAbility(true);
                _weaponsUnlocked = true;
            }

            // 射击当前口径 (Click) 或 机炮模式 (Hold)// fireKey1Shot表示手枪射击是单发模式，fireKey表示手枪射击是多发模式
            bool hasShoot = bdHero.keyListener.fireKey || bdHero.keyListener.fireKey1Shot;
            // Holding or tapping fire and an active slash action both count as attacking.
            bool hasSlash = bdHero.isAction;

            if (hasShoot||hasSlash)
            {
                Debug.Log("<color=orange>暗影潜行：玩家发起攻击，影遁解除</color>");
                EndStealth();
                // Returning skips the duration check, since EndStealth has already run.
                return;
            }
        }

        // --- 维度3：持续时间自然结束 ---
        if (_stealthTimer <= 0f)
        {
            EndStealth();
        }
    }

    // 统一的解除隐身逻辑
    private void EndStealth()
    {
        // Makes repeated calls harmless, for example from Update and then OnDisable in the same
        // frame.
        if (!_isStealthActive) return;

        _isStealthActive = false;
        bdHero.gameObject.layer = _layerAlive;
        SetCombatAbility(true);
        //注销武器/滑砍ban掉后会有WeaponReset和SlashReset方法来还原，
        //这些方法不会影响到除状态栏以外的所有信息，语言模块也已经在启用/注销时开启/取消订阅，这确保了不会关闭ban前手动ban过的武器
        bdHero.visualAlpha = 1f;

        // Lv3 升级：脱离瞬间生成冲击波
        if (level >= 2 && shockwavePrefab != null)
        {
            // The shockwave spawns only when leaving stealth at level index 2 or higher with a
            // prefab assigned.
            SpawnShockwave();
        }
        Debug.Log("<color=yellow>暗影潜行：影遁解除</color>");
    }

    /// <summary>
    /// Sets one flag for every weapon in weapon_Scr and for the slash manager alike.
    /// </summary>
    private void SetCombatAbility(bool canUse)
    {
        if (bdHero.weapon_Scr != null)
        {
            foreach (Basic_Weapon weapon in bdHero.weapon_Scr)
            {
                if (weapon != null) weapon.canUse = canUse;
            }
        }

        if (bdHero.slashManager != null)
        {
            bdHero.slashManager.canUse = canUse;
        }
    }

    // 内部工具：通过 alpha 值极简控制透明度变换
    private void SetCharacterAlpha(float alpha)
    {
        //自动检索所有子物体（包括武器、特效挂点等）的 SpriteRenderer
        SpriteRenderer[] renderers = bdHero.GetComponentsInChildren<SpriteRenderer>();
        // Replaces only the alpha channel of each renderer's color and keeps its RGB.
        foreach (SpriteRenderer s_rder in renderers)
        {
            Color c = s_rder.color;
            c.a = alpha;
            s_rder.color = c;
        }
    }

    // 冲击波生成逻辑
    private void SpawnShockwave()
    {
        // 英雄脱离潜行的瞬间触发特效，生成位置通常为英雄当前坐标
        GameObject wave = ObjectPoolManager.Instance.GetObject(shockwavePrefab,
            bdHero.transform.position, Quaternion.identity);
        // The null-conditional leaves the wave unparented when there is no map or VFX container.
        if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
        {
            wave.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }

        FxLifeTime fxLifeTimeScr;
        // Both components are optional, and each one is initialized only when present.
        wave.TryGetComponent<FxLifeTime>(out fxLifeTimeScr);

        BufferExplode explode;
        wave.TryGetComponent<BufferExplode>(out explode);

        if (fxLifeTimeScr)
        {
            fxLifeTimeScr.InitOwner(bdHero);
        }
        if (explode)
        {
            explode.owner = bdHero;
        }
    }

    public override void GiveSkill()
    {
        Basic_CharactorController hero = GetTargetHero();
        UpgradeSkill_Basic checkSameskill = CheckSameSkill();

        if (checkSameskill != null)
        {
            // The upgrade branch changes only the level. The existing copy keeps its own weapon
            // handlers.
            FreshLevel(checkSameskill);
        }
        else
        {
            // 同步配置数值到新技能对象
            Skill_ShadowCloak newScr = GiveSkill<Skill_ShadowCloak>(hero);
            // The duration array and the shockwave prefab are shared by reference with this
            // instance.
            newScr.stealthDurations = this.stealthDurations;
            newScr.shockwavePrefab = this.shockwavePrefab;//生成冲击波所需seq预制体
            newScr.stealthAlpha = this.stealthAlpha;
            newScr.skillNum = this.skillNum;
            // 修改逻辑：原来只在 OnEnable 执行
            // 技能，有时候并没不会被添加（因为checkSameScr与若管理器里GameObject != null）
            // 那么其他脚本（就比如此脚本中的RegisterWeaponEvents）不会被执行==》onOutOfAmmo事件类并没有被再次注册，
            // 技能会失效完全失效（子弹打完不回重置），因为挂对象的启用/禁用会涉及方法让Event失去订阅对象

            //所有技能中的事件订阅如果没有整合管理成表格，则都需要确保得到执行与其他项目脚本无关
            newScr.RegisterWeaponEvents();
        }

        // The panel's Go runs after both branches.
        pointerSrc.skillPannelScr.Go();
    }
}
