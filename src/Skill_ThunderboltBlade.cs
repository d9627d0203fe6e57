/*
 * Gives the hero's firearm hits a per-level chance to apply a lightning buff with a set number of
 * jumps. From level 2, it also adds a 3-second paralysis buff whenever a lightning buff is given.
 * RegisterEvents subscribes DoGiveElementBuff to onAttackOther and HandleGlobalBuffLogic to
 * onGiveBuff behind a flag. It is called from OnEnable, Start and GiveSkill, and OnDisable removes
 * both handlers. Upgrades only raise the level, since both handlers read level when their events
 * fire.
 */
using UnityEngine;

public class Skill_ThunderboltBlade : UpgradeSkill_Basic
{
	[Tooltip("触发概率")]
	public float[] trigRate;

	[Tooltip("链接次数")]
	public int[] linkTime;

	[Tooltip("麻痹Buff的预制体")]
	public GameObject paralysisBuffPrefab; //麻痹Buff预制体

	private bool _isRegistered = false;

	#region UpgradeSkill_Basic Inherited
	public override string SetContext(int type)
	{
		int stringID = (3000 + skillNum) * 10 + level;
		skillContent = GlobalSettings.GamePlaySettings.GetGameString(stringID);

		// Rates are stored as fractions and shown as percentages, so 0.2 is shown as 20.
		return string.Format(skillContent, trigRate[level] * 100, linkTime[level]);
	}

	public void SetValue()
	{
		SetInfo();

		// This formats skillContent directly instead of calling SetContext, so it uses whatever
		// text SetInfo or an earlier SetContext left there.
		pointerSrc.contentTrans = string.Format(skillContent, trigRate[level] * 100, linkTime[level]);

		if (pointerSrc.skillPannelScr.skillContentText)
		{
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
		if (_isRegistered || bdHero == null) return;

		// 监听普通攻击命中逻辑（触发初始 Lightning）
		bdHero.onAttackOther -= DoGiveElementBuff;
		bdHero.onAttackOther += DoGiveElementBuff;

		// 监听 Buff 系统中的特定元素生成逻辑（连击处理）
		bdHero.onGiveBuff -= HandleGlobalBuffLogic;
		bdHero.onGiveBuff += HandleGlobalBuffLogic;

		_isRegistered = true;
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
		// If bdHero was still null during OnEnable, that call returned without setting the flag,
		// so this one retries; otherwise it is a no-op.
		RegisterEvents();
	}

	private void OnDisable()
	{
		if (pointerSrc)
		{
			pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
			GlobalSettings.GamePlaySettings.languageChange -= SetValue;
		}
		if (bdHero)
		{
			bdHero.onAttackOther -= DoGiveElementBuff;
			bdHero.onGiveBuff -= HandleGlobalBuffLogic;
		}
		_isRegistered = false;
	}

	/// <summary>
	/// 处理 Buff 产生的逻辑：检测 Lightning 并给予附加 Buff
	/// </summary>
	private void HandleGlobalBuffLogic(Basic_Buff buff, Basic_CharactorController target)
	{
		// 当 Buff 是 LightningBuff，且达到等级要求时
		if (level >= 2 && buff is LightningBuff && paralysisBuffPrefab != null)
		{
			// The paralysis buff goes to the same target as the lightning buff, with bdHero as its
			// source, and its duration is forced to 3 seconds whatever the prefab holds.
			Basic_Buff parBuff = CharatorController2D.Battle.GiveBuff(paralysisBuffPrefab, bdHero, target);
			if (parBuff != null)
			{
				parBuff.duration = 3f;
			}
		}
	}

	/// <summary>
	/// 普通攻击命中逻辑
	/// </summary>
	private void DoGiveElementBuff(Basic_CharactorController basScr, DamageType dmgType, bool strike = false)
	{
		// Only firearm damage can start a chain; Random.value is in [0,1], so rate 1 always
		// triggers.
		if (dmgType == DamageType.Firearm && Random.value <= trigRate[level])
		{
            // linkTime[level] is passed to GiveBuff and also written to jumpsLeft when the result
            // is a LightningBuff.
            Basic_Buff newBuff = CharatorController2D.Battle.GiveBuff(GlobalSettings.GamePlaySettings.gameProgressScr.lightBuff, bdHero, basScr, linkTime[level]);

            //初始化 Buff
            if (newBuff != null)
            {
				LightningBuff lightning = newBuff as LightningBuff;
                if (lightning != null)
                {
                    lightning.jumpsLeft = linkTime[level]; //设置跳跃次数
                }
            }
        }
	}

	public override void GiveSkill()
	{
		var heroTarget = GetTargetHero();

		var _whoHadThisSkill = CheckSameSkill();
		if (_whoHadThisSkill != null)
		{
			// An upgrade copies no data and does not re-register; the existing instance keeps its
			// arrays and reads the new level on the next hit.
			FreshLevel(_whoHadThisSkill);
		}
		else
		{
			var skill = GiveSkill<Skill_ThunderboltBlade>(heroTarget);
			skill.linkTime = this.linkTime;
			skill.trigRate = this.trigRate;
			skill.paralysisBuffPrefab = this.paralysisBuffPrefab;
			skill.skillElementType = this.skillElementType; // 保留扩展性
			skill.RegisterEvents();
		}

		pointerSrc.skillPannelScr.Go();
	}
}
