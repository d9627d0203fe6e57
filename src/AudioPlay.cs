/*
 * Plays the assigned AudioSource once at Start, logging an error instead when none is assigned.
 */
using UnityEngine;

public class AudioPlay : MonoBehaviour
{
    [Tooltip("音效")]
    public AudioSource audioSource;
    void Start()
    {
        // 确保AudioSource已赋值
        if (audioSource != null)
        {
            audioSource.Play();
        }
        else
        {
            Debug.LogError("No AudioSource assigned to PlaySoundOnStart script!");
        }
    }
}
