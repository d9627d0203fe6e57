/*
 * Keeps each cached hero within keepDis of this object on the XY plane. Start stores the transform
 * and collects hero transforms from the map script's inGameHeroes list. Update only walks that
 * cached list, so RefreshHeroReferences must be called again when heroes change. Each frame a hero
 * farther than keepDis is pulled back onto the circle's edge, and its z stays the same.
 */
using UnityEngine;
using System.Collections.Generic;

public class CampManager : MonoBehaviour
{
    [Header("调试信息")]
    [SerializeField] List<Transform> activeHeroTransforms = new List<Transform>(); 

    [Header("设置")]
    [Tooltip("希望玩家保持的最大距离（半径）")]
    public float keepDis;

    private Transform campTransform;

    private void Start()
    {
        campTransform = transform;
        // If the map script is missing or holds no heroes, the list stays empty and only a warning
        // is logged.
        RefreshHeroReferences();
    }
    public void RefreshHeroReferences()
    {
        activeHeroTransforms.Clear();
        if (GlobalSettings.GamePlaySettings.mapScr != null)
        {
            foreach (var playerObj in GlobalSettings.GamePlaySettings.mapScr.inGameHeroes)
            {
                if (playerObj != null)
                {
                    activeHeroTransforms.Add(playerObj.transform);
                }
            }
        }
        if (activeHeroTransforms.Count == 0)
        {
            Debug.LogWarning("CampManager: 当前没有找到任何活跃玩家。");
        }
    }
    private void RestrictDistance(Transform targetTransform)
    {
        // Inactive heroes are left where they are.
        if (targetTransform == null || !targetTransform.gameObject.activeInHierarchy)
            return;
        Vector2 targetPos = new Vector2(targetTransform.position.x, targetTransform.position.y);
        Vector2 campPos = new Vector2(campTransform.position.x, campTransform.position.y);

        Vector2 directionFromCamp = targetPos - campPos;

        // Squared lengths avoid a square root. With keepDis 5 and a hero offset (6,8), length 10,
        // the hero is moved to offset (3,4) from the camp.
        if (directionFromCamp.sqrMagnitude > (keepDis * keepDis))
        {
            Vector2 forceDirection = directionFromCamp.normalized;
            Vector2 newTargetPos = campPos + (forceDirection * keepDis);

            targetTransform.position = new Vector3(newTargetPos.x, newTargetPos.y, targetTransform.position.z);
        }
    }

    private void Update()
    {
        for (int i = 0; i < activeHeroTransforms.Count; i++)
        {
            if (activeHeroTransforms[i] != null)
            {
                RestrictDistance(activeHeroTransforms[i]);
            }
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.cyan;
        Gizmos.DrawWireSphere(transform.position, keepDis);
    }
}
