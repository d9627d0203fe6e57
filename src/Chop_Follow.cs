/*
 * On Start, parents this object under its bullet owner's transform, so it then moves with that
 * character.
 */
using UnityEngine;

public class Chop_Follow : MonoBehaviour
{
    [Header("参数")]
    [Tooltip("关联脚本")]
    public Bullet_Basic bbScr;
    void Start()
    {
        bbScr = GetComponent<Bullet_Basic>();
        transform.SetParent(bbScr.ownerBasicChr.transform);
    }
}
