/*
 * Each time this object is enabled, refreshes every RelicUnlockNodeUI beneath it, inactive ones
 * included, and then the header display when one is assigned.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

public class RelicUnlockManager : MonoBehaviour
{
    public SkillTreeHeaderUI headerUI;
    private BuildingUIPanelController _parentPanel;

    void Awake()
    {
        _parentPanel = GetComponentInParent<BuildingUIPanelController>();
    }

    void OnEnable()
    {
        RefreshAllNodes();
    }

    public void RefreshAllNodes()
    {
        RelicUnlockNodeUI[] nodes = GetComponentsInChildren<RelicUnlockNodeUI>(true);
        foreach (var node in nodes) node.RefreshUI();
        if (headerUI != null) headerUI.RefreshDisplay();
    }
}
