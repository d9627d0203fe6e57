/*
 * Draws a jagged line between two points and fades its colour to transparent over duration
 * seconds, then recycles the object or destroys it. Setup needs Awake to have cached the
 * LineRenderer, and it resets the timer, so each reuse from the pool fades anew.
 */
using UnityEngine;

public class LightningChainEffect : MonoBehaviour
{
    public float duration = 0.2f;
    public int segments = 8;
    public float jitter = 0.5f;

    private LineRenderer _line;
    private float _timer;
    private Color _initialColor;

    private void Awake()
    {
        _line = GetComponent<LineRenderer>();
        _initialColor = _line.startColor;
    }

    public void Setup(Vector3 start, Vector3 end)
    {
        _line.positionCount = segments + 1;
        _timer = duration;
        // With 8 segments there are 9 points, at t = 0, 0.125 … 1; only the interior points are
        // jittered, so both ends land exactly on start and end.
        for (int i = 0; i <= segments; i++)
        {
            float t = (float)i / segments;
            Vector3 pos = Vector3.Lerp(start, end, t);
            if (i > 0 && i < segments) pos += (Vector3)Random.insideUnitCircle * jitter;
            _line.SetPosition(i, pos);
        }
    }

    private void Update()
    {
        _timer -= Time.deltaTime;
        float alpha = _timer / duration;
        _line.startColor = new Color(_initialColor.r, _initialColor.g, _initialColor.b, alpha);
        _line.endColor = new Color(_initialColor.r, _initialColor.g, _initialColor.b, alpha);

        if (_timer <= 0)
        {
            if (TryGetComponent<RecyclableObject>(out var rec)) rec.Recycle();
            else Destroy(gameObject);
        }
    }
}
