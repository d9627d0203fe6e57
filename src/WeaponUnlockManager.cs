/*
 * Refreshes the header and all weapon and weapon-mod nodes below this object (including inactive
 * ones) in a coroutine spread over frames. Each call restarts the refresh.
 */
using UnityEngine;

public class WeaponUnlockManager : MonoBehaviour
{
    public SkillTreeHeaderUI headerUI;

    // 缓存父面板
    private BuildingUIPanelController _parentPanel;

    private void Awake()
    {
        _parentPanel = GetComponentInParent<BuildingUIPanelController>();
    }

    private void OnEnable()
    {
        RefreshAllNodes();
    }

    public void RefreshAllNodes()
    {
        // Stopping first means that overlapping calls, such as from a mod unlock, never leave two
        // refreshes running.
        StopAllCoroutines();
        StartCoroutine(RefreshNodesRoutine());
    }

    private System.Collections.IEnumerator RefreshNodesRoutine()
    {
        if (headerUI != null) headerUI.RefreshDisplay();

        var nodes = GetComponentsInChildren<WeaponUnlockNodeUI>(true);
        var modNodes = GetComponentsInChildren<WeaponModUnlockNodeUI>(true);

        for (int i = 0; i < nodes.Length; i++)
        {
            nodes[i].RefreshUI();
            // Yields after indices 0, 10, 20 and so on: the first frame refreshes one node, then
            // ten per frame.
            if (i % 10 == 0) yield return null; // 分帧
        }

        for (int i = 0; i < modNodes.Length; i++)
        {
            // 核心判定：如果父面板被禁用（Canvas.enabled == false），立刻停止刷新剩余节点
            if (_parentPanel != null && !_parentPanel.canvas.enabled)
            {
                yield break; // 提前退出，避免浪费性能和产生排版报错
            }

            modNodes[i].RefreshUI();
            if (i % 10 == 0) yield return null; // 分帧
        }
    }
}
