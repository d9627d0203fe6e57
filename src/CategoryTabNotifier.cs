/*
 * Shows or hides this tab's new-item marker depending on whether UnlockDataManager reports new
 * items for targetTypes. While the component is enabled, a coroutine rechecks every half second of
 * unscaled time, so the marker also follows changes made elsewhere. Enabling, disabling and
 * selecting the tab each force an immediate check.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CategoryTabNotifier : MonoBehaviour
{
    [Header("UI 引用")]
    [Tooltip("新物品提示图标 (红点/感叹号)")]
    public GameObject newNotifier;

    [Header("监控配置")]
    [Tooltip("此页签关联的物品类型 (需与 Json 中的 Type 一致)")]
    public List<string> targetTypes = new List<string>();

    private Coroutine _scanRoutine;

    private void OnEnable()
    {
        RefreshNotification();
        // Any earlier scan is stopped before a new one starts, so only one loop is ever running.
        if (_scanRoutine != null) StopCoroutine(_scanRoutine);
        _scanRoutine = StartCoroutine(PeriodicScanRoutine());
    }

    private void OnDisable()
    {
        if (_scanRoutine != null)
        {
            StopCoroutine(_scanRoutine);
            _scanRoutine = null;
        }
        RefreshNotification();
    }

    private IEnumerator PeriodicScanRoutine()
    {
        // The wait object is created once and reused. It counts real time, so the scan keeps
        // running while Time.timeScale is 0.
        WaitForSecondsRealtime wait = new WaitForSecondsRealtime(0.5f);

        while (true)
        {
            yield return wait;
            RefreshNotification();
        }
    }

    public void RefreshNotification()
    {
        if (newNotifier == null || UnlockDataManager.Instance == null) return;

        bool hasNew = UnlockDataManager.Instance.HasNewItemsInCategories(targetTypes);

        // SetActive is only called when the state differs, so nothing is touched on the many scans
        // where nothing changed.
        if (newNotifier.activeSelf != hasNew)
        {
            newNotifier.SetActive(hasNew);
        }
    }

    public void OnTabSelected()
    {
        RefreshNotification();
    }
}
