/*
 * Turns each successful graze by the hero into a short delayed bullet-time effect, and from level
 * 2 also refreshes cooldowns on the hero's first two skills. A handler on bdHero.onGrazeSuccess
 * starts one coroutine per graze. After triggerDelay, the coroutine checks that the hero is still
 * alive, starts bullet time for the level's duration, plays a random miss sound, refreshes
 * cooldowns when the level allows, and triggers a brief hit stop. GiveSkill copies the panel
 * instance's configuration into the hero's new or existing instance through SyncData, then
 * subscribes that instance.
 */
using System.Collections;

using UnityEngine;

/// <summary>
/// 战术闪避：擦弹成功后延迟触发子弹时间
/// LV3: 额外刷新技能冷却
/// </summary>
public class Skill_TacticalDodge : UpgradeSkill_Basic
{
	[Header("子弹时间配置")]
	public float[] slowDurations = new float[] { 2f, 3f, 4f };
	public float slowScale = 0.25f;

	[Header("Lv3 冷却刷新配置")]
	public float ultRefreshRate = 1f / 15f;

	private bool _isRegistered = false;

	[Header("延迟配置")]
	public float triggerDelay = 0.15f; // 0.1s - 0.2s之间

	#region UpgradeSkill_Basic Inherited

	public override string SetContext(int type)
	{
		// 安全检查：如果物体已销毁，返回空
		if (this == null) return "";

		// The clamp protects only the slowDurations read; the string ID uses the raw level.
		int safeLevel = Mathf.Clamp(level, 0, slowDurations.Length - 1);
		int stringID = (3000 + skillNum) * 10 + level;
		skillContent = GlobalSettings.GamePlaySettings.GetGameString(stringID);

		if (string.IsNullOrEmpty(skillContent)) return "String Missing";

		return string.Format(skillContent, slowDurations[safeLevel]);
	}

	public void SetValue()
	{
		// 再次确保对象存在
		if (this == null || !gameObject.activeInHierarchy) return;

		SetInfo();
		if (pointerSrc && pointerSrc.skillPannelScr && pointerSrc.skillPannelScr.skillContentText)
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
		// 安全订阅逻辑
		if (pointerSrc && pointerSrc.skillPannelScr != null)
		{
			pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
			pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
		}

		// Remove-then-add keeps a single languageChange subscription however often the component
		// is re-enabled.
		GlobalSettings.GamePlaySettings.languageChange -= SetValue;
		GlobalSettings.GamePlaySettings.languageChange += SetValue;

		RegisterEvents();
	}

	private void OnDisable()
	{
		// 清理引用
		if (pointerSrc && pointerSrc.skillPannelScr != null)
		{
			pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
			GlobalSettings.GamePlaySettings.languageChange -= SetValue;
		}
		UnregisterEvents();
	}
	#endregion

	public void RegisterEvents()
	{
		if (bdHero == null) return;

		// There is no flag check here; the remove-then-add pair alone keeps the subscription
		// single, so calling this again after an upgrade does no harm.
		bdHero.onGrazeSuccess -= HandleTacticalDodge;  // 防止重复订阅
		bdHero.onGrazeSuccess += HandleTacticalDodge;
		_isRegistered = true;
	}

	private void UnregisterEvents()
	{
		if (bdHero != null)
		{
			bdHero.onGrazeSuccess -= HandleTacticalDodge;
		}
		_isRegistered = false;
	}

	private void HandleTacticalDodge(Bullet_Basic bullet)
	{
		if (bdHero == null || !bdHero.isAlive) return;

		// 启动协程进行带延时的逻辑处理
		StartCoroutine(DelayedEffectSequence());
	}

	private IEnumerator DelayedEffectSequence()
	{
		// 延迟后执行
		yield return new WaitForSeconds(triggerDelay);

		if (bdHero == null || !bdHero.isAlive) yield break;

		// Level is read after the wait, so an upgrade during the delay already uses the new
		// duration.
		float duration = slowDurations[level];

		// 1. 核心逻辑：根据等级激活子弹时间
		GlobalSettings.GamePlaySettings.inGameEvents.DoBulletTime(slowScale, duration);

		// 播放 3D 音效
		if (GlobalSettings.GamePlaySettings.gameProgressScr.missAudio.Length > 0)
		{
			AudioManager.Instance.PlaySFXAtPosition(
				GlobalSettings.GamePlaySettings.gameProgressScr.missAudio[Random.Range(0, GlobalSettings.GamePlaySettings.gameProgressScr.missAudio.Length)],
				transform.position
		    );
		}

		// 3. Level 3 特有的冷却刷新逻辑：刷新大招
		if (level >= 2 && bdHero.skillMng != null)
		{
			RefreshHeroCooldowns();
		}

		//4.触发命中停顿
		HitStopController.TriggerHitStop(0.05f, true);
	}

	/// <summary>
	/// 使用技能管理器的公开接口刷新技能CD
	/// </summary>
	private void RefreshHeroCooldowns()
	{
		var mng = bdHero.skillMng;
		// At least two skills are needed because both index 0 and index 1 are touched.
		if (mng == null || mng.skills.Count < 2) return;

		// 技能 1 (第一个技能)：冷却直接清零
		mng.skills[0].currentCooldown = 0f;

		// 技能 2 (第二个技能/大招)：额外 1/15 CD
		float extraCD = mng.skills[1].cooldownTime * ultRefreshRate;
		// 调用公开接口进行互斥处理
		mng.SkillFreshPlus(mng.skills[1], extraCD);
	}

	public override void GiveSkill()
	{
		var heroTarget = GetTargetHero();

		var sameSkill = CheckSameSkill();
		if (sameSkill != null)
		{
			FreshLevel(sameSkill);
			var existingSkill = sameSkill as Skill_TacticalDodge;
			// SyncData copies from its argument into the instance it is called on, so the panel
			// instance's values flow into the hero's instance.
			existingSkill.SyncData(this);
			existingSkill.RegisterEvents();
		}
		else
		{
			var newSkill = GiveSkill<Skill_TacticalDodge>(heroTarget);
			newSkill.SyncData(this);
			newSkill.RegisterEvents();
		}

		pointerSrc.skillPannelScr.Go();
	}

	/// <summary>
	/// 将当前配置数值同步到目标技能实例中
	/// </summary>
	public void SyncData(Skill_TacticalDodge source)
	{
		this.slowDurations = source.slowDurations;
		this.slowScale = source.slowScale;
		this.ultRefreshRate = source.ultRefreshRate;
		this.skillNum = source.skillNum;
		this.skillElementType = source.skillElementType;
		this.triggerDelay = source.triggerDelay; 
	}
}
