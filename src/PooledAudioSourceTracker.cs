/*
 * Checks a pooled audio source's parent every frame. The first time it differs from
 * originalParent, the tracker notifies audioManager and removes itself.
 */
using UnityEngine;

public class PooledAudioSourceTracker : MonoBehaviour
{
    public AudioManager audioManager;
    public Transform originalParent;
    public AudioSource managedSource;

    private bool hasBeenReassigned = false;

     void Update()
    {
        // Prevents a second notification before Destroy removes the component at the end of the
        // frame.
        if (hasBeenReassigned) return;

        if (transform.parent != originalParent)
        {
            hasBeenReassigned = true;

            if (audioManager != null)
            {
                audioManager.OnPooledSourceReassigned(managedSource);
            }

            Destroy(this);
        }
    }
}
