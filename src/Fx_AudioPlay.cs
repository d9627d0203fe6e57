/*
 * Each time the object is enabled, plays one random clip from Audio at its position, optionally
 * making the source follow the object and loop.
 */
using UnityEngine;

public class Fx_AudioPlay : MonoBehaviour
{
    [Tooltip("受击音效")] public AudioClip[] Audio;
    [Tooltip("绑定")] public bool isBinding;
    [Tooltip("绑定")] public bool isLoop;

    private void OnEnable()
    {
        PlayHitAudio();
    }

    private void PlayHitAudio()
    {
        // With an empty array Random.Range returns 0 and nothing is played.
        int r = Random.Range(0, Audio.Length);
        if (Audio.Length > 0)
        {
            AudioSource audioSource = AudioManager.Instance.PlaySFXAtPosition(Audio[r], transform.position);
           if(isBinding==true)
            {
                audioSource.transform.SetParent(transform);
            }

           if(isLoop)
            {
                audioSource.loop = true;
            }
        }
    }

}
