/*
 * Places a damage-number UI element over a world target. Each enable reparents it under the shared
 * damage text root, picks a random offset and sets its screen position. LateUpdate then positions
 * it every frame, tracking the target when follow is set, and otherwise holding the position
 * computed in Reset.
 */
using UnityEngine;
using UnityEngine.UI;

public class DamageShower : MonoBehaviour
{
    [Tooltip("绑定对象")]
    public GameObject target;
    [Tooltip("ui")]
    public RectTransform uiTrans;
    [Tooltip("文本框")]
    public Text textBrowser;
    public LegacyTextTransfer textShower;
    [Tooltip("随机偏移")]
    public Vector2 offSet;


    public Vector2 pos;
    public bool follow;
    float randomx;
    float randomy;
    private Vector3 _randomOffset;
    public void Reset()
    {
        // 1. 计算本次实例化的随机偏移量
        // 使用 offset 参数进行随机化
        _randomOffset.x = Random.Range(0, offSet.x);
        _randomOffset.y = Random.Range(0, offSet.y);
        _randomOffset.z = 0;
        // Passing false keeps the local transform values rather than preserving the world position
        // under the new parent.
        transform.SetParent(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.damageTextRoot, false);
        if (target) {
            pos = target.transform.position;
            pos.x += _randomOffset.x;
            pos.y += _randomOffset.y;
        }
        if(uiTrans != null) CharatorController2D.Controller2D.SetUIatPos(uiTrans,pos);
    }
    void OnEnable()
    {
        Reset();
    }

    /// <summary>
    /// LateUpdate runs after all Update calls, so the text follows where the target ended up this
    /// frame.
    /// </summary>
    void LateUpdate()
    {
        if (follow && target) { 
            var get_pos = target.transform.position;
            pos.x = get_pos.x + _randomOffset.x;
            pos.y = get_pos.y + _randomOffset.y;
        }
        CharatorController2D.Controller2D.SetUIatPos(uiTrans, pos);
    }
}
