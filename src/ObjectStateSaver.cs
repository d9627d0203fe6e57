/*
 * Takes a snapshot of the local position, rotation, scale and active flag of each listed object,
 * and can later write the snapshot back to reset them. Awake takes the snapshot. SaveStates can be
 * run again from the context menu to replace it, and RestoreStates applies it.
 */
using System.Collections.Generic;
using UnityEngine;

public class ObjectStateSaver : MonoBehaviour
{
    [Tooltip("拖入所有需要保存状态的子对象")]
    public List<GameObject> managedObjects;

    [System.Serializable]
    private struct SavedState
    {
        public Transform target;
        public Vector3 localPosition;
        public Quaternion localRotation;
        public Vector3 localScale;
        public bool isActive;
    }

    /// <summary>
    /// Holds one entry for each managed object that was not null at save time. Each entry keeps a
    /// reference to the object's Transform.
    /// </summary>
    private List<SavedState> originalStates = new List<SavedState>();
    private bool isSaved = false;


    void Awake()
    {
        // 只有当保存标志为 false 时（即第一次进入 Awake），才执行保存
        if (!isSaved)
        {
            SaveStates();
            isSaved = true;
        }
    }

    // 手动记录当前状态（可以在编辑器右键调用）
    [ContextMenu("Save Current States")]
    public void SaveStates()
    {
        // Clearing first means a new snapshot replaces the old one rather than adding to it.
        originalStates.Clear();
        foreach (var obj in managedObjects)
        {
            if (obj != null)
            {
                originalStates.Add(new SavedState
                {
                    target = obj.transform,
                    localPosition = obj.transform.localPosition,
                    localRotation = obj.transform.localRotation,
                    localScale = obj.transform.localScale,
                    isActive = obj.activeSelf
                });
            }
        }
    }

    // 恢复到记录时的状态
    [ContextMenu("Restore to Saved States")]
    public void RestoreStates()
    {
        // Restoring does nothing until Awake has taken the first snapshot and set isSaved.
        if (!isSaved) return;

        foreach (var state in originalStates)
        {
            // Objects destroyed since the snapshot are skipped.
            if (state.target != null)
            {
                state.target.localPosition = state.localPosition;
                state.target.localRotation = state.localRotation;
                state.target.localScale = state.localScale;
                // The active flag is set last, after the transform values, so a reactivated object
                // wakes up with its restored pose.
                state.target.gameObject.SetActive(state.isActive);
            }
        }
    }

}
