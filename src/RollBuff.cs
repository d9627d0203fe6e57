/*
 * Moves the target onto a rolling layer with low drag while the buff lasts. On removal it sets
 * drag to a fixed 25 and returns the layer to "Alive" once no other RollBuff remains under the
 * target.
 */
using UnityEngine;

public class RollBuff : Basic_Buff
{
    public LayerMask targetLayer;
    public Rigidbody2D rb;
    
    private float originalDrag;

    protected override void OnApply()
    {
        if (target != null)
        {
            if (targetLayer.value > 0)
            {
                // For a single-layer mask the base-2 log is the layer index, so a mask value of
                // 256 gives layer 8.
                int layerIndex = (int)Mathf.Log(targetLayer.value, 2);
                target.gameObject.layer = layerIndex;
           
                rb = target.GetComponent<Rigidbody2D>();
                originalDrag = 25; 
                rb.drag = 4;  // Reduce drag to maintain roll speed
            }
            else
            {
                Debug.LogWarning("RollBuff on " + target.name + " has no targetLayer set in the Inspector!", this);
            }
        }
    }

    protected override void OnRemove()
    {
        if (target != null)
        {
            rb.drag = originalDrag;            
     
            bool isAnotherRolling = false;    
            // The search also finds this buff, hence the self-skip.
            foreach (var buff in target.GetComponentsInChildren<RollBuff>())
            {
                if (buff != this)
                {
                    isAnotherRolling = true;
                    break;
                }
            }

            if (!isAnotherRolling)
            {
                target.gameObject.layer = UnityEngine.LayerMask.NameToLayer("Alive");
                Debug.Log(target.name + "'s roll has completely worn off.");
            }
        }
    }
}
