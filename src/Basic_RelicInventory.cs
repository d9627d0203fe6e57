/*
 * Tracks a character's relics two ways: a dictionary of stack counts per RelicData asset, and a
 * list with one entry per pickup in the order they were gained. Adding a relic grants its buff to
 * the same character. Dropping one removes a buff found by the prefab's name and spawns the
 * relic's world object beside the character.
 */
using System.Collections.Generic;
using UnityEngine;


public class Basic_RelicInventory : MonoBehaviour
{
    // 运行时：存储当前拥有的遗物及其数量
    // Key: RelicData, Value: Count
    public Dictionary<RelicData, int> ownedRelics = new Dictionary<RelicData, int>();

    // 用于在 Inspector 面板查看数据 (由代码维护)
    public List<RelicData> debugRelicList = new List<RelicData>();


    private Basic_CharactorController player;
    private void Awake()
    {
        // The cached controller is used by both AddRelic and DropRelic, so they rely on Awake
        // having run on a GameObject that also carries Basic_CharactorController.
        player = GetComponent<Basic_CharactorController>();
    }

    // ==================== 获得遗物逻辑 ====================

    // 添加遗物： 当玩家获得遗物时调用
    public void AddRelic(RelicData data)
    {
        //字典添加逻辑
        if (ownedRelics.ContainsKey(data))
        {
            ownedRelics[data]++;
        }
        else
        {
            // A new key starts at 1. A second pickup of the same asset makes it 2, which the log
            // line below then prints.
            ownedRelics.Add(data, 1);
        }
        // List 维护 (保持获得顺序)
        debugRelicList.Add(data);

        if (data.buffPrefab != null)
        {
            CharatorController2D.Battle.GiveBuff(data.buffPrefab, player, player);
        }

        Debug.Log($"获得了遗物: {data.relicName}，当前堆叠: {ownedRelics[data]}");
    }


    //丢弃逻辑
    public void DropRelic(RelicData data)
    {
        if (ownedRelics.ContainsKey(data) && ownedRelics[data] > 0)
        {
            //遗物数量-1
            ownedRelics[data]--;
            if (ownedRelics[data] <= 0)
            {
                // Removing the key at zero keeps ContainsKey true only for relics still owned, so
                // a second drop of an emptied stack does nothing.
                ownedRelics.Remove(data);
            }

            // 同步 List
            debugRelicList.Remove(data);

            if (data.buffPrefab != null)
            {
                string buffName = data.buffPrefab.name;
                Basic_Buff buff = player.buffManager.FindBuff(buffName);
                if (buff != null)
                {
                    player.buffManager.RemoveBuff(buff);
                }
            }

            if (data.worldRelicPrefab != null)
            {
                Instantiate(data.worldRelicPrefab, transform.position + Vector3.right, Quaternion.identity);
            }
        }
    }
}
