/*
 * Restores ammo and armor to the hero each time its onHeal event fires, with the amounts set per
 * level. RegisterEvents and UnregisterEvents pair the subscription with a flag, so repeated
 * enables don't double it. From level 2 up, a heal that finds health already at its buffed maximum
 * refills every equipped weapon's chamber and requests full armor with a floating text. Otherwise
 * each gets a percentage of its capacity. GiveSkill applies upgrades to the hero's existing
 * instance or creates a new one, and copies the configuration in through SyncData.
 */
using UnityEngine;

/// <summary>
/// 协同维修：受治疗时根据等级发生不同的恢复逻辑
/// </summary>
public class Skill_SynchroRepair : UpgradeSkill_Basic
{
	[Header("数值配置 (对应 Lv1, Lv2, Lv3)")]
	[Tooltip("弹药恢复百分比 {0}")]
	public float[] ammoPercents = new float[] { 10f, 15f, 20f };

	[Tooltip("护盾恢复百分比 {1}")]
	public float[] shieldPercents = new float[] { 5f, 10f, 15f };

	private bool _isRegistered = false;

	#region UpgradeSkill_Basic Inherited
	public override string SetContext(int type)
	{
		if (this == null) return "";

		// The clamp guards only the two array reads; the text ID still uses the raw level.
		int safeLevel = Mathf.Clamp(level, 0, ammoPercents.Length - 1);
		int stringID = (3000 + skillNum) * 10 + level;
		skillContent = GlobalSettings.GamePlaySettings.GetGameString(stringID);

		if (string.IsNullOrEmpty(skillContent)) return "String Missing";

		return string.Format(skillContent, ammoPercents[safeLevel], shieldPercents[safeLevel]);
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
			pointerSrc.skillPannelScr.SkillChoose -= GiveSkill; // 先移除防止重复绑定
			pointerSrc.skillPannelScr.SkillChoose += GiveSkill;

			GlobalSettings.GamePlaySettings.languageChange += SetValue;
		}
		RegisterEvents();
	}

	private void OnDisable()
	{
		if (pointerSrc)
		{
			pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
			GlobalSettings.GamePlaySettings.languageChange -= SetValue;
		}
		UnregisterEvents();
	}
	#endregion

	private void RegisterEvents()
	{
		if (_isRegistered || bdHero == null) return;
		bdHero.onHeal -= OnHeroHealed;//先移除防止重复叠加
		bdHero.onHeal += OnHeroHealed;
		_isRegistered = true;
	}

	private void UnregisterEvents()
	{
		if (bdHero != null)
		{
			bdHero.onHeal -= OnHeroHealed;
		}
		_isRegistered = false;
	}

	/// <summary>
	/// 处理恢复逻辑
	/// </summary>
	private void OnHeroHealed()
	{
		if (bdHero == null || !bdHero.isAlive) return;

		// 判定生命是否满
		int maxHealth = bdHero.healthMax + bdHero.buffManager.moreHp;
		// Only level 2 and above can take the full-health branch. The maximum includes the buff
		// manager's bonus, so health equal to that sum counts as full.
		bool isHealthFull = (level >= 2) && (bdHero.healthReal >= maxHealth);

		foreach (var weapon in bdHero.weapon_Scr)
		{
			// Null slots and weapons with ID 0 are skipped.
			if (weapon != null && weapon.weaponID > 0)
			{
				if (isHealthFull)
				{
					// 生命满时，回复弹药至满
					weapon.Dofire.ammoRoomNow = weapon.Dofire.ammoRoom;
				}
				else
				{
					// 正常恢复：按比例回复当前弹药室
					float currentPercent = ammoPercents[level] / 100f;
					// For example, ammoRoom 30 at level 0 restores RoundToInt(30 * 0.1) = 3, and
					// the Min keeps ammoRoomNow from going above ammoRoom.
					int restoreAmount = Mathf.RoundToInt(weapon.Dofire.ammoRoom * currentPercent);
					weapon.Dofire.ammoRoomNow = Mathf.Min(weapon.Dofire.ammoRoom, weapon.Dofire.ammoRoomNow + restoreAmount);
				}
			}
		}

		// 护盾恢复逻辑
		int maxArmorHP = bdHero.armorMax + bdHero.buffManager.moreArmor;

		// The whole maximum is passed to AddArmor rather than the missing amount, so any capping
		// is left to AddArmor.
		if (isHealthFull)
		{
			// 情况 A: Lv3 且 生命满 -> 护盾回满
			// 使用 bdHero.AddArmor 确保触发 onArmorChange 事件
			bdHero.AddArmor(maxArmorHP);

			// 飘字提示：特殊增益
			GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
				GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText,
				bdHero.gameObject,
				Color.cyan,
				GlobalSettings.GamePlaySettings.GetGameString(2000 + skillNum),
				35
			);
		}
		else
		{
			// 情况 B: 正常护盾恢复
			float currentPercent = shieldPercents[level] / 100f;
			// For example, a maximum armor of 80 at level 1 restores RoundToInt(80 * 0.1) = 8.
			int restoreAmount = Mathf.RoundToInt(maxArmorHP * currentPercent);
			bdHero.AddArmor(restoreAmount);
		}
	}

	/// <summary>
	/// 领取技能/升级接口
	/// </summary>
	public override void GiveSkill()
	{
		var heroTarget = GetTargetHero();

		var sameSkill = CheckSameSkill();
		if (sameSkill != null)
		{
			FreshLevel(sameSkill);
			var existingSkill = sameSkill as Skill_SynchroRepair;
			SyncData(existingSkill);
			// This re-subscribes after an upgrade; the flag makes it a no-op when the instance is
			// already registered.
			existingSkill.RegisterEvents(); // 确保升级后事件正确运作
		}
		else
		{
			// 挂载新技能
			var newSkill = GiveSkill<Skill_SynchroRepair>(heroTarget);
			SyncData(newSkill);
			newSkill.RegisterEvents();
		}

		pointerSrc.skillPannelScr.Go();
	}

	/// <summary>
	/// 将当前配置同步到目标新挂载或现有的技能组件中
	/// </summary>
	private void SyncData(Skill_SynchroRepair target)
	{
		// Arrays are assigned by reference, so the panel instance and the hero's instance share
		// the same percent arrays.
		target.ammoPercents = this.ammoPercents;
		target.shieldPercents = this.shieldPercents;
		target.skillNum = this.skillNum;
		target.skillElementType = this.skillElementType;
	}
}
