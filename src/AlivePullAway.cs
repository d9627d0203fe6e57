/*
 * Pushes nearby Alive-layer rigidbodies away from this object. Start reads the radius from the
 * CircleCollider2D. Every third frame, Update checks an overlap circle at the offset position and
 * applies an impulse to each hit body, stronger the closer it is.
 */
using UnityEngine;

public class AlivePullAway : MonoBehaviour
{
    float force = 5f;
    LayerMask aliveMask;

    /// <summary>
    /// Fixed-size buffer: at most five overlapping colliders are handled per check.
    /// </summary>
    private Collider2D[] _overlapResults = new Collider2D[5];
    float Radius;//推人半径
    public float yOffset;

    void SimuCollider(Vector3 pos)
    {
        var numColliders = Physics2D.OverlapCircleNonAlloc(pos, Radius, _overlapResults, aliveMask);
        if (numColliders != 0)
        {
            for (int i = 0; i < numColliders; i++)
            {
                if (_overlapResults[i] != gameObject)
                {
                    PullAlive(_overlapResults[i]);
                }
            }
        }
    }
    // cd2d 是被推开的物体
    void PullAlive(Collider2D cd2d)
    {
        var _rb = cd2d.GetComponent<Rigidbody2D>();
        if (_rb)
        {
            // Direction and distance are measured from the transform, not from the yOffset point
            // used for the overlap.
            Vector2 direction = cd2d.transform.position - transform.position;
            float disR = direction.magnitude;
            direction.Normalize();
            var maxRange = Radius;
            if (maxRange - disR > 0 )
            {
                // The push falls off linearly to zero at the radius. With force 5, radius 1 and
                // distance 0.25, the impulse is 5 × 100 × 0.75 = 375.
                var resultForce = direction * force * 100 * (maxRange - disR) / maxRange;
                _rb.AddForce(resultForce, ForceMode2D.Impulse);
            }

           
        }
    }
    private void Update()
    {
        if (Time.frameCount % 3 == 0)
        {    
             SimuCollider(this.transform.position+new Vector3(0,yOffset));       
        }
        
    }
    private void Start()
    {
        aliveMask = LayerMask.GetMask("Alive");
        Radius = GetComponent<CircleCollider2D>().radius;
    }
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(this.transform.position + new Vector3(0, yOffset), Radius);
    }

}
