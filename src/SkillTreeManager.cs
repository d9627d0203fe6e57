/*
 * Places the child UnlockNodeUI nodes on a pointy-top hex grid and drives their refresh and
 * neighbor-unlock checks. UpdateEditorLayout gives each child the next axial coordinate from
 * GenerateBalancedPriorityCoords, which fills rings outward from the center, and converts it to an
 * anchored pixel position. At runtime Awake caches the children and calls Init(this) on each one.
 * HasUnlockedNeighbor and RefreshAllNodes then work from that cached array. DebugFindMissingNodes
 * compares node addresses with the Mutation entries from UnlockDataManager and logs which
 * addresses are missing, duplicated or unknown.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System.Text;

/// <summary>
/// ExecuteAlways makes Awake run in edit mode as well, so nodes are cached and initialized in the
/// editor too.
/// </summary>
[ExecuteAlways]
public class SkillTreeManager : MonoBehaviour
{
    [Header("--- 尖头六边形平衡布局 ---")]
    [Tooltip("六边形的半径。建议填58左右")]
    public float hexSize = 60f;

    [Tooltip("是否开启全自动实时排布")]
    public bool autoLayout = true;

    public SkillTreeHeaderUI headerUI;

    /// <summary>
    /// Filled once and reused until it is null again, so nodes added later are not seen by
    /// HasUnlockedNeighbor or RefreshAllNodes.
    /// </summary>
    private UnlockNodeUI[] _cachedNodes;
    /// <summary>
    /// When this panel's canvas is disabled, RefreshAllNodes does nothing.
    /// </summary>
    private BuildingUIPanelController _parentPanel;

    // --- 编辑器逻辑：实时排布 ---
    private void OnValidate()
    {
    }

    /// <summary>
    /// Coordinates are handed out in GetComponentsInChildren order: the first child gets the
    /// center, and reordering children in the hierarchy moves nodes around the grid.
    /// </summary>
    public void UpdateEditorLayout()
    {
        List<UnlockNodeUI> nodes = GetComponentsInChildren<UnlockNodeUI>(true).ToList();
        if (nodes.Count == 0) return;

        List<Vector2Int> coords = GenerateBalancedPriorityCoords(nodes.Count);
        float sqrt3 = Mathf.Sqrt(3f);

        for (int i = 0; i < nodes.Count; i++)
        {
            var coord = coords[i];
            nodes[i].q = coord.x;
            nodes[i].r = coord.y;

            RectTransform rt = nodes[i].GetComponent<RectTransform>();
            if (rt != null)
            {
                // Centered anchors and pivot make anchoredPosition measure from the parent's
                // center to the node's center.
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                // Axial to pixel for pointy-top hexes. With hexSize 60, (1,0) gives x≈103.9, y=0,
                // and (0,1) gives x≈52, y=90. The y value is negated below, so larger r moves down
                // the screen.
                float x = hexSize * sqrt3 * (coord.x + coord.y / 2f);
                float y = hexSize * 1.5f * coord.y;
                rt.anchoredPosition = new Vector2(x, -y);
            }
            // Runs inside the loop, so at this point only this node and the ones before it carry
            // their new q and r.
            nodes[i].SyncNeighborsToSkill();
        }
    }

    // 修正并平衡爆炸顺序
    private List<Vector2Int> GenerateBalancedPriorityCoords(int totalCount)
    {
        // The center always comes first. A count of 1 returns only (0,0).
        List<Vector2Int> priorityList = new List<Vector2Int> { Vector2Int.zero };
        int currentRing = 1;

        while (priorityList.Count < totalCount)
        {
            // 获取该圈原始坐标（从上顶点出发）
            List<Vector2Int> rawRing = GetRawRingCoords(currentRing);

            // 顶点轮询权重
            int[] cornerOrder = new int[] { 0, 3, 1, 4, 2, 5 };
            // On ring k the corners sit at raw indices 0, k, 2k … 5k. The order 0,3,1,4,2,5 takes
            // opposite corners in pairs, so ring 2 picks raw indices 0,6,2,8,4,10.
            List<Vector2Int> thisRingSorted = new List<Vector2Int>();
            foreach (int idx in cornerOrder) thisRingSorted.Add(rawRing[idx * currentRing]);

            // 补全边上的坐标
            if (currentRing > 1)
            {
                for (int step = 1; step < currentRing; step++)
                {
                    foreach (int idx in cornerOrder)
                    {
                        // For each step s it takes the s-th cell past every corner, in the same
                        // alternating order. On ring 2 this adds 1,7,3,9,5,11.
                        int finalIdx = (idx * currentRing + step) % (currentRing * 6);
                        Vector2Int edgeCoord = rawRing[finalIdx];
                        if (!thisRingSorted.Contains(edgeCoord)) thisRingSorted.Add(edgeCoord);
                    }
                }
            }

            foreach (var c in thisRingSorted)
            {
                // The last ring is cut off once totalCount is reached, so a partial ring keeps its
                // balanced order. For example, 4 nodes give the center plus ring-1 cells 0, 3 and
                // 1.
                if (priorityList.Count < totalCount) priorityList.Add(c);
            }
            currentRing++;
        }
        return priorityList;
    }

    /// <summary>
    /// Walks six directions, ring steps each, starting from (0,-ring), which lies above the center
    /// once y is negated. The result has 6*ring cells, with corner i at index i*ring. Ring 1 gives
    /// (0,-1),(1,-1),(1,0),(0,1),(-1,1),(-1,0).
    /// </summary>
    private List<Vector2Int> GetRawRingCoords(int ring)
    {
        List<Vector2Int> results = new List<Vector2Int>();
        Vector2Int[] dirs = new Vector2Int[] {
            new Vector2Int(1, 0), new Vector2Int(0, 1), new Vector2Int(-1, 1),
            new Vector2Int(-1, 0), new Vector2Int(0, -1), new Vector2Int(1, -1)
        };
        Vector2Int pos = new Vector2Int(0, -ring);
        foreach (var d in dirs)
        {
            for (int i = 0; i < ring; i++)
            {
                results.Add(pos);
                pos += d;
            }
        }
        return results;
    }

    /// <summary>
    /// Looks up each of the six axial neighbors by scanning the whole cached array, which costs 6×N
    /// comparisons. If several nodes share a coordinate, any unlocked one counts. Returns false
    /// when UnlockDataManager is absent.
    /// </summary>
    public bool HasUnlockedNeighbor(int q, int r)
    {
        if (UnlockDataManager.Instance == null) return false;
        Vector2Int[] dirs = { new Vector2Int(1, 0), new Vector2Int(0, 1), new Vector2Int(-1, 1), new Vector2Int(-1, 0), new Vector2Int(0, -1), new Vector2Int(1, -1) };
        foreach (var dir in dirs)
        {
            int nq = q + dir.x, nr = r + dir.y;
            foreach (var node in _cachedNodes)
            {
                if (node.q == nq && node.r == nr && UnlockDataManager.Instance.IsUnlockedByAddress(node.soAddress)) return true;
            }
        }
        return false;
    }

    public void RefreshAllNodes()
    {
        // While the panel is hidden, nodes keep their old state until a call after the canvas is
        // enabled.
        if (_parentPanel != null && !_parentPanel.canvas.enabled) return;
        // Lazy fill covers a call that arrives before Awake has run.
        if (_cachedNodes == null) _cachedNodes = GetComponentsInChildren<UnlockNodeUI>(true);
        foreach (var node in _cachedNodes) { node.RefreshUI(); }
        if (headerUI != null) headerUI.RefreshDisplay();
    }

    void Awake()
    {
        // Found before InitNodes runs, so the canvas check in RefreshAllNodes is ready from the
        // first refresh.
        _parentPanel = GetComponentInParent<BuildingUIPanelController>();
        _cachedNodes = GetComponentsInChildren<UnlockNodeUI>(true);
        InitNodes();
    }

    private void InitNodes()
    {
        if (_cachedNodes == null) _cachedNodes = GetComponentsInChildren<UnlockNodeUI>(true);
        foreach (var node in _cachedNodes) { node.Init(this); }
    }

    // =========================================================
    // 专属 Debug 检查工具
    // =========================================================
    [ContextMenu("Debug/找出缺失或配置错误的技能节点")]
    public void DebugFindMissingNodes()
    {
        // UnlockDataManager.Instance must exist, so in edit mode this normally stops here.
        if (UnlockDataManager.Instance == null)
        {
            Debug.LogError("请先在运行模式下执行，或确保 UnlockDataManager 已初始化。");
            return;
        }

        // 1. 获取场景中实际存在的节点
        UnlockNodeUI[] uiNodes = GetComponentsInChildren<UnlockNodeUI>(true);
        // Counts how many nodes use each trimmed address. Nodes with an empty address are tallied
        // on their own and left out of the checks below.
        Dictionary<string, int> nodeCounts = new Dictionary<string, int>();
        int emptyAddressCount = 0;

        foreach (var node in uiNodes)
        {
            if (string.IsNullOrEmpty(node.soAddress))
            {
                emptyAddressCount++;
                continue;
            }

            // 清理空格防干扰
            string cleanAddr = node.soAddress.Trim();
            if (nodeCounts.ContainsKey(cleanAddr))
                nodeCounts[cleanAddr]++;
            else
                nodeCounts[cleanAddr] = 1;
        }

        // 2. 从 CSV 中抽取变异配置
        var csvMutations = UnlockDataManager.Instance.GetAllEntries().Where(e => e.Type == "Mutation").ToList();

        // 3. 开始执行校验逻辑
        StringBuilder report = new StringBuilder();
        report.AppendLine("<color=cyan>==== 技能树节点完整性报告 ====</color>");
        report.AppendLine($"数据表定义的变异总数: {csvMutations.Count}");
        report.AppendLine($"场景中 UI 节点总数: {uiNodes.Length}");
        report.AppendLine($"地址为空的节点数: {emptyAddressCount}");

        // --- 找出【数据表有，但场景里没有】的变异 ---
        report.AppendLine("\n<color=red>【缺失节点】以下地址在数据表中存在，但场景中没有对应节点：</color>");
        int missingCount = 0;
        foreach (var entry in csvMutations)
        {
            // A table address that no node uses is listed as missing.
            if (!nodeCounts.ContainsKey(entry.SOAddress))
            {
                report.AppendLine($"- 地址: {entry.SOAddress} (名称: {entry.noteName})");
                missingCount++;
            }
        }
        if (missingCount == 0) report.AppendLine("（无）");


        // --- 找出【场景里一个地址被填了两次】的 ---
        report.AppendLine("\n<color=yellow>【重复配置】以下地址被重复填在了多个节点上：</color>");
        int dupCount = 0;
        foreach (var kvp in nodeCounts)
        {
            // Any address placed on two or more nodes is listed along with its count.
            if (kvp.Value > 1)
            {
                report.AppendLine($"- 地址: {kvp.Key} (重复次数: {kvp.Value})");
                dupCount++;
            }
        }
        if (dupCount == 0) report.AppendLine("（无）");


        // --- 找出【场景里有，但数据表没有】的 (幽灵节点) ---
        report.AppendLine("\n<color=orange>【非法地址】以下节点填写的地址在变异数据表中找不到：</color>");
        int illegalCount = 0;

        // 把数据表的 SOAddress 都装进一个 HashSet 加速查询
        HashSet<string> validAddresses = new HashSet<string>(csvMutations.Select(e => e.SOAddress));

        foreach (var addr in nodeCounts.Keys)
        {
            // A node address with no matching Mutation entry is listed as unknown.
            if (!validAddresses.Contains(addr))
            {
                report.AppendLine($"- 地址: {addr}");
                illegalCount++;
            }
        }
        if (illegalCount == 0) report.AppendLine("（无）");

        Debug.Log(report.ToString());
    }
}
