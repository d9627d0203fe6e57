/*
 * Repeatedly instantiates moveVFX at this object's position, waiting interval seconds between
 * spawns through PausableCoroutine. The coroutine handle is stored so only one loop runs at a
 * time. The loop is stopped on disable and restarted on enable.
 */
using UnityEngine;
using System.Collections;
public class EffectLuncher : MonoBehaviour
{
    [Header("基础参数")]
    [Tooltip("特效")]
    public GameObject moveVFX;
    [Tooltip("频率")]
    public float interval;

    private Coroutine spawnCoroutine;

    void Start()
    {
        // Unity calls OnEnable before Start, so by this point the coroutine is normally already
        // running and this guard returns.
        if (spawnCoroutine != null) return;

        if (moveVFX != null && interval > 0f)
        {
            spawnCoroutine = StartCoroutine(SpawnEffectRoutine());
        }
        else
        {
            // The warning is only logged from Start, when the prefab is missing or interval is 0
            // or less.
            Debug.LogWarning("请确保已分配特效预制体并且间隔时间大于0");
        }
    }

    private IEnumerator SpawnEffectRoutine()
    {
        while (true)
        {
            if (moveVFX != null)
            {
                Instantiate(moveVFX, transform.position, Quaternion.identity);
            }
            yield return PausableCoroutine.WaitForSeconds(interval);
        }
    }

    void OnDisable()
    {
        if (spawnCoroutine != null)
        {
            StopCoroutine(spawnCoroutine);
            // Clearing the handle lets OnEnable start a new loop when the object is enabled again.
            spawnCoroutine = null;
        }
    }

    // 如果物体后续通过对象池重新启用，协程需要被重新拉起
    void OnEnable()
    {
        if (moveVFX != null && interval > 0f && spawnCoroutine == null)
        {
            spawnCoroutine = StartCoroutine(SpawnEffectRoutine());
        }
    }
}
