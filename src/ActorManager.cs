/*
 * Runs a jump skill for an actor. When VitualKey is set and the actor's AIUnit_Basic has a target,
 * doSpell_Jump plays the cast clip, stores the target position, derives a slide speed and launches
 * the controller upward through heightVelocity. It also turns the actor's collider off. Every
 * frame JumpMove moves the actor toward the stored point while the controller's height is above
 * zero, and turns the collider back on after landing. The struct reaches the actor and controller
 * through myManager, so that field must reference this component.
 */
using UnityEngine;
public class ActorManager : MonoBehaviour
{
	[Tooltip("技能启动")]public bool VitualKey;
	[Tooltip("演员")]public GameObject actor;
	[Tooltip("演员动画器")]public Animator animator;
	[Tooltip("演员控制脚本")]public Basic_CharactorController controller;
	[Header("技能管理")]
	[Tooltip("技能类型")]public SkillType mySkillType;
	public enum SkillType
	{
		Jump,Rush
	}
	public JumpSkill myJumpSkill;
	[System.Serializable]
	public struct JumpSkill
	{
		[Header("脚本")]
		[Tooltip("本脚本")]
		[Space]
		public ActorManager myManager;
		[Header("动画")]
		[Tooltip("前摇动画")]
		public AnimationClip preClip;
		[Tooltip("施法动画")]
		public AnimationClip doClip;
		[Tooltip("后摇动画")]
		public AnimationClip afterClip;
		[Header("点位")]
		[Tooltip("目标位置")]
		[Space]
		public Vector3 targetPos;
		[Tooltip("跳跃力量")]
		public float force;
		[Tooltip("跳跃速度")]
		public float speed;
		[Tooltip("完成时间")]
		public float doTime;
		public void JumpMove()
		{
			if (myManager.controller.height > 0)
			{
				var v = targetPos - myManager.actor.transform.position;
				v.z = 0;
				v.Normalize();
				myManager.actor.transform.position += v * speed * Time.deltaTime;
				// Topped up on every airborne frame; after landing, a value above zero is what
				// marks that a jump has just ended.
				myManager.controller.unoperable = 0.5f;
			}
			else
			{
				if (myManager.controller.unoperable > 0)
				{
					myManager.controller.unoperable = 0;
					myManager.actor.GetComponent<Collider2D>().enabled = true;
				}
			}
		}
	}
	private void Start()
	{
		// Start overwrites controller and animator with values taken from the actor, so inspector
		// values for them are replaced.
		controller = actor.GetComponent<Basic_CharactorController>();
		animator = controller._animator;
	}
	private void doSpell_Jump()
	{
		if(actor.GetComponent<AIUnit_Basic>().target)
		{
			CharatorController2D.Controller2D.QuickChangeAnimation(controller, myJumpSkill.doClip,animator, 2, 0);
			myJumpSkill.targetPos = actor.GetComponent<AIUnit_Basic>().target.transform.position;
			float dis = Vector3.Distance(myJumpSkill.targetPos, actor.transform.position);
			// Speed is distance over doTime, for example 10 units and doTime 2 give 5 units per
			// second. JumpMove only moves the actor while it is airborne, so it reaches the point
			// only if the jump lasts about doTime.
			myJumpSkill.speed = dis / myJumpSkill.doTime;
			controller.heightVelocity = -myJumpSkill.force;
			// Clearing the key makes one trigger cast one jump; with no target the key stays set
			// and the check repeats every frame.
			VitualKey = false;
			actor.GetComponent<Collider2D>().enabled = false;
		}

	}
	private void Update()
	{
		if (VitualKey)
		{
			doSpell_Jump();
		}
		myJumpSkill.JumpMove();
	}
}
