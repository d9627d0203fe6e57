/*
 * Each time this object is enabled, it shows or hides the P2 health bar root according to
 * GameProgressControll.Instance.isSinglePlayer. player1UI is never touched, and a null player2UI
 * is ignored.
 */
using UnityEngine;

public class CoopHeroUIManager : MonoBehaviour
{
    [Header("UI 节点引用")]
    [Tooltip("对应层级中的 Player_1 物体")]
    public GameObject player1UI; // P1 血条的父物体 (叶子节点)
    
    [Tooltip("对应层级中的 Player_2 物体")]
    public GameObject player2UI; // P2 血条的父物体 (叶子节点)

    private void OnEnable()
    {
        RefreshLayout();
    }
    public void RefreshLayout()
    {
        bool isSingle = GameProgressControll.Instance.isSinglePlayer;
        if (player2UI != null )
        {
            // 单人模式：隐藏 P2
            if (isSingle)
            {
                player2UI.SetActive(false);
            }
            // 双人模式：显示 P2
            else
            {
                player2UI.SetActive(true);
            }
        }
      

    }
}
