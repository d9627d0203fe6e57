using UnityEngine;

public class UpdateSpriteDepth : MonoBehaviour
{
    [Tooltip("深度偏移")]
    public float offsetDepth;
        
    // 根据Y坐标刷新Z坐标
    void FreshZ()
    {
        var position = transform.position;
        // For example, y 3 with offset -0.5 gives z 2.5. This is rewritten every frame, so any z
        // set elsewhere is overwritten.
        Vector3 pos = new Vector3(position.x, position.y, position.y + offsetDepth);//Z坐标与Y坐标一样
        transform.position = pos;
    }

    // Update is called once per frame
    void Update()
    {
        FreshZ();
    }
}
