/*
 * Each time the object is enabled, forces its SpriteRenderer back to a fixed translucent black and
 * switches rendering on, undoing any changes made while it was in use.
 */
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class ShadowAutoReset : MonoBehaviour
{
    private SpriteRenderer _sr;
    private readonly Color _targetColor = new Color(0, 0, 0, 40f / 255f);

    void Awake()
    {
        _sr = GetComponent<SpriteRenderer>();
    }

    // 每次子弹销毁（失活）并从对象池拿出时触发
    void OnEnable()
    {
        if (_sr != null)
        {
            // 强行无条件重置为目标暗色
            _sr.color = _targetColor;
            // 彻底确保开启渲染
            _sr.enabled = true; 
        }
    }
}
