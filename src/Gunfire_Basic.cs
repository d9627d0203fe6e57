/*
 * A short-lived flash. On each enable it restarts its animator from the beginning, picks a random
 * scale within set ranges with optional sign flips, and after liveTime seconds recycles itself or
 * deactivates. Both the animator and the timer use unscaled time, so changes to Time.timeScale do
 * not affect how fast it plays or expires.
 */
using UnityEngine;
public class Gunfire_Basic : MonoBehaviour
{
    [Header("缩放随机管理")]
    public Vector2 xScale = new Vector2(1f, 1f);
    public Vector2 yScale = new Vector2(1f, 1f);
    public bool yRandom = true;
    [Tooltip("火花建议关闭xRandom，否则会反向喷射")]
    public bool xRandom;

    [Header("生存控制管理")]
    public float liveTime = 0.1f;
    private float liveTimeNow;
    private Animator animator;

    public void Awake()
    {
        animator = GetComponent<Animator>();
        if (animator != null) animator.updateMode = AnimatorUpdateMode.UnscaledTime;
    }

    public void RandomBirth()
    {
        float randomX = UnityEngine.Random.Range(xScale.x, xScale.y);
        float randomY = UnityEngine.Random.Range(yScale.x, yScale.y);

        // Each enabled flip has a 50% chance, which mirrors the sprite on that axis.
        if (xRandom && UnityEngine.Random.value < 0.5f) randomX *= -1f;
        if (yRandom && UnityEngine.Random.value < 0.5f) randomY *= -1f;

        transform.localScale = new Vector3(randomX, randomY, 1f);
    }

    private void OnEnable()
    {
        if (animator != null) animator.Play(0, -1, 0f);

        liveTimeNow = liveTime;
        RandomBirth();
    }

    private void Update()
    {
        if (liveTimeNow > 0f)
        {
            liveTimeNow -= Time.unscaledDeltaTime;
            // The timer stops once it reaches zero, so SafeDestroy is called only once per enable.
            if (liveTimeNow <= 0f)
            {
                SafeDestroy();
            }
        }
    }
    public void SafeDestroy()
    {
        RecyclableObject ro = GetComponent<RecyclableObject>();
        if (ro != null) ro.Recycle();
        else gameObject.SetActive(false);
    }

   
}
