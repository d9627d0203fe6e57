/*
 * Asset for a chapter's enemy pool: weighted per-type entries with elite flag and count bounds,
 * one boss prefab with its arrival threshold, and a count multiplier defaulting to 1.
 */
using UnityEngine;
[CreateAssetMenu(fileName = "ChapterEnemyData",menuName ="自定义关卡/新建敌群模板")]
public class ChapterEnemyData : ScriptableObject {
	[Tooltip("普通怪物投放设定")] public enemySetting[] enemiesSet;
	[System.Serializable]
	public struct enemySetting
	{
		[Tooltip("怪物类型")] public GameObject enmeyType;
		[Tooltip("是否是精英怪")] public bool isElite;
		[Tooltip("怪物权值")] public float value;
		[Tooltip("最小数量")] public int minCount;
		[Tooltip("最大数量")] public int maxCount;
		[Tooltip("实际投放量")]public int realCount;
	}
	[Tooltip("BOSS投放设定")] public GameObject BossType;
	[Tooltip("BOSS投出场阈值")] public float BossComingVaule;
	public float EnemyCountRate = 1;
}
