/*
 * Editor-created asset listing chest placement rules for a chapter. Each entry names a prefab, a
 * neighbour check (all four sides or at least one) against a tile kind, a count range, actual
 * maximum and placed counts, spawn-point distance bounds and the tile kind it fits.
 */
using UnityEngine;
[CreateAssetMenu(fileName = "ChapterChestData",menuName ="自定义关卡/新建宝箱模板")]
public class ChapterChestData : ScriptableObject {
	[Tooltip("景物投放设定")] 	public chesttSetting[] chestSet;
	[System.Serializable]
	public struct chesttSetting
	{
		[Tooltip("景物类型")]
		public GameObject chestType;
		[Tooltip("四周要求类型-false为只1个就满足，true为全部满足才满足")] 
		public surroundCheckType mySurroundCheckType;
		public enum surroundCheckType
		{
			四方向全部是,至少一个是
		}
		[Tooltip("四周要求-0空地，3墙体，4特殊地面，1大厅，2房间，5外部墙")] 
		public surroundType mySurroundType;
		public enum surroundType
		{
			无 = -1,
			空地 = 0,       //0
			大厅 = 1,       //1
			房间 = 2,       //2
			墙体 = 3,       //3 
			特殊地面 = 4,   //4大地板
			外部墙体 = 5,   //5一墙体厚度
			边缘墙体 = 6,   //6墙体背后一个像素范围
			通道 = 7,        //7大厅与房间之间的连通区域
			水面 = 8,
			特殊点 = 9,
			平台 = 10,
		}
		[Tooltip("数量范围")]public Vector2 countRange;
		[Tooltip("实际最大数量")]public int maxCount;
		[Tooltip("实际投放量")]public int realCount;
		[Tooltip("出生点保护距离")]public int birPrc;
		[Tooltip("出生点最远距离")]public int birPrcFast;
		[Tooltip("适应地图环境-0空地，3墙体，4特殊地面，1大厅，2房间，5外部墙")] public surroundType mapType;
	}
}
