/*
 * Asset template, created from the Create menu, that holds a chapter's campfire prefab and a list
 * of NPC prefabs, each with a weight, a minimum and maximum count, and a placed count.
 */
using UnityEngine;


[CreateAssetMenu(fileName = "ChapterEnemyData", menuName = "自定义关卡/新建Npc群模板")]
public class ChapterNPCData : ScriptableObject
{
    [Tooltip("篝火")]
    public GameObject campfire;
    [Tooltip("普通怪物投放设定")]
    public npcSetting[] npcSet;

    [System.Serializable]
    public struct npcSetting
    {
        [Tooltip("怪物类型")]
        public GameObject npcType;
        [Tooltip("怪物权值")]
        public float value;
        [Tooltip("最小数量")]
        public int minCount;
        [Tooltip("最大数量")]
        public int maxCount;
        [Tooltip("实际投放量")]
        public int realCount;
    }
}
