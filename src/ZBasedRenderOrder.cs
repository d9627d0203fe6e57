using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class ZBasedRenderOrder : MonoBehaviour
{
    private SpriteRenderer spriteRenderer;
    private Material materialInstance;

    // Start is called before the first frame update
    private void Start()
    { 
        spriteRenderer = GetComponent<SpriteRenderer>();
        // 实例化材质以避免影响所有使用该材质的Sprite
        materialInstance = new Material(spriteRenderer.sharedMaterial);
        spriteRenderer.material = materialInstance;
    }

    // Update is called once per frame
    private void Update()
    {
        // 动态调整渲染队列
        float zPositionNegative = transform.position.z;
        // Each 0.1 of negative z raises the queue by one: z -2 gives 3020, and z 1.5 gives 2985. A
        // larger queue draws later, on top.
        materialInstance.renderQueue = 3000 + Mathf.RoundToInt(zPositionNegative * -10);
    }
}
