/*
 * Asset describing environment placement for a chapter: general scenery, scenery placed around the
 * boss position, portals, an area light and map sprites. Each entry pairs a prefab with a
 * neighbour check and tile kind, count limits and optional clustering, where cluster count,
 * members per cluster and spacing are each X-minimum, Y-maximum ranges. Each entry also has
 * spawn-point distance bounds, a self-repulsion distance, and tile kinds it must and must not sit
 * on.
 */
using UnityEngine;
[CreateAssetMenu(fileName = "ChapterEnvironmentData",menuName ="自定义关卡/新建环境物模板")]
public class ChapterEnvironmentData : ScriptableObject {
	[Tooltip("景物投放设定")] public envirObjSetting[] envirSet;
	[Tooltip("BOSS区域景物投放设定（会围绕BOSS坐标投放）")] 	public envirObjSetting[] bossEnvirSet;
	[Tooltip("传送门投放设定")]	public envirObjSetting[] portalSet;
	[Tooltip("光照设定")] public GameObject areaLight;
	[Tooltip("手绘图集")] public Sprite[] mapImage;
	[System.Serializable]
	public struct envirObjSetting
	{
		[Tooltip("景物类型")]
		public GameObject objType;
		[Tooltip("四周要求类型-false为只1个就满足，true为全部满足才满足")] 
		public surroundCheckType mySurroundCheckType;
		public enum surroundCheckType
		{
			/// <summary>
			/// Besides all-four and at-least-one, a check can look at a single side only.
			/// </summary>
			四方向全部是, 至少一个是, 单上方, 单下方, 单左方, 单右方
		}
		[Tooltip("四周要求")] 
		public surroundType mySurroundType;
		public enum surroundType
		{
			无 = -1,
			空地_非墙面非水面 = 0,       //0
			大厅 = 1,       //1
			房间 = 2,       //2
			内部墙体 = 3,  //3 地牢内的墙
			特殊地面 = 4,   //4大地板
			外部墙体 = 5,   //5一墙体厚度
			边缘墙体 = 6,   //6墙体背后一个像素范围
			通道 = 7,    //7大厅与房间之间的连通区域
			水面 = 8,
			特殊点 = 9,
			平台 = 10,
		}
		[Tooltip("数量范围")]public Vector2 countRange;

        [Header("群簇设定")]
        [Tooltip("是否启用群簇投放")] public bool useCluster;
        [Tooltip("总共投放多少簇 (X为最小簇数，Y为最大簇数)")] public Vector2 clusterCountRange;
        [Tooltip("每一簇包含多少个个体 (X为最小个数，Y为最大个数)")] public Vector2 perClusterNumRange;
        [Tooltip("簇内个体的间距范围 (X为最小间距，Y为最大间距)")] public Vector2 clusterSpacingRange;
        [Tooltip("实际最大数量")]public int maxCount;
		[Tooltip("实际投放量")]public int realCount;
		[Tooltip("出生点最近距离")]public int birPrc;
		[Tooltip("出生点最远距离")]public int birPrcFast;
		[Tooltip("自体排斥距离")]public int selfPrcDis;
		[Tooltip("适应地图环境-0空地，3墙体，4特殊地面，1大厅，2房间，5外部墙")] public surroundType mapType;
		[Tooltip("适应地图环境-0空地，3墙体，4特殊地面，1大厅，2房间，5外部墙")] public surroundType notmapType;
	}
}
