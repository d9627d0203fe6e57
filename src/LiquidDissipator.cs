/*
 * Makes a liquid effect fade out and return to its pool when it lands on a given map tile. On
 * enable, every listed SpriteRenderer is made opaque and five points are sampled through the
 * battle map: the centre plus four points at detectionRadius along the axes. If any point matches
 * waterTileID, Update lowers the alpha of all renderers each frame and recycles the object once
 * the alpha reaches zero. The tile test runs once per enable, so later movement onto water does
 * not start a fade.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(RecyclableObject))]
public class LiquidDissipator : MonoBehaviour
{
    [Header("消散设置")]
    [Tooltip("每秒减少的透明度值")]
    public float fadeSpeed  = 1.5f;

    [Header("五点检测设置")]
    [Tooltip("十字检测的半径（中心到边缘点的距离）")]
    public float detectionRadius = 0.5f; 

    [Tooltip("触发消散的目标地块ID")]
    public int waterTileID = 8;

    [Header("引用的渲染器")]
    [Tooltip("包含自身和所有子对象的渲染器列表")]
    public List<SpriteRenderer> allRenderers = new List<SpriteRenderer>();

    private bool _isDissipating = false;
    private float _currentAlpha = 1f;

    private RecyclableObject _recyclableObject;

    void Awake()
    {
        _recyclableObject = GetComponent<RecyclableObject>();

        if (allRenderers.Count == 0)
        {
            FetchRenderers();
        }
    }

    [ContextMenu("刷新所有子节点渲染器")]
    public void FetchRenderers()
    {
        allRenderers.Clear();
        // Passing true includes inactive children, so renderers hidden now still fade later.
        allRenderers.AddRange(GetComponentsInChildren<SpriteRenderer>(true));
    }

    void OnValidate()
    {
        // In the editor an empty list is refilled on validation, so the list can be stored with
        // the prefab and Awake only searches when it is still empty.
        if (allRenderers.Count == 0)
        {
            FetchRenderers();
        }
    }

    void OnEnable()
    {
        ResetAlpha(1f);
        _currentAlpha = 1f;
        if (CheckFivePointsForWater())
        {
            _isDissipating = true;
        }
        else
        {
            _isDissipating = false;
        }
    }

    private bool CheckFivePointsForWater()
    {
        Vector3 center = transform.position;

        Vector3[] checkPoints = new Vector3[]
        {
            center, 
            center + Vector3.up * detectionRadius, 
            center + Vector3.down * detectionRadius, 
            center + Vector3.left * detectionRadius, 
            center + Vector3.right * detectionRadius, 
        };

        foreach (var point in checkPoints)
        {
            // Returns at the first of the five points whose tile ID equals waterTileID; the array
            // order only changes how many map lookups are made.
            int tileID = CharatorController2D.Battle.myMapFunc(point);

            if (tileID == waterTileID)
            {
                return true;
            }
        }

        return false;
    }
    void Update()
    {
        if (!_isDissipating) return;

        if (_currentAlpha > 0f)
        {
            // With fadeSpeed 1.5, alpha falls from 1 to 0 in about 0.67 s. The frame that crosses
            // zero triggers the recycle, and clearing _isDissipating first stops any further
            // fading.
            _currentAlpha -= Time.deltaTime * fadeSpeed;

            ApplyAlpha(_currentAlpha);

            if (_currentAlpha <= 0f)
            {
                _isDissipating = false;
                PerformRecycle();
            }
        }
    }

    private void ApplyAlpha(float alpha)
    {
        foreach (var renderer in allRenderers)
        {
            if (renderer != null)
            {
                Color color = renderer.color;
                color.a = alpha;
                renderer.color = color;
            }
        }
    }

    private void ResetAlpha(float alpha)
    {
        _isDissipating = false;
        ApplyAlpha(alpha);
    }

    private void PerformRecycle()
    {
        if (_recyclableObject != null)
        {
            _recyclableObject.Recycle();
        }
        else
        {
            gameObject.SetActive(false);
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.cyan;
        Vector3 center = transform.position;

        Gizmos.DrawLine(center + Vector3.up * detectionRadius, center + Vector3.down * detectionRadius);
        Gizmos.DrawLine(center + Vector3.left * detectionRadius, center + Vector3.right * detectionRadius);

        Gizmos.DrawSphere(center, 0.05f);
        Gizmos.DrawSphere(center + Vector3.up * detectionRadius, 0.05f);
        Gizmos.DrawSphere(center + Vector3.down * detectionRadius, 0.05f);
        Gizmos.DrawSphere(center + Vector3.left * detectionRadius, 0.05f);
        Gizmos.DrawSphere(center + Vector3.right * detectionRadius, 0.05f);
    }
}
