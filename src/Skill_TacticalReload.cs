/*
 * Hooks every non-null weapon at index 1 and above on the hero, so that when one of them runs out
 * of ammo the handler acts on the weapon at index 0. If that weapon's chamber is below capacity,
 * it is refilled at once with a floating RELOAD! text. If the chamber is already full and the
 * level has extra bullets, a radial burst is fired from the hero's position. ApplyPassiveEffect
 * and RemovePassiveEffect manage the subscriptions behind one flag; they run from OnEnable and
 * OnDisable, and ApplyPassiveEffect also runs from GiveSkill after the configuration is copied.
 */
using UnityEngine;

/// <summary>
/// 战术换弹：武器弹药耗尽时瞬间回满主武器弹匣，若弹匣已满则沿当前瞄准方向360度首向齐射额外子弹
/// </summary>
public class Skill_TacticalReload : UpgradeSkill_Basic
{
	[Header("数值配置")]
	[Tooltip("等级1, 2, 3 对应的额外发射子弹数 {0}")]
	public int[] extraBulletCounts = new int[] { 0, 8, 12 };

	private bool _isRegistered = false;

	#region UpgradeSkill_Basic Inherited
	public override string SetContext(int type)
	{
		int stringID = (3000 + skillNum) * 10 + level;
		skillContent = GlobalSettings.GamePlaySettings.GetGameString(stringID);
		return string.Format(skillContent, extraBulletCounts[level]);
	}

	public void SetValue()
	{
		SetInfo();
		if (pointerSrc && pointerSrc.skillPannelScr.skillContentText)
		{
			pointerSrc.contentTrans = SetContext(0);
			pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>().SetText(pointerSrc.contentTrans);
		}
	}

	private void Awake()
	{
		if (pointerSrc)
		{
			DataSet();
			SetValue();
		}
	}

	private void OnEnable()
	{
		if (pointerSrc)
		{
			pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
			GlobalSettings.GamePlaySettings.languageChange += SetValue;
		}
		ApplyPassiveEffect();
	}

	private void OnDisable()
	{
		if (pointerSrc)
		{
			pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
			GlobalSettings.GamePlaySettings.languageChange -= SetValue;
		}
		RemovePassiveEffect();
	}
	#endregion

	/// <summary>
	/// 应用被动：监听副武器（索引 1 及以后）耗尽事件
	/// </summary>
	public void ApplyPassiveEffect()
	{
		if (bdHero == null) return;

		// The flag blocks a second pass, so weapons placed in weapon_Scr after the first pass stay
		// unsubscribed until RemovePassiveEffect clears the flag and the effect is applied again.
		if (!_isRegistered)
		{
			// 仅遍历副武器（索引 1 及以后），因为主武器有 25 发储备且不应被此技能影响
			for (int i = 1; i < bdHero.weapon_Scr.Length; i++)
			{
				if (bdHero.weapon_Scr[i] != null)
				{
					bdHero.weapon_Scr[i].onOutOfAmmo -= OnPrimaryWeaponEmpty;
					bdHero.weapon_Scr[i].onOutOfAmmo += OnPrimaryWeaponEmpty;
				}
			}
			_isRegistered = true;
		}
	}

	private void RemovePassiveEffect()
	{
		if (bdHero == null) return;

		if (_isRegistered)
		{
			// 同理，取消副武器的订阅，确保技能关闭后不再触发逻辑
			for (int i = 1; i < bdHero.weapon_Scr.Length; i++)
			{
				if (bdHero.weapon_Scr[i] != null)
				{
					bdHero.weapon_Scr[i].onOutOfAmmo -= OnPrimaryWeaponEmpty;
				}
			}
			_isRegistered = false;
		}
	}

	/// <summary>
	/// 核心逻辑：弹药耗尽时触发
	/// 由事件驱动，不再通过 Update 轮询
	/// </summary>
	private void OnPrimaryWeaponEmpty()
	{
		if (bdHero == null) return;

		Basic_Weapon mainWeapon = bdHero.weapon_Scr[0];
		// Nothing happens when the index-0 weapon is missing or has ID 0.
		if (mainWeapon == null || mainWeapon.weaponID == 0) return;

		// 1. 优先消耗：主武器弹匣（AmmoRoom）还有空位时，先瞬间回满弹匣。
		if (mainWeapon.Dofire.ammoRoomNow < mainWeapon.Dofire.ammoRoom)
		{
			mainWeapon.Dofire.ammoRoomNow = mainWeapon.Dofire.ammoRoom;

			// 显示换弹提示
			GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
				GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText,
				bdHero.gameObject,
				Color.cyan,
				"RELOAD!",
				30
			);
		}
		// 2. 锦上添花：如果弹匣已经是满的
		// 且技能等级允许额外射击（Lv1以上）
		else if (level > 0 && extraBulletCounts[level] > 0)
		{
			FireRadialBurstInstant();
		}
	}

	/// <summary>
	///以当前瞄准方向为首，均匀 360 度瞬间齐射额外数量的子弹
	/// </summary>
	private void FireRadialBurstInstant()
	{
		int totalBullets = extraBulletCounts[level];
		Basic_Weapon mw = bdHero.weapon_Scr[0];
		var bullet = mw.Dofire.Bullet;

		Vector3 spawnPos = bdHero.transform.position;

		// 计算绝对射击方向
		Vector2 aimDir = (bdHero.weaponToPos - (Vector2)spawnPos).normalized;
		// 计算中心轴线角度（以瞄准方向为 0 度，即第一发对准玩家鼠标）
		float startAngle = Mathf.Atan2(aimDir.y, aimDir.x) * Mathf.Rad2Deg;
		// Bullets are spread evenly from the aim angle: with 8 bullets the step is 45°, so they
		// leave at aim, aim + 45°, and so on through aim + 315°.
		float angleStep = 360f / totalBullets;

		for (int i = 0; i < totalBullets; i++)
		{
			// 最终角度 = 准星角度 + 索引偏移
			float angle = startAngle + (i * angleStep);

			// Each pooled bullet is rotated about z to the computed angle; it is reparented under
			// the map's bullets object only when that object exists.
			GameObject b = ObjectPoolManager.Instance.GetObject(bullet, spawnPos, Quaternion.Euler(0, 0, angle));

			if (GlobalSettings.GamePlaySettings.mapScr?.bullets != null)
			{
				b.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
			}

			if (b.TryGetComponent(out BulletsCreate bc))
			{
				bc.ownerBasicChr = bdHero;
				bc.team = bdHero.team;
				// 额外射击伤害固定为主武器伤害的 80%
				bc.Damage = (int)(mw.Dofire.Damage * 0.8f);
			}
		}

		// 播放枪口音效
		if (mw.Dofire.ActiveAudio.Length > 0)
		{
			AudioManager.Instance.PlaySFXAtPosition(mw.Dofire.ActiveAudio[0], spawnPos);
		}
	}

	/// <summary>
	/// 领取或升级技能
	/// </summary>
	public override void GiveSkill()
	{
		var heroTarget = GetTargetHero();

		var sameSkill = CheckSameSkill();
		if (sameSkill != null)
		{
			FreshLevel(sameSkill);
			// 升级时刷新现有实例的被动效果
			(sameSkill as Skill_TacticalReload).ApplyPassiveEffect();
		}
		else
		{
			var skill = GiveSkill<Skill_TacticalReload>(heroTarget);
			skill.extraBulletCounts = this.extraBulletCounts;
			skill.skillNum = this.skillNum;
			skill.skillElementType = this.skillElementType;
			skill.ApplyPassiveEffect();
		}

		pointerSrc.skillPannelScr.Go();
	}
}
