/*
 * Lengthens the hero's melee chop interval by a percentage set per level, and sets ExcuteLowHp on
 * every normal and full-energy chop the hero creates. The component reaches the hero's
 * SlashManager through bdHero and subscribes to its two chop-created events. It rewrites chopTime
 * from a base value cached on first use, and OnDisable restores that base and drops the
 * subscriptions. GiveSkill on the panel copy either raises the hero's existing instance and
 * reapplies the interval, or attaches a new instance, copies the configuration into it and applies
 * it at once.
 */
using UnityEngine;

public class Skill_SwiftSlay : UpgradeSkill_Basic
{
	[Header("技能数值配置")]
	[Tooltip("近战攻击间隔增加的百分比系数 (Lv1, Lv2, Lv3)")]
	public float[] penaltyRates = new float[] { 0.5f, 0.3f, 0f };

	private float _originalChopTime = -1f;
	private SlashManager _mng;
	private bool _isRegistered = false;

	#region UpgradeSkill_Basic Inherited
	public override string SetContext(int type)
	{
		// The text ID is (3000 + skillNum) * 10 + level; for example, skillNum 4 at level 1 gives
		// 30041.
		int stringID = (3000 + skillNum) * 10 + level;
		skillContent = GlobalSettings.GamePlaySettings.GetGameString(stringID);

		// Only the first two levels have a nonzero rate to insert, for example 0.3 shown as 30; at
		// level 2 the rate is 0 and the raw text is returned unformatted.
		if (level < 2)
		{
			float timePenaltyPercent = penaltyRates[level] * 100f;
			return string.Format(skillContent, (int)timePenaltyPercent);
		}
		return skillContent;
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
	#endregion

	private void RegisterEvents()
	{
		if (bdHero == null) return;

		if (_mng == null)
		{
			_mng = bdHero.slashManager;
		}

		if (_mng != null)
		{
			// The flag and the remove-then-add pair keep the calls from OnEnable, Start and
			// GiveSkill from stacking duplicate handlers.
			if (!_isRegistered)
			{
				// 监听普通攻击创建
				_mng.onNormalChopCreated -= HandleChopCreated;
				_mng.onNormalChopCreated += HandleChopCreated;

				// 监听满能量攻击创建
				_mng.onFullEnergyChopCreated -= HandleChopCreated;
				_mng.onFullEnergyChopCreated += HandleChopCreated;

				_isRegistered = true;
			}
		}
	}

	private void OnEnable()
	{
		if (pointerSrc)
		{
			pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
			GlobalSettings.GamePlaySettings.languageChange += SetValue;
		}
		RegisterEvents();
	}

	private void Start()
	{
		RegisterEvents();
		ApplyPassiveEffect();
	}

	private void OnDisable()
	{
		if (pointerSrc)
		{
			pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
			GlobalSettings.GamePlaySettings.languageChange -= SetValue;
		}

		if (_mng != null)
		{
			RemovePassiveEffect();
			_mng.onNormalChopCreated -= HandleChopCreated;
			_mng.onFullEnergyChopCreated -= HandleChopCreated;
			_isRegistered = false;
		}
	}

	public void ApplyPassiveEffect()
	{
		if (bdHero == null) return;

		if (_mng == null)
		{
			_mng = bdHero.slashManager;
		}

		if (_mng == null) return;

		// The value -1 marks the base as not yet read, so the base is captured once and upgrades
		// recompute from it instead of compounding: a base of 0.4 at level 0 becomes 0.4 * 1.5 =
		// 0.6, and at level 2 it returns to 0.4.
		if (_originalChopTime < 0f)
		{
			_originalChopTime = _mng.chopTime;
		}

		_mng.chopTime = _originalChopTime * (1f + penaltyRates[level]);
		Debug.Log($"<color=yellow>迅捷杀戮：当前近战间隔调整为 {_mng.chopTime} (原始: {_originalChopTime})</color>");
	}

	private void RemovePassiveEffect()
	{
		// When no base was ever captured, chopTime is left as it is.
		if (_mng != null && _originalChopTime > 0f)
		{
			_mng.chopTime = _originalChopTime;
		}
	}

	private void HandleChopCreated(BulletsCreate bc)
	{
		if (bc == null) return;

		// This runs for chops from both events, so every melee slash made while the component is
		// enabled carries the flag.
		bc.ExcuteLowHp = true;
	}

	public override void GiveSkill()
	{
		var heroTarget = GetTargetHero();

		var sameSkill = CheckSameSkill();
		if (sameSkill != null)
		{
			FreshLevel(sameSkill);
			(sameSkill as Skill_SwiftSlay).ApplyPassiveEffect();
		}
		else
		{
			var skill = GiveSkill<Skill_SwiftSlay>(heroTarget);
			skill.penaltyRates = this.penaltyRates;
			skill.skillNum = this.skillNum;
			skill.skillElementType = this.skillElementType;

			skill.RegisterEvents();
			skill.ApplyPassiveEffect();
		}

		pointerSrc.skillPannelScr.Go();
	}
}
