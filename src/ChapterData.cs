/*
 * Asset bundling what one chapter needs: name ID, style pack, environment, enemy, chest and NPC
 * placement assets, music and ambience clips, seed strings for normal and boss maps, and three
 * terrain flags.
 */
using UnityEngine;
[CreateAssetMenu(fileName = "ChapterData",menuName ="自定义关卡/新建关卡数据包")]
public class ChapterData : ScriptableObject {
	[Tooltip("关卡名字ID")] public int mapNameID;
	[Tooltip("风格数据包")] public MapManagerPack managerPack;
	[Tooltip("环境物群组")] public ChapterEnvironmentData envirData;
	[Tooltip("怪物群组")] public ChapterEnemyData enemyData;
	[Tooltip("宝箱群组")] public ChapterChestData chestData;
	[Tooltip("npc群组")] public ChapterNPCData npcData;
	[Tooltip("普通音乐")] public AudioClip backgroundMusic;
	[Tooltip("氛围音")] public AudioClip Atmosphere;
	[Tooltip("BOSS战背景音乐")] public AudioClip bossMusic;
	[Tooltip("战胜BOSS音乐")] public AudioClip bossDeadMusic;
	[Tooltip("普通地图种子")] public string mapSeedNormal;
	[Tooltip("BOSS地图种子")] public string mapSeedBoss;
	public bool isWaterGround;
	public bool canThingsFall;
	public bool deepWater;
}
