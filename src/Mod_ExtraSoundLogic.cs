/*
 * Keeps a list of clip arrays and, on each fire of the weapon it is bound to, plays one random
 * clip from every array at this object's position.
 */
using System.Collections.Generic;
using UnityEngine;

//多声音池
public class Mod_ExtraSoundLogic : MonoBehaviour 
{
    private Basic_Weapon _w;
    // 维护一个音效池列表，容纳武器发射时要播放的多个独立池
    private List<AudioClip[]> _soundPools = new List<AudioClip[]>();

    public void Init(Basic_Weapon weapon) {
        if (_w != null) _w.onFire -= PlayExtraSounds;
        _w = weapon;
        // The old weapon is unhooked first, so binding again to the same weapon still leaves one
        // subscription.
        _w.onFire += PlayExtraSounds;
    }
    public void ClearPool() {
        _soundPools.Clear();
    }
    public void AddSoundPool(AudioClip[] clips) {
        // Null or empty arrays are never stored.
        if (clips != null && clips.Length > 0) {
            _soundPools.Add(clips);
        }
    }

    private void PlayExtraSounds() {
        if (_soundPools == null || _soundPools.Count == 0) return;

        // 遍历每一个池
        foreach (var pool in _soundPools) {
            if (pool == null || pool.Length == 0) continue;
            // 从当前池中随机挑选一个音效
            AudioClip clip = pool[Random.Range(0, pool.Length)];
            if (clip != null) AudioManager.Instance.PlaySFXAtPosition(clip, transform.position, 1f);
        }
    }

    private void OnDestroy() {
        if (_w != null) _w.onFire -= PlayExtraSounds;
    }
}
