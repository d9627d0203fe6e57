/*
 * Runs a reward slot machine. On enable it merges the relic, weapon and mod pools into RewardItem
 * entries and draws distinct entries, at most one per UI slot, weighted by LootManager. Each slot
 * then cycles random icons until a shared duration ends, and the slots become interactive only
 * after the roll. The picked entry comes back through ConfirmAndGain, which records the drop,
 * spawns the matching pickup near player one and tosses it out. Both that path and the empty-pool
 * path end in ResumeGameEnvironment, which unpauses play, restores the fight UI and destroys this
 * object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 每个奖励的干净数据接口
/// </summary>
[System.Serializable]
public class RewardItem {
    /// <summary>
    /// BuildCombinedPool creates only the first three types; the last two read their data from
    /// itemPrefab's ItemUse.
    /// </summary>
    public enum RewardType { Relic, Weapon, WeaponMod, UsableItem, DropPackage }
    public RewardType type;
    /// <summary>
    /// Copied from the data's own ID and used as the key for LootManager weights and drop records.
    /// </summary>
    public int globalID;

    public RelicData relicData;
    public WeaponScriptObject weaponData;
    public WeaponModSO modData;
    public GameObject itemPrefab;

    /// <summary>
    /// Returns null when the data field matching the type is missing.
    /// </summary>
    public Sprite GetIcon() {
        if(type == RewardType.Relic && relicData != null) return relicData.icon;
        if(type == RewardType.Weapon && weaponData != null) return weaponData.weaponSprite;
        if(type == RewardType.WeaponMod && modData != null) return modData.icon;
        if((type == RewardType.UsableItem || type == RewardType.DropPackage) && itemPrefab != null) {
            ItemUse iu = itemPrefab.GetComponent<ItemUse>();
            if(iu != null) return iu.itemSprite;
        }
        return null;
    }
    /// <summary>
    /// Returns -1 when the data field matching the type is missing.
    /// </summary>
    public int GetNameID() {
        if(type == RewardType.Relic && relicData != null) return relicData.nameID;
        if(type == RewardType.Weapon && weaponData != null) return weaponData.id;
        if(type == RewardType.WeaponMod && modData != null) return modData.modID;
        if((type == RewardType.UsableItem || type == RewardType.DropPackage) && itemPrefab != null) {
            ItemUse iu = itemPrefab.GetComponent<ItemUse>();
            if(iu != null) return iu.nameID;
        }
        return -1;
    }
}
public class RelicStoreManager : MonoBehaviour {
    [Header("池子配置")]
    [Tooltip("注意：这里的 SO 内部需要有能对应 MasterDatabase 的 ID")]
    public List<RelicData> relicPool;
    public List<WeaponScriptObject> weaponPool;
    public List<WeaponModSO> modPool;

    [Header("老虎机设置")]
    public float totalRollDuration = 2.5f;
    /// <summary>
    /// Maps roll progress to a value from 0 to 1 that sets the icon-swap interval between 0.06 and
    /// 0.4 seconds.
    /// </summary>
    public AnimationCurve speedCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);


    /// <summary>
    /// Its length sets how many results are drawn.
    /// </summary>
    public RewardUISlot[] uiSlots;

    [Header("老虎机素材库")]
    // 老虎机转动时用来随机替换贴图的图标池
    public Sprite[] rollingSpriteLibrary;

    [Header("Audio Settings")]
    public AudioClip openUISound;   // 打开 UI 音效
    public AudioClip rollTickSound; // 滚动的微小声音
    public AudioClip stopSound;     // 最终停止的震撼声
    public AudioClip selectSound;   // 选中奖励物品时的靓仔声

    /// <summary>
    /// Rebuilt on every enable, so pool edits take effect the next time the UI opens.
    /// </summary>
    private List<RewardItem> combinedPool = new List<RewardItem>();
    /// <summary>
    /// Blocks ConfirmAndGain while slots are still spinning.
    /// </summary>
    private bool isRolling = false;

    void OnEnable() {
        ButtonManager.ClearActiveButton();
        if(openUISound != null) {
            AudioManager.Instance.PlaySFX(openUISound.name, 0.5f);
        }

        BuildCombinedPool();
        StartCoroutine(StartSlotMachineSequence());
    }

    /// <summary>
    /// Each pool contributes its own ID as globalID: nameID for relics, id for weapons and modID
    /// for mods.
    /// </summary>
    private void BuildCombinedPool() {
        combinedPool.Clear();

        if(relicPool != null) {
            foreach(var r in relicPool)
                combinedPool.Add(new RewardItem {
                    type = RewardItem.RewardType.Relic,
                    relicData = r,
                    globalID = r.nameID
                });
        }

        if(weaponPool != null) {
            foreach(var w in weaponPool)
                combinedPool.Add(new RewardItem {
                    type = RewardItem.RewardType.Weapon,
                    weaponData = w,
                    globalID = w.id
                });
        }

        if(modPool != null) {
            foreach(var m in modPool)
                combinedPool.Add(new RewardItem {
                    type = RewardItem.RewardType.WeaponMod,
                    modData = m,
                    globalID = m.modID
                });
        }
    }

    IEnumerator StartSlotMachineSequence() {
        isRolling = true;
        foreach(var slot in uiSlots) slot.SetInteractable(false);

        // With fewer pool entries than slots, only that many slots roll and the rest stay
        // non-interactive. With an empty pool, the game resumes with no reward.
        if(combinedPool.Count == 0) {
            yield return null;
            ResumeGameEnvironment();
            yield break;
        }

        // Returns fewer entries than slots when the pool is smaller, and only those slots are
        // rolled and unlocked.
        List<RewardItem> finalResults = PickWeightedResults(uiSlots.Length);

        for(int i = 0; i < finalResults.Count; i++) {
            // All slots roll in parallel over the same duration; each routine reveals its own
            // final item.
            StartCoroutine(RollSlotRoutine(uiSlots[i], finalResults[i], totalRollDuration));
        }

        yield return new WaitForSeconds(totalRollDuration);
        if(stopSound) AudioManager.Instance.PlaySFX(stopSound.name, 0.7f);
        isRolling = false;
        for(int i = 0; i < finalResults.Count; i++) uiSlots[i].SetInteractable(true);
    }

    /// <summary>
    /// Weighted draw without replacement: each pick is removed and the weights are summed again.
    /// For example, weights 100, 50, 50 give a total of 200; r = 120 passes the running sums 100
    /// and 150 and takes the second entry, so the next draw totals 150.
    /// </summary>
    List<RewardItem> PickWeightedResults(int count) {
        List<RewardItem> results = new List<RewardItem>();
        List<RewardItem> tempPool = new List<RewardItem>(combinedPool);

        for(int i = 0; i < count; i++) {
            if(tempPool.Count == 0) break;
            float totalW = 0;
            foreach(var item in tempPool) {
                totalW += LootManager.Instance.GetDynamicWeight(item.globalID, item.type.ToString(), 100);
            }

            float r = Random.Range(0, totalW);
            float current = 0;

            for(int j = 0; j < tempPool.Count; j++) {
                float itemW = LootManager.Instance.GetDynamicWeight(tempPool[j].globalID, tempPool[j].type.ToString(), 100);
                current += itemW;
                // If every weight is 0, r is 0 and the first remaining entry is taken.
                if(r <= current) {
                    results.Add(tempPool[j]);
                    tempPool.RemoveAt(j);
                    break;
                }
            }
        }
        return results;
    }

    /// <summary>
    /// The interval between icon swaps rises as the curve rises. With the default curve at progress
    /// 0.5 the value is 0.5, giving 0.23 seconds.
    /// </summary>
    IEnumerator RollSlotRoutine(RewardUISlot slot, RewardItem finalData, float duration) {
        float elapsed = 0f;
        float tickTimer = 0f;

        while(elapsed < duration) {
            float progress = elapsed / duration;
            float currentInterval = Mathf.Lerp(0.06f, 0.4f, speedCurve.Evaluate(progress));
            if(tickTimer >= currentInterval) {
                if(rollingSpriteLibrary != null && rollingSpriteLibrary.Length > 0) {
                    Sprite randomBaseIcon = rollingSpriteLibrary[Random.Range(0, rollingSpriteLibrary.Length)];

                    slot.UpdateRollingVisuals(randomBaseIcon);
                }
                // Only the first slot plays the tick sound, so the parallel slots do not stack it.
                if(slot == uiSlots[0] && rollTickSound != null) {
                    AudioManager.Instance.PlaySFX(rollTickSound.name, 0.4f);
                }

                tickTimer = 0f;
            }

            tickTimer += Time.deltaTime;
            elapsed += Time.deltaTime;
            yield return null;
        }

        // Replaces the rolling icon with the drawn reward after the spin ends.
        slot.Setup(finalData, this);
    }

    /// <summary>
    /// Only Relic, Weapon and WeaponMod have a spawn case; for other types nothing is spawned, and
    /// the game still resumes.
    /// </summary>
    public void ConfirmAndGain(RewardItem reward) {
        if(isRolling) return;

        if(selectSound) AudioManager.Instance.PlaySFX(selectSound.name, 0.6f);

        if(LootManager.Instance != null) {
            LootManager.Instance.RecordDrop(reward.globalID, reward.type.ToString());
        }

        GameObject playerP1 = GlobalSettings.GamePlaySettings.mapScr.heroP1;
        // The pickup falls back to the world origin when there is no player one.
        Vector3 spawnPos = playerP1 ? playerP1.transform.position : Vector3.zero;

        GameObject spawned = null;
        switch(reward.type) {
            case RewardItem.RewardType.Relic:
                spawned = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.relicPrefab, spawnPos, Quaternion.identity);
                RelicContainer rc = spawned.GetComponent<RelicContainer>();
                rc.autoRandomOnAwake = false;
                rc.isFree = true;
                rc.Initialize(reward.relicData);
                break;
            case RewardItem.RewardType.Weapon:
                spawned = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.weaponPrefab, spawnPos, Quaternion.identity);
                Item_Weapon wp = spawned.GetComponent<Item_Weapon>();
                wp._isInitialized = true;
                wp.itemName = reward.weaponData.id;
                wp.weaponData = reward.weaponData;
                wp.GenerateRandomQuality();
                break;
            case RewardItem.RewardType.WeaponMod:
                spawned = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.modPrefab, spawnPos, Quaternion.identity);
                WeaponModContainer mc = spawned.GetComponent<WeaponModContainer>();
                mc.autoRandomOnAwake = false;
                mc.Initialize(reward.modData);
                break;
        }

        // Tosses the pickup sideways at a random speed from 10 to 20, scaled by vectorX1, with
        // equal odds of going left or right.
        if(spawned && spawned.TryGetComponent(out Item_ChestOutPut chestScr)) {
            chestScr.active = true;

            float vx = Random.Range(10f, 20f);
            chestScr.XVelocity = Random.value > 0.5f ? vx * GlobalSettings.GamePlaySettings.vectorX1 : -vx * GlobalSettings.GamePlaySettings.vectorX1;
            chestScr.heightVelocity = 40f;

            chestScr.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
        }

        ResumeGameEnvironment();
    }

    /// <summary>
    /// Deactivating first hides the UI and stops its coroutines at once, since Destroy only
    /// completes at the end of the frame.
    /// </summary>
    private void ResumeGameEnvironment() {
        GlobalSettings.GamePlaySettings.isPause = false;
        Cursor.visible = false;

        GlobalSettings.GamePlaySettings.inGameEvents.FightUI.SetActive(true);

        if(AudioManager.Instance != null) {
            AudioManager.Instance.FreshBGMVolume();
        }

        GameObject newGameObject = this.gameObject;
        newGameObject.SetActive(false);

        GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.inGameUI.rewardUIRoot.gameObject.SetActive(false);
        Destroy(newGameObject);
    }
}
