/*
 * Holds a character's animation clips and two linked objects for other scripts to read; its only
 * behaviour is the isWeaponRootOpen flag, which OpenWeaponRootObj and CloseWeaponRootObj set and
 * clear.
 */
using UnityEngine;
public class AnimationManager : MonoBehaviour
{
	[Header("动画素材管理")]
	[Tooltip("入场动画")]public AnimationClip introShowClip;
	[Tooltip("跑步动画")]public AnimationClip walkClip;
	[Tooltip("后退动画")]public AnimationClip walkBackClip;
	[Tooltip("待机动画")]public AnimationClip idleClip;
	[Tooltip("受击动画")]public AnimationClip hittedClip;
	[Tooltip("射击动画")]public AnimationClip shootClip;
	[Tooltip("死亡动画")]public AnimationClip deadClip;
	[Tooltip("踉跄动画")]public AnimationClip teeterClip;
	/// <summary>
	/// Each execution entry pairs a preparation clip with its action clip.
	/// </summary>
	[Tooltip("斩杀动画")]public ExcuteAnimationClip[] ExcuteClip;
	[System.Serializable]public struct ExcuteAnimationClip
	{
		[Tooltip("准备动画")]public AnimationClip excutePreClip;
		[Tooltip("动画")]public AnimationClip excuteDoClip;
	}
	[Tooltip("砍杀动画")]public AnimationClip[] chopClip;
	[Tooltip("武器根节点状态")]
	public bool isWeaponRootOpen;
	public void OpenWeaponRootObj()
	{
		isWeaponRootOpen = true;
	}
	public void CloseWeaponRootObj()
	{
		isWeaponRootOpen = false;
	}
	[Tooltip("节点关联反向物体")]public GameObject linkObj;
	[Tooltip("2重反向关联物体")]public GameObject link2Obj;
}
