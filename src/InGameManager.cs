/*
 * Returning to the menu runs EndAlive and then EndMap, in that order.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using Pathfinding;

/// <summary>
/// 【InGameManager.cs】
/// 處理遊戲中返回主選單時的收尾流程。
/// </summary>
public class InGameManager : MonoBehaviour
{
    
    private void EndAlive()
    {
    }
    private void EndMap()
    {
    }
    public void StopToMenu()
    {
        EndAlive();
        EndMap();
    }
}
