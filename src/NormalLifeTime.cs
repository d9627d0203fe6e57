/*
 * Counts a lifetime down each frame and recycles the object when it runs out. Awake keeps the
 * inspector value, so every enable from the pool restarts the full duration.
 */
using UnityEngine;

public class NormalLifeTime : MonoBehaviour
{
    [Tooltip("生命周期")]
    public float lifeTime;

    private float _lifetTime;

    private void Awake()
    {
        _lifetTime = lifeTime;
    }

    private void OnEnable()
    {
        lifeTime = _lifetTime;
    }

    private void Update()
    {
        if (lifeTime - Time.deltaTime > 0)
        {
            lifeTime -= Time.deltaTime;
        }
        else
        {
            gameObject.GetComponent<RecyclableObject>().Recycle();
        }
    }
}
