/*
 * Refreshes every WeaponModUnlockNodeUI under this object, inactive ones included, on each enable
 * and on each RefreshAllNodes call. Because the node list is queried fresh every time, newly added
 * children are picked up.
 */
using UnityEngine;


public class WeaponModUnlockManager : MonoBehaviour
{
    private void OnEnable()
    {
        RefreshAllNodes();
    }

    public void RefreshAllNodes()
    {
        // 刷新所有节点状态
        var nodes = GetComponentsInChildren<WeaponModUnlockNodeUI>(true);
        foreach (var node in nodes)
        {
            node.RefreshUI();
        }
    }
}
