/*
 * Adds rPoint research points at this object's position every time it becomes enabled.
 */
using UnityEngine;

public class ResearchPointGet : MonoBehaviour
{
    public int rPoint;

    /// <summary>
    /// 物体激活时立即给玩家（或全局）增加研究点
    /// </summary>
    private void OnEnable()
    {
        UnlockDataManager.Instance.AddPointsAtPos(rPoint,transform.position);
    }
}
