/*
 * Drives one wall cell of the grid map held by MapCreator. It reads the cell's neighbours from the
 * map arrays and picks and places the sprites of its top, facade, shadow and corner pieces. It
 * also switches its collider, sorting layers, materials and the path grid around it. BrickSet and
 * BrickChange fill the eight neighbour flags through a proximity check and then call SpriteFresh,
 * which only reads those flags, so the check must come first. ColliderCheck uses the same flags to
 * decide whether the brick blocks, and it schedules GridClose half a second later for a solid
 * wall. The two destroy methods rewrite the cell in the map arrays, call GridOpen and refresh the
 * bricks around it, while Awake fills mapScr, which nearly every method reads.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

public class WallBrickSetting : MonoBehaviour
{
    /// <summary>
    /// Reset calls RestoreStates on this object, and BrickDestroy_NoUpdate runs Reset before
    /// rebuilding a brick that turns into a platform.
    /// </summary>
    [Tooltip("重置脚本")]
    public ObjectStateSaver objServer;
    /// <summary>
    /// Set by both destroy paths when a brick next to a platform is hit, and cleared by FullReset.
    /// While true, BrickSet checks neighbours in the function array against 8, BrickChange checks
    /// mapArray2D against 2, and ColliderCheck disables the collider and moves the sprites to the
    /// BaseGround layer.
    /// </summary>
    [Tooltip("是平台")] public bool isPlatform;
    /// <summary>
    /// Recomputed at the start of every BrickSet: true only when an orthogonal neighbour holds 2 in
    /// mapArray2D. The destroy methods branch on it, turning the brick into a platform instead of
    /// removing it.
    /// </summary>
    [Tooltip("在平台上")] public bool onPlatform;
    /// <summary>
    /// Both destroy methods check this first. The proximity checks clear it for cells on the map
    /// edge, and BrickDestroy_NoUpdate clears it for cells on or outside the outer ring. FullReset
    /// sets it back to true.
    /// </summary>
    [Tooltip("可以被销毁")] public bool canBeDestroy;
    #region 贴图组件
    /// <summary>
    /// Source of every random sprite pick below. Each array read with Random.Range(0, Length) needs
    /// at least one entry, because an empty array makes the pick index 0 and throw.
    /// </summary>
    [Header("图片资源")] [Tooltip("图包")] public WallBrickSpritePackage SpritePackage;
    /// <summary>
    /// ColliderCheck sets its offsetDepth to 20 for a platform and -1.5 for a wall, then calls
    /// FreshZ.
    /// </summary>
    public Block_Basic blockSrc;
    /// <summary>
    /// The centre top piece and four edge strips, each renderer paired with the object SpriteFresh
    /// shows or hides. After a redraw the left, right and up strips appear only on sides without a
    /// matching neighbour, and the down strip only when there is no neighbour below.
    /// </summary>
    [Header("顶面对象")]
    [Tooltip("顶面中")] public SpriteRenderer topRdr;
    public GameObject topThing;
    [Tooltip("顶面左")] public SpriteRenderer topRdr_left;
    public GameObject topThing_left;
    [Tooltip("顶面右")] public SpriteRenderer topRdr_right;
    public GameObject topThing_right;
    [Tooltip("顶面上")] public SpriteRenderer topRdr_up;
    public GameObject topThing_up;
    [Tooltip("顶面下")] public SpriteRenderer topRdr_down;
    public GameObject topThing_down;
    /// <summary>
    /// SetUpTopSpirtes shows corner1 and corner2 together with the up strip, and SetFacde shows
    /// corner4 and corner3 with the left and right facades. SetUpTopSpirtes assigns them the
    /// leftUp, rightUp, rightDown and leftDown sprites, in that order.
    /// </summary>
    [Tooltip("转角")] public GameObject corner1, corner2, corner3, corner4;
    private void ss(bool bl) {
        if (!bl){
            int r = UnityEngine.Random.Range(0, SpritePackage.leftB.Length);
            topRdr_left.sprite = SpritePackage.leftB[r];
            topThing_left.SetActive(true);
        }else {
            topRdr_left.sprite = null;
            topThing_left.SetActive(false);
        }
    }
    private void st(bool bl)
    {
        if (!bl)
        {
            int r = UnityEngine.Random.Range(0, SpritePackage.rightB.Length);
            topRdr_right.sprite = SpritePackage.rightB[r];
            topThing_right.SetActive(true);
        }
        else
        {
            topRdr_right.sprite = null;
            topThing_right.SetActive(false);
        }
    }
    /// <summary>
    /// Facade and shadow heights depend on the platform state. ColliderCheck sets facade y to 0.146
    /// and shadow y to -0.032 for a platform, and -0.236 and -0.35 for a wall.
    /// </summary>
    [Header("立面对象")]
    [Tooltip("立面中")] public SpriteRenderer facadeRdr;
    public GameObject facadeThing;
    [Tooltip("立面左")] public SpriteRenderer facadeRdr_left;
    public GameObject facadeThing_left;
    [Tooltip("立面右")] public SpriteRenderer facadeRdr_right;
    public GameObject facadeThing_right;
    [Header("阴影对象")]
    [Tooltip("阴影中")] public SpriteRenderer shadowRdr;
    public GameObject shadowThing;
    [Tooltip("阴影左")] public SpriteRenderer shadowRdr_left;
    public GameObject shadowThing_left;
    [Tooltip("阴影右")] public SpriteRenderer shadowRdr_right;
    public GameObject shadowThing_right;
    /// <summary>
    /// ColliderCheck shows this only for a colliding brick away from the outer two rows and
    /// columns, and styles it through downScr with the current map plan name.
    /// </summary>
    [Tooltip("底面")] public GameObject downThing;
    public MapStyleAdapter downScr;
    #endregion
    #region 临近判定
    [Header("临近判定")]
    [Tooltip("左侧墙体")] public bool leftWall; GameObject leftWallObj;
    [Tooltip("右侧墙体")] public bool rightWall; GameObject rightWallObj;
    [Tooltip("上侧墙体")] public bool upWall; GameObject upWallObj;
    [Tooltip("下侧墙体")] public bool downWall; GameObject downWallObj;
    [Tooltip("上左侧墙体")] public bool upLeftWall; GameObject upLeftWallObj;
    [Tooltip("下左侧墙体")] public bool downLeftWall; GameObject downLeftWallObj;
    [Tooltip("下右侧墙体")] public bool downRightWall; GameObject downRightWallObj;
    [Tooltip("上右侧墙体")] public bool upRightWall; GameObject upRightWallObj;
    [Tooltip("碰撞盒偏移距离")] public float colliderOffDis;
    #endregion
    #region 细节
    /// <summary>
    /// Small decoration renderers that SetDetails shows or hides at random and offsets slightly.
    /// </summary>
    [Tooltip("细节节点")]
    public SpriteRenderer[] detailRdr;
    #endregion
    #region 地图信息
    /// <summary>
    /// Awake overwrites this with the global map instance.
    /// </summary>
    [Tooltip("地图脚本")] public MapCreator mapScr;
    /// <summary>
    /// Grid column and row of this brick. Every map array access truncates the components with an
    /// int cast, so (3.9, 2) reads cell (3, 2).
    /// </summary>
    [Tooltip("矩阵位置")] public Vector2 mapXY;
    /// <summary>
    /// Set by GridOpen and by the non-platform destroy path. BrickChange skips hidden neighbours,
    /// ColliderCheck schedules no GridClose for a hidden brick, and GridClose returns at once.
    /// </summary>
    [Tooltip("隐藏")] public bool hide;
    /// <summary>
    /// Mirrors the collider state that ColliderCheck chose, and gates the underside piece.
    /// </summary>
    [Tooltip("碰撞开启")] public bool isCol;
    /// <summary>
    /// Every BrickChange sets this to true, and FullReset clears it.
    /// </summary>
    [Tooltip("是否操作过")] public bool isOp;
    #endregion
    #region 破坏功能
    /// <summary>
    /// Removes a destructible brick, or turns a brick beside a platform into a platform itself.
    /// Decorations near the brick are cleared first. The cell is written before BrickChange(2)
    /// runs, so the neighbours it refreshes already read the new value.
    /// </summary>
    public void BrickDestroy()
    {
        if (!canBeDestroy) return;
        // With a cellWidth of 1 the radius is 0.8, so only objects whose position lies within 0.8
        // units of this brick are cleared.
        float cleanRadius = mapScr.cellWidth * 0.8f;
        CleanDecorationsAtBrick(transform.position, cleanRadius);
        if (!onPlatform)
        {
            mapScr.mapArray2D[(int)mapXY.x, (int)mapXY.y] = 0;
            // hide is still false here, but with a depth of 2 BrickChange skips this brick's own
            // ColliderCheck and only passes the refresh on to visible neighbours.
            BrickChange(2);
            gameObject.SetActive(false);
            if (SpritePackage.deadEffect) Instantiate(SpritePackage.deadEffect, transform.position, Quaternion.identity);
            // The remnant ground piece is parented under the map's grounds object.
            if (SpritePackage.deadLand) Instantiate(SpritePackage.deadLand, transform.position, Quaternion.identity).transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.grounds.transform);
            hide = true;
            // GridOpen also sets hide, which keeps any later ColliderCheck from scheduling
            // GridClose for this brick.
            GridOpen();
        }
        else
        {
            // The cell takes 2 in mapArray2D and 10 in the function array. Neighbours running
            // BrickSet then find a 2 beside them and mark themselves onPlatform.
            mapScr.mapArray2D[(int)mapXY.x, (int)mapXY.y] = 2;
            mapScr.mapArray2DFunc[(int)mapXY.x, (int)mapXY.y] = 10;
            isPlatform = true;
            BrickChange(2);
            if (SpritePackage.deadEffect) Instantiate(SpritePackage.deadEffect, transform.position, Quaternion.identity);
            GridOpen();
            // With isPlatform now true, ColliderCheck disables the collider, raises the facade and
            // switches to the platform layer and material.
            ColliderCheck();
        }
    }
    /// <summary>
    /// Variant of BrickDestroy that also clears the function array and takes the effect from the
    /// object pool. Instead of calling BrickChange, it redraws the eight surrounding bricks
    /// directly, and it ends by syncing physics.
    /// </summary>
    public void BrickDestroy_NoUpdate()
    {
        int x = (int)mapXY.x;
        int y = (int)mapXY.y;
        // Cells on the outer ring or beyond are made permanent and left untouched, with x bounded
        // by mapLength and y by mapWidth. With mapLength 20, only x from 1 to 18 passes.
        if (x <= 0 || x >= mapScr.mapLength - 1 || y <= 0 || y >= mapScr.mapWidth - 1)
        {
            canBeDestroy = false;
            return;
        }
        if (!canBeDestroy) return;
        float cleanRadius = mapScr.cellWidth * 0.8f;
        CleanDecorationsAtBrick(transform.position, cleanRadius);
        // The collider is disabled up front, and again at the end of the platform branch after
        // ColliderCheck has run.
        Collider2D col = GetComponent<Collider2D>();
        if (col != null) col.enabled = false;
        // Cancels any GridClose that ColliderCheck scheduled with Invoke, so no delayed close
        // stays queued for this brick.
        CancelInvoke("GridClose");
        if (!onPlatform)
        {
            mapScr.mapArray2D[x, y] = 0;
            mapScr.mapArray2DFunc[x, y] = 0;
            gameObject.SetActive(false);
            hide = true;
            if (SpritePackage.deadEffect)
            {
                // The effect comes from ObjectPoolManager and is parented under the map's VFX
                // object. When it carries a DropPackage, InitAndDrop is called on it.
                GameObject effect = ObjectPoolManager.Instance.GetObject(SpritePackage.deadEffect, transform.position, Quaternion.identity);
                if (effect) effect.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                if (effect.TryGetComponent<DropPackage>(out DropPackage drop)) drop.InitAndDrop();
            }
            if (SpritePackage.deadLand)
            {
                // The remnant ground piece keeps no collider: its Collider2D is destroyed right
                // after it is spawned under grounds.
                GameObject land = Instantiate(SpritePackage.deadLand, transform.position, Quaternion.identity);
                land.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.grounds.transform);
                Collider2D landCol = land.GetComponent<Collider2D>();
                if (landCol != null) Destroy(landCol);
            }
            GridOpen();
        }
        else
        {
            mapScr.mapArray2D[x, y] = 2;
            mapScr.mapArray2DFunc[x, y] = 10;
            isPlatform = true;
            // Clearing onPlatform makes a later destroy call on this brick take the non-platform
            // branch and remove it.
            onPlatform = false;
            if (SpritePackage.deadEffect)
            {
                GameObject effect = ObjectPoolManager.Instance.GetObject(SpritePackage.deadEffect, transform.position, Quaternion.identity);
                if (effect) effect.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                if (effect.TryGetComponent<DropPackage>(out DropPackage drop)) drop.InitAndDrop();
            }
            // The order matters. GridOpen sets hide, Reset restores the saved states through
            // objServer, and BrickSet then recomputes onPlatform and the flags with isPlatform
            // true and redraws. Only after that does ColliderCheck apply the platform layer and
            // materials.
            GridOpen();
            Reset();
            BrickSet();
            ColliderCheck();
            // Disabled again after ColliderCheck, so the new platform does not block.
            if (col != null) col.enabled = false;
        }
        // Walks the eight cells around this one, with dx and dy each in -1..1 and the centre
        // skipped; for a brick at (5,5) that is (4,4) through (6,6). A function value of 5 in any
        // of them becomes 6, and each visible, active neighbour brick rebuilds its flags, sprites
        // and collider.
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                if (dx == 0 && dy == 0) continue;
                int nx = x + dx;
                int ny = y + dy;
                if (!mapScr.IsInBounds(nx, ny)) continue;
                if (mapScr.mapArray2DFunc[nx, ny] == 5)
                {
                    mapScr.mapArray2DFunc[nx, ny] = 6;
                }
                WallBrickSetting neighbor = mapScr.GetBrickAt(nx, ny);
                if (neighbor != null && !neighbor.hide && neighbor.gameObject.activeSelf)
                {
                    neighbor.BrickSet();
                    neighbor.ColliderCheck();
                }
            }
        }
        // Pushes the transform and collider changes made above into the 2D physics world now,
        // rather than at the next simulation step.
        Physics2D.SyncTransforms();
    }
    private RaycastHit2D[] raycastHits = new RaycastHit2D[1];
    public void SetDetails()
    {
        int rNumberMax = UnityEngine.Random.Range(0, 10);
        for (int i = 0; i < detailRdr.Length; i++)
        {
            detailRdr[i].gameObject.SetActive(false);
            int rNumber = UnityEngine.Random.Range(0, 10);
            if (rNumber < 3)
            {
                detailRdr[i].gameObject.SetActive(true);
                float rX = UnityEngine.Random.Range(-0.2f, 0.2f);
                float rY = UnityEngine.Random.Range(-0.2f, 0.2f);
                Vector2 rV = new Vector2(rX, rY);
                detailRdr[i].gameObject.transform.localPosition = rV;
            }
        }
        // Each pass hides every detail before rolling for it, so the state after this second pass
        // is what remains. A detail stays visible when its roll of Random.Range(0, 10) is 0 or 1,
        // at a local offset of up to 0.2 on each axis.
        for (int i = 0; i < detailRdr.Length; i++)
        {
            detailRdr[i].gameObject.SetActive(false);
            int rNumber = UnityEngine.Random.Range(0, 10);
            if (rNumber < 2)
            {
                detailRdr[i].gameObject.SetActive(true);
                float rX = UnityEngine.Random.Range(-0.2f, 0.2f);
                float rY = UnityEngine.Random.Range(-0.2f, 0.2f);
                Vector2 rV = new Vector2(rX, rY);
                detailRdr[i].gameObject.transform.localPosition = rV;
            }
        }
    }
    /// <summary>
    /// Refreshes this brick's flags and sprites from mapArray2D and passes the refresh on to the
    /// four orthogonal neighbours with a depth one lower. For example, BrickChange(2) updates this
    /// brick and calls BrickChange(1) on each visible neighbour, which calls BrickChange(0) on
    /// theirs. A call with 0 spreads no further, and hidden neighbours are skipped.
    /// </summary>
    public void BrickChange(int i)
    {
        // Platforms compare neighbours with 2 in mapArray2D, walls with 1.
        if (isPlatform)
        {
            ProximityCheckByArry(2);
        }
        else 
        {  
            ProximityCheckByArry(1); 
        }

        SpriteFresh();
        // Calls with depth 2 skip this brick's own ColliderCheck, and BrickDestroy uses that depth
        // for the brick being removed. Shallower calls recheck the collider of every visible brick
        // they reach.
        if (i != 2 && !hide) ColliderCheck();
        isOp = true;
        if (i > 0)
        {
            for (int z = 0; z < mapScr.mapObjArray.Count; z++)
            {
                int x = (int)mapXY.x;
                int y = (int)mapXY.y;

                Vector2Int[] neighbors = new Vector2Int[]
                {
                    new Vector2Int(x, y - 1),
                    new Vector2Int(x, y + 1),
                    new Vector2Int(x - 1, y),
                    new Vector2Int(x + 1, y)
                };

                foreach (var neighbor in neighbors)
                {
                    if (mapScr.IsInBounds(neighbor.x, neighbor.y))
                    {
                        var b = mapScr.GetBrickAt(neighbor.x, neighbor.y);
                        if (b != null && !b.hide)
                        {
                            b.BrickChange(i - 1);
                        }
                    }
                }

            }
        }
    }
    /// <summary>
    /// Full rebuild, run from the context menu or by the destroy paths. It recomputes onPlatform,
    /// reruns the proximity check that matches isPlatform, then redraws. It does not touch the
    /// collider, so callers follow it with ColliderCheck when needed.
    /// </summary>
    [ContextMenu("执行砖块设置 (Brick Set)")]
    public void BrickSet()
    {
        onPlatform = false;
        // Only cells with x and y from 2 to mapLength - 2 are tested, which keeps all four
        // neighbour indices inside the array; with mapLength 20 that is 2..18. Outer cells keep
        // onPlatform false.
        if (mapXY.y > 1 && mapXY.y < GlobalSettings.GamePlaySettings.mapScr.mapLength - 1 && mapXY.x > 1 && mapXY.x < GlobalSettings.GamePlaySettings.mapScr.mapLength - 1)
        {
            if (GlobalSettings.GamePlaySettings.mapScr.mapArray2D[(int)mapXY.x, (int)mapXY.y - 1] == 2 ||
                 GlobalSettings.GamePlaySettings.mapScr.mapArray2D[(int)mapXY.x, (int)mapXY.y + 1] == 2 ||
                GlobalSettings.GamePlaySettings.mapScr.mapArray2D[(int)mapXY.x + 1, (int)mapXY.y] == 2 ||
                 GlobalSettings.GamePlaySettings.mapScr.mapArray2D[(int)mapXY.x - 1, (int)mapXY.y] == 2)
            {
                onPlatform = true;
            }
        }
        // Platforms check the function array against 8, where a neighbour counts when its value is
        // anything but 8. Walls count neighbours equal to 1 in mapArray2D.
        if (isPlatform)
        {
            ProximityCheckByArry_Platform(8);
        }
        else
        {
            ProximityCheckByArry(1);
        }
        SpriteFresh();
    }
    /// <summary>
    /// Removes environment objects lying within radius of center, comparing squared distances so no
    /// square root is taken. For radius 0.8 the limit is 0.64, so an object 0.7 away (0.49) is
    /// removed and one 0.9 away (0.81) is kept.
    /// </summary>
    private void CleanDecorationsAtBrick(Vector2 center, float radius)
    {
        // Does nothing when the enemy putter or its environment list is missing.
        if (mapScr.enemyPutter == null || mapScr.enemyPutter.mapCreator.environmentObjArray == null) return;
        float radiusSqr = radius * radius;
        List<GameObject> enemies = mapScr.enemyPutter.mapCreator.environmentObjArray;
        // Iterating from the end means RemoveAt(i) never shifts an entry still to be visited. Null
        // entries are skipped and stay in the list.
        for (int i = enemies.Count - 1; i >= 0; i--)
        {
            GameObject enemyObj = enemies[i];
            if (enemyObj == null) continue;
            Vector2 enemyPos = enemyObj.transform.position;
            if ((center - enemyPos).sqrMagnitude <= radiusSqr)
            {
                // Objects with a LiveObject take 999 damage with a zero direction, and other
                // objects are destroyed outright. In both cases the entry leaves the list.
                if (enemyObj.TryGetComponent<LiveObject>(out LiveObject live))
                {
                    live.TakeDamage(999, Vector2.zero);
                }
                else
                {
                    Destroy(enemyObj);
                }
                enemies.RemoveAt(i);
            }
        }
    }
    #endregion
    #region 判定接近
    /// <summary>
    /// Platform variant of the neighbour check. A direction's flag is true when that neighbour's
    /// value in mapArray2DFunc differs from bd, the reverse of the equality test in
    /// ProximityCheckByArry. With bd 8, neighbours holding 8, 8 and 10 give false, false and true.
    /// </summary>
    public void ProximityCheckByArry_Platform(int bd)
    {
        upWall = false;
        downWall = false;
        rightWall = false;
        leftWall = false;
        downLeftWall = false;
        downRightWall = false;
        upRightWall = false;
        upLeftWall = false;

        int x = (int)mapXY.x;
        int y = (int)mapXY.y;
        // On a map-edge cell this sets the facade, shadow and down-strip scale, shows a random
        // down strip and makes the brick indestructible. The four flags set here are replaced by
        // the results below; only the sides facing the edge are forced back to true at the end.
        if (x == 0 || x == mapScr.mapLength - 1 || y == 0 || y == mapScr.mapLength - 1)
        {

            upWall = true;
            downWall = true;
            rightWall = true;
            leftWall = true;
            facadeThing.transform.localScale = new Vector3(0.52f, 0.5f, 0.5f);
            shadowThing.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
            topThing_down.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
            int r = UnityEngine.Random.Range(0, SpritePackage.downB.Length);

            topRdr_down.sprite = SpritePackage.downB[r];
            topThing_down.SetActive(true);
            canBeDestroy = false;
        }
        // The order of this array fixes the result index read below: 0 up, 1 down, 2 left, 3
        // right, 4 up-right, 5 up-left, 6 down-right, 7 down-left.
        Vector2[] directions = new Vector2[]
        {
        new Vector2(0, 1),   // 上
        new Vector2(0, -1),  // 下
        new Vector2(-1, 0),  // 左
        new Vector2(1, 0),    // 右
        new Vector2(1, 1),   // 右上
        new Vector2(-1, 1),  // 左上
        new Vector2(1, -1),  // 右下
        new Vector2(-1, -1)  // 左下
        };

        bool[] results = new bool[8];
        for (int i = 0; i < directions.Length; i++)
        {
            int nx = x + (int)directions[i].x;
            int ny = y + (int)directions[i].y;

            // Neighbours out of range keep the default false. Both axes are bounded by mapLength.
            if (nx >= 0 && nx < mapScr.mapLength && ny >= 0 && ny < mapScr.mapLength)
            {
                results[i] = mapScr.mapArray2DFunc[nx, ny] != bd;
            }
        }
        upWall = results[0];
        downWall = results[1];
        leftWall = results[2];
        rightWall = results[3];
        upRightWall = results[4];
        upLeftWall = results[5];
        downRightWall = results[6];
        downLeftWall = results[7];
        // Edge sides are forced true, so at x = 0 the missing left neighbour counts as a wall even
        // though its result stayed false.
        if (x == 0) leftWall = true;
        if (x == mapScr.mapLength - 1) rightWall = true;
        if (y == 0) downWall = true;
        if (y == mapScr.mapLength - 1) upWall = true;

    }
    /// <summary>
    /// Sets each flag to whether that neighbour's value in mapArray2D equals bd. BrickChange passes
    /// 1 for walls and 2 for platforms, and BrickSet passes 1 for walls. With bd 1 at (4,4), if
    /// (4,5) holds 1 and (4,3) holds 0, upWall is true and downWall is false.
    /// </summary>
    public void ProximityCheckByArry(int bd)
    {
        upWall = false;
        downWall = false;
        rightWall = false;
        leftWall = false;
        downLeftWall = false;
        downRightWall = false;
        upRightWall = false;
        upLeftWall = false;

        int x = (int)mapXY.x;
        int y = (int)mapXY.y;
        if (x == 0 || x == mapScr.mapLength - 1 || y == 0 || y == mapScr.mapLength - 1)
        {

            upWall = true;
            downWall = true;
            rightWall = true;
            leftWall = true;
            facadeThing.transform.localScale = new Vector3(0.52f, 0.5f, 0.5f);
            shadowThing.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
            topThing_down.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
            int r = UnityEngine.Random.Range(0, SpritePackage.downB.Length);

            topRdr_down.sprite = SpritePackage.downB[r];
            topThing_down.SetActive(true);
            canBeDestroy = false;
        }

        Vector2[] directions = new Vector2[]
        {
        new Vector2(0, 1),   // 上
        new Vector2(0, -1),  // 下
        new Vector2(-1, 0),  // 左
        new Vector2(1, 0),    // 右
        new Vector2(1, 1),   // 右上
        new Vector2(-1, 1),  // 左上
        new Vector2(1, -1),  // 右下
        new Vector2(-1, -1)  // 左下
        };

        bool[] results = new bool[8];
        for (int i = 0; i < directions.Length; i++)
        {
            int nx = x + (int)directions[i].x;
            int ny = y + (int)directions[i].y;

            if (nx >= 0 && nx < mapScr.mapLength && ny >= 0 && ny < mapScr.mapLength)
            {
                results[i] = mapScr.mapArray2D[nx, ny] == bd;
            }
        }
        upWall = results[0];
        downWall = results[1];
        leftWall = results[2];
        rightWall = results[3];
        upRightWall = results[4];
        upLeftWall = results[5];
        downRightWall = results[6];
        downLeftWall = results[7];
        if (x == 0) leftWall = true;
        if (x == mapScr.mapLength - 1) rightWall = true;
        if (y == 0) downWall = true;
        if (y == mapScr.mapLength - 1) upWall = true;

    }
    #endregion
    #region 功能
    private Vector3 _tempPosition;
    private Vector3 _tempScale;
    private LayerMask _wallLayerMask;
    [Tooltip("围墙材质")] public Material wallMat;
    [Tooltip("平台材质")] public Material paltformMat;
    [Tooltip("沙漠材质")] public Material desertMat;
    [Tooltip("雪地材质")] public Material snowMat;
    /// <summary>
    /// Takes mapScr from the global settings, replacing any inspector value, and caches the Wall
    /// layer mask.
    /// </summary>
    void Awake()
    {
        mapScr = GlobalSettings.GamePlaySettings.mapScr;
        _wallLayerMask = LayerMask.GetMask("Wall");

    }
    /// <summary>
    /// Redraws every sprite piece from the current flags; it reads them but never sets them. It
    /// runs SetFacde, SetTop and SetTopSclae in that order. SetTop sets the left and right strips
    /// and the centre top sprite again, so their final state comes from SetTop.
    /// </summary>
    public void SpriteFresh()
    {
        // Receives downWall. With no neighbour below, the brick shows a random middle facade and
        // shadow sprite, and on each side without a neighbour a side facade, side shadow and lower
        // corner. With a neighbour below, every facade, shadow and lower corner piece is hidden.
        void SetFacde(bool bl)
        {
            // The down strip is shown when there is no neighbour below and cleared otherwise.
            SetDownTopSpirtes(!downWall);
            if (!bl)
            {
                int r = UnityEngine.Random.Range(0, SpritePackage.middleFacade.Length);
                facadeRdr.sprite = SpritePackage.middleFacade[r];
                facadeThing.SetActive(true);
                if (!leftWall)
                {
                    facadeThing_left.SetActive(true);
                    facadeRdr_left.sprite = SpritePackage.leftFacade;
                    shadowThing_left.SetActive(true);
                    shadowRdr_left.sprite = SpritePackage.leftShadow;
                    corner4.SetActive(true);
                    SetLeftTopSpirtes(true);

                }
                else
                {
                    facadeRdr_left.sprite = null;
                    facadeThing_left.SetActive(false);
                    shadowRdr_left.sprite = null;
                    shadowThing_left.SetActive(false);
                    SetLeftTopSpirtes(false);
                    corner4.SetActive(false);
                }

                if (!rightWall)
                {
                    facadeThing_right.SetActive(true);
                    facadeRdr_right.sprite = SpritePackage.rightFacade;
                    shadowThing_right.SetActive(true);
                    shadowRdr_right.sprite = SpritePackage.rightShadow;
                    corner3.SetActive(true);
                    SetRightTopSpirtes(true);
                }
                else
                {
                    facadeRdr_right.sprite = null;
                    facadeThing_right.SetActive(false);
                    shadowRdr_right.sprite = null;
                    shadowThing_right.SetActive(false);
                    SetRightTopSpirtes(false);
                    corner3.SetActive(false);

                }
                if (!rightWall && !leftWall && !upWall)
                {
                    topRdr.sprite = SpritePackage.middleTop[0];
                }
                int r2 = UnityEngine.Random.Range(0, SpritePackage.middleShadow.Length);
                shadowRdr.sprite = SpritePackage.middleShadow[r2];
            }
            else
            {

                facadeThing.SetActive(false);
                facadeThing_left.SetActive(false);
                facadeThing_right.SetActive(false);
                shadowThing.SetActive(false);
                shadowThing_left.SetActive(false);
                shadowThing_right.SetActive(false);
                corner3.SetActive(false);
                corner4.SetActive(false);
            }
        }

        // An argument of true means a neighbour on that side, so the strip is cleared and hidden.
        // False shows a random strip from the package.
        void SetLeftTopSpirtes(bool bl)
        {
            if (!bl)
            {
                int r = UnityEngine.Random.Range(0, SpritePackage.leftB.Length);
                topRdr_left.sprite = SpritePackage.leftB[r];
                topThing_left.SetActive(true);
            }
            else
            {
                topRdr_left.sprite = null;
                topThing_left.SetActive(false);
            }
        }

        // Same rule as the left helper, using the rightB sprites.
        void SetRightTopSpirtes(bool bl)
        {
            if (!bl)
            {
                int r = UnityEngine.Random.Range(0, SpritePackage.rightB.Length);
                topRdr_right.sprite = SpritePackage.rightB[r];
                topThing_right.SetActive(true);
            }
            else
            {
                topRdr_right.sprite = null;
                topThing_right.SetActive(false);
            }
        }
        // Shows a random up strip when there is no neighbour above, with corner1 and corner2 on
        // the sides that also have no neighbour. Otherwise it hides the strip and both corners.
        // The four corner sprites are reassigned from the package on every call.
        void SetUpTopSpirtes(bool bl)
        {
            if (!bl)
            {
                int u = UnityEngine.Random.Range(0, SpritePackage.upB.Length);
                topRdr_up.sprite = SpritePackage.upB[u];
                topThing_up.SetActive(true);
                if (!leftWall)
                {
                    corner1.SetActive(true);

                }
                else
                {
                    corner1.SetActive(false);
                }
                if (!rightWall)
                {
                    corner2.SetActive(true);
                }
                else
                {
                    corner2.SetActive(false);
                }
            }
            else
            {
                topRdr_up.sprite = null;
                topThing_up.SetActive(false);

                corner1.SetActive(false);
                corner2.SetActive(false);
            }
            corner1.GetComponent<SpriteRenderer>().sprite = SpritePackage.leftUp;
            corner2.GetComponent<SpriteRenderer>().sprite = SpritePackage.rightUp;
            corner3.GetComponent<SpriteRenderer>().sprite = SpritePackage.rightDown;
            corner4.GetComponent<SpriteRenderer>().sprite = SpritePackage.leftDown;
        }
        // Unlike the other strip helpers, true here shows the strip; SetFacde passes !downWall.
        void SetDownTopSpirtes(bool bl)
        {
            if (bl)
            {
                int r = UnityEngine.Random.Range(0, SpritePackage.downB.Length);
                topRdr_down.sprite = SpritePackage.downB[r];
                topThing_down.SetActive(true);
            }
            else
            {
                topRdr_down.sprite = null;
                topThing_down.SetActive(false);
            }
        }

        // Picks a random middleTop sprite for a fully enclosed brick or one on the map edge, and a
        // random boundaryTop sprite otherwise. It then sets the up, left and right strips from
        // their flags.
        void SetTop()
        {
            if ((leftWall && rightWall && upWall && downWall && downLeftWall && downRightWall && upLeftWall && upRightWall) || mapXY.x == 0 || mapXY.x == mapScr.mapLength - 1 || mapXY.y == 0 || mapXY.y == mapScr.mapLength - 1)
            {
                int r = UnityEngine.Random.Range(0, SpritePackage.middleTop.Length);
                topRdr.sprite = SpritePackage.middleTop[r];
            }
            else
            {
                int r = UnityEngine.Random.Range(0, SpritePackage.boundaryTop.Length);
                topRdr.sprite = SpritePackage.boundaryTop[r];
            }
            SetUpTopSpirtes(upWall);
            SetLeftTopSpirtes(leftWall);
            SetRightTopSpirtes(rightWall);
        }
        // Lays out the pieces for the sixteen combinations of the up, down, right and left flags;
        // the diagonal flags play no part. Each branch sets only the pieces it names, so a piece
        // left out keeps its previous transform.
        void SetTopSclae()
        {
            // With no orthogonal neighbour, all four corners are shown and the centre top is 0.41
            // by 0.41 at height 0.5.
            if (!upWall && !downWall && !rightWall && !leftWall)
            {
                corner1.SetActive(true);
                corner2.SetActive(true);
                corner3.SetActive(true);
                corner4.SetActive(true);
                topThing.transform.localPosition = new Vector3(0, 0.5f, -0.11f);
                topThing.transform.localScale = new Vector3(0.41f, 0.41f, 0.41f);
                facadeThing.transform.localScale = new Vector3(0.41f, 0.5f, 0.5f);
                // Facade and shadow heights follow isPlatform with the same values ColliderCheck
                // applies: facade y 0.146 and shadow y -0.032 for a platform, -0.236 and -0.35
                // otherwise.
                if (!isPlatform)
                {
                    facadeThing.transform.localPosition = new Vector3(0.0f, -0.236f, 0.05f);

                }
                else
                {
                    facadeThing.transform.localPosition = new Vector3(0.0f, 0.146f, 0.05f);
                }
                shadowThing.transform.localScale = new Vector3(0.4f, 0.5f, 0.5f);
                if (!isPlatform)
                {
                    shadowThing.transform.localPosition = new Vector3(0f, -0.35f, 0.1f);

                }
                else
                {
                    shadowThing.transform.localPosition = new Vector3(0, -0.032f, 0.1f);
                }
                shadowThing_left.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
                shadowThing_left.transform.localPosition = new Vector3(-0.9f, -0.35f, 0.1f);
                shadowThing_right.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
                shadowThing_right.transform.localPosition = new Vector3(0.9f, -0.35f, 0.1f);

                topThing_up.transform.localScale = new Vector3(0.4f, 0.5f, 0.5f);
                topThing_up.transform.localPosition = new Vector3(0, 1.4f, -0.12f);
                topThing_down.transform.localScale = new Vector3(0.4f, 0.5f, 0.5f);
                topThing_down.transform.localPosition = new Vector3(0, -0.4f, -0.12f);
                topThing_left.transform.localScale = new Vector3(0.5f, 0.4f, 0.5f);
                topThing_left.transform.localPosition = new Vector3(-0.9f, 0.5f, -0.12f);
                topThing_right.transform.localScale = new Vector3(0.5f, 0.4f, 0.5f);
                topThing_right.transform.localPosition = new Vector3(0.9f, 0.5f, -0.12f);
            }
            else if (!upWall && !downWall && !rightWall && leftWall)
            {
                // With a neighbour on one side only, the centre top widens from 0.41 to 0.46 and
                // shifts 0.05 toward that side: x -0.05 here for the left, and +0.05 in the
                // right-only branch.
                facadeThing.transform.localScale = new Vector3(0.452f, 0.5f, 0.5f);
                if (!isPlatform)
                {
                    facadeThing.transform.localPosition = new Vector3(-0.052f, -0.236f, 0.05f);

                }
                else
                {
                    facadeThing.transform.localPosition = new Vector3(-0.052f, 0.146f, 0.05f);
                }
                shadowThing.transform.localScale = new Vector3(0.45f, 0.5f, 0.5f);
                if (!isPlatform)
                {
                    shadowThing.transform.localPosition = new Vector3(-0.05f, -0.35f, 0.1f);

                }
                else
                {
                    shadowThing.transform.localPosition = new Vector3(-0.05f, -0.032f, 0.1f);
                }
                topThing.transform.localScale = new Vector3(0.46f, 0.41f, 0);
                topThing.transform.localPosition = new Vector3(-0.05f, 0.5f, -0.12f);

                topThing_up.transform.localScale = new Vector3(0.45f, 0.5f, 0.5f);
                topThing_up.transform.localPosition = new Vector3(-0.05f, 1.4f, -0.12f);
                topThing_down.transform.localScale = new Vector3(0.45f, 0.5f, 0.5f);
                topThing_down.transform.localPosition = new Vector3(-0.05f, -0.4f, -0.12f);
                topThing_right.transform.localScale = new Vector3(0.5f, 0.4f, 0.5f);
                topThing_right.transform.localPosition = new Vector3(0.9f, 0.5f, -0.12f);
            }
            else if (!upWall && !downWall && rightWall && !leftWall)
            {
                topThing.transform.localScale = new Vector3(0.46f, 0.41f, 0);
                topThing.transform.localPosition = new Vector3(0.05f, 0.5f, -0.12f);
                facadeThing.transform.localScale = new Vector3(0.452f, 0.5f, 0.5f);
                if (!isPlatform)
                {
                    facadeThing.transform.localPosition = new Vector3(0.052f, -0.236f, 0.05f);

                }
                else
                {
                    facadeThing.transform.localPosition = new Vector3(0.052f, 0.146f, 0.05f);
                }
                shadowThing.transform.localScale = new Vector3(0.45f, 0.5f, 0.5f);
                if (!isPlatform)
                {
                    shadowThing.transform.localPosition = new Vector3(0.05f, -0.35f, 0.1f);

                }
                else
                {
                    shadowThing.transform.localPosition = new Vector3(0.05f, -0.032f, 0.1f);
                }
                topThing_down.transform.localScale = new Vector3(0.45f, 0.5f, 0.5f);
                topThing_down.transform.localPosition = new Vector3(0.05f, -0.4f, -0.12f);
                topThing_up.transform.localScale = new Vector3(0.45f, 0.5f, 0.5f);
                topThing_up.transform.localPosition = new Vector3(0.05f, 1.4f, -0.12f);
                topThing_left.transform.localScale = new Vector3(0.5f, 0.4f, 0.5f);
                topThing_left.transform.localPosition = new Vector3(-0.9f, 0.5f, -0.12f);

            }
            else if (!upWall && !downWall && rightWall && leftWall)
            {
                // With neighbours on both sides, the top spans 0.52 and stays centred.
                topThing.transform.localScale = new Vector3(0.52f, 0.41f, 0);
                topThing.transform.localPosition = new Vector3(0f, 0.5f, -0.12f);

                topThing_up.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
                facadeThing.transform.localScale = new Vector3(0.52f, 0.5f, 0.5f);

                shadowThing.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);

                topThing_down.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);

            }
            else if (!upWall && downWall && !rightWall && !leftWall)
            {
                // A neighbour below lowers the centre top to y 0.45 with height 0.46. A neighbour
                // above, in the later branches, moves it to 0.55, and both together keep 0.5 with
                // height 0.51.
                topThing.transform.localScale = new Vector3(0.41f, 0.46f, 0);
                topThing.transform.localPosition = new Vector3(0f, 0.45f, -0.12f);

                topThing_left.transform.localScale = new Vector3(0.5f, 0.45f, 0.5f);
                topThing_left.transform.localPosition = new Vector3(-0.9f, 0.45f, -0.12f);
                topThing_right.transform.localScale = new Vector3(0.5f, 0.45f, 0.5f);
                topThing_right.transform.localPosition = new Vector3(0.9f, 0.45f, -0.12f);
                topThing_up.transform.localScale = new Vector3(0.4f, 0.5f, 0.5f);
                topThing_up.transform.localPosition = new Vector3(0, 1.4f, -0.12f);
            }
            else if (!upWall && downWall && !rightWall && leftWall)
            {
                topThing.transform.localScale = new Vector3(0.46f, 0.46f, 0);
                topThing.transform.localPosition = new Vector3(-0.05f, 0.45f, -0.12f);

                topThing_up.transform.localScale = new Vector3(0.45f, 0.5f, 0.5f);
                topThing_up.transform.localPosition = new Vector3(-0.05f, 1.4f, -0.12f);
                topThing_left.transform.localScale = new Vector3(0.5f, 0.45f, 0.5f);
                topThing_left.transform.localPosition = new Vector3(-0.9f, 0.45f, -0.12f);
                topThing_right.transform.localScale = new Vector3(0.5f, 0.45f, 0.5f);
                topThing_right.transform.localPosition = new Vector3(0.9f, 0.45f, -0.12f);
            }
            else if (!upWall && downWall && rightWall && !leftWall)
            {
                topThing.transform.localScale = new Vector3(0.46f, 0.46f, 0);
                topThing.transform.localPosition = new Vector3(0.05f, 0.45f, -0.12f);

                topThing_up.transform.localScale = new Vector3(0.45f, 0.5f, 0.5f);
                topThing_up.transform.localPosition = new Vector3(0.05f, 1.4f, -0.12f);
                topThing_left.transform.localScale = new Vector3(0.5f, 0.45f, 0.5f);
                topThing_left.transform.localPosition = new Vector3(-0.9f, 0.45f, -0.12f);

                topThing_right.transform.localScale = new Vector3(0.5f, 0.45f, 0.5f);
                topThing_right.transform.localPosition = new Vector3(0.9f, 0.45f, -0.12f);

            }
            else if (!upWall && downWall && rightWall && leftWall)
            {
                topThing.transform.localScale = new Vector3(0.52f, 0.46f, 0f);
                topThing.transform.localPosition = new Vector3(0, 0.45f, -0.12f);

                topThing_up.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
                topThing_left.transform.localScale = new Vector3(0.5f, 0.45f, 0.5f);
                topThing_left.transform.localPosition = new Vector3(-0.9f, 0.45f, -0.12f);
                topThing_right.transform.localScale = new Vector3(0.5f, 0.45f, 0.5f);
                topThing_right.transform.localPosition = new Vector3(0.9f, 0.45f, -0.12f);
            }
            else if (upWall && !downWall && !rightWall && !leftWall)
            {
                topThing.transform.localScale = new Vector3(0.41f, 0.46f, 0);
                topThing.transform.localPosition = new Vector3(0, 0.55f, -0.12f);
                facadeThing.transform.localScale = new Vector3(0.42f, 0.5f, 0.5f);
                if (!isPlatform)
                {
                    facadeThing.transform.localPosition = new Vector3(0.0f, -0.236f, 0.05f);
                }
                else
                {
                    facadeThing.transform.localPosition = new Vector3(0.0f, 0.146f, 0.05f);
                }
                shadowThing.transform.localScale = new Vector3(0.4f, 0.5f, 0.5f);
                if (!isPlatform)
                {
                    shadowThing.transform.localPosition = new Vector3(0f, -0.35f, 0.1f);

                }
                else
                {
                    shadowThing.transform.localPosition = new Vector3(0, -0.032f, 0.1f);
                }

                shadowThing_left.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
                shadowThing_left.transform.localPosition = new Vector3(-0.9f, -0.35f, 0.1f);
                shadowThing_right.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
                shadowThing_right.transform.localPosition = new Vector3(0.9f, -0.35f, 0.1f);

                topThing_down.transform.localScale = new Vector3(0.4f, 0.5f, 0.5f);
                topThing_down.transform.localPosition = new Vector3(0, -0.4f, -0.12f);
                topThing_left.transform.localScale = new Vector3(0.5f, 0.45f, 0.5f);
                topThing_left.transform.localPosition = new Vector3(-0.9f, 0.55f, -0.12f);
                topThing_right.transform.localScale = new Vector3(0.5f, 0.45f, 0.5f);
                topThing_right.transform.localPosition = new Vector3(0.9f, 0.55f, -0.12f);
            }
            else if (upWall && !downWall && !rightWall && leftWall)
            {
                topThing.transform.localScale = new Vector3(0.46f, 0.46f, 0);
                topThing.transform.localPosition = new Vector3(-0.05f, 0.55f, -0.12f);

                facadeThing.transform.localScale = new Vector3(0.452f, 0.5f, 0.5f);
                if (!isPlatform)
                {
                    facadeThing.transform.localPosition = new Vector3(-0.052f, -0.236f, 0.05f);
                }
                else
                {
                    facadeThing.transform.localPosition = new Vector3(-0.052f, 0.146f, 0.05f);
                }
                shadowThing.transform.localScale = new Vector3(0.45f, 0.5f, 0.5f);
                if (!isPlatform)
                {
                    shadowThing.transform.localPosition = new Vector3(-0.05f, -0.35f, 0.1f);
                }
                else
                {

                    shadowThing.transform.localPosition = new Vector3(-0.05f, -0.032f, 0.1f);

                }

                topThing_left.transform.localScale = new Vector3(0.5f, 0.45f, 0.5f);
                topThing_left.transform.localPosition = new Vector3(-0.9f, 0.55f, -0.12f);
                topThing_right.transform.localScale = new Vector3(0.5f, 0.45f, 0.5f);
                topThing_right.transform.localPosition = new Vector3(0.9f, 0.55f, -0.12f);
                topThing_down.transform.localScale = new Vector3(0.45f, 0.5f, 0.5f);
                topThing_down.transform.localPosition = new Vector3(-0.05f, -0.4f, -0.12f);

            }
            else if (upWall && !downWall && rightWall && !leftWall)
            {
                topThing.transform.localScale = new Vector3(0.46f, 0.46f, 0);
                topThing.transform.localPosition = new Vector3(0.05f, 0.55f, -0.12f);

                topThing_up.transform.localScale = new Vector3(0.45f, 0.5f, 0.5f);
                topThing_up.transform.localPosition = new Vector3(0.05f, 1.4f, -0.12f);
                facadeThing.transform.localScale = new Vector3(0.452f, 0.5f, 0.5f);
                if (!isPlatform)
                {
                    facadeThing.transform.localPosition = new Vector3(0.052f, -0.236f, 0.05f);
                }
                else
                {
                    facadeThing.transform.localPosition = new Vector3(0.052f, 0.146f, 0.05f);
                }
                shadowThing.transform.localScale = new Vector3(0.45f, 0.5f, 0.5f);
                if (!isPlatform)
                {
                    shadowThing.transform.localPosition = new Vector3(0.05f, -0.35f, 0.1f);

                }
                else
                {
                    shadowThing.transform.localPosition = new Vector3(0.05f, -0.032f, 0.1f);
                }
                topThing_down.transform.localScale = new Vector3(0.45f, 0.5f, 0.5f);
                topThing_down.transform.localPosition = new Vector3(0.05f, -0.4f, -0.12f);
                topThing_left.transform.localScale = new Vector3(0.5f, 0.45f, 0.5f);
                topThing_left.transform.localPosition = new Vector3(-0.9f, 0.55f, -0.12f);
                topThing_right.transform.localScale = new Vector3(0.5f, 0.45f, 0.5f);
                topThing_right.transform.localPosition = new Vector3(0.9f, 0.55f, -0.12f);


            }
            else if (upWall && !downWall && rightWall && leftWall)
            {
                topThing.transform.localScale = new Vector3(0.52f, 0.46f, -0.1f);
                topThing.transform.localPosition = new Vector3(0f, 0.55f, -0.12f);

                facadeThing.transform.localScale = new Vector3(0.52f, 0.5f, 0.5f);

                shadowThing.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);

                topThing_down.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);

                topThing_left.transform.localScale = new Vector3(0.5f, 0.45f, 0.5f);
                topThing_left.transform.localPosition = new Vector3(-0.9f, 0.55f, -0.12f);
                topThing_right.transform.localScale = new Vector3(0.5f, 0.45f, 0.5f);
                topThing_right.transform.localPosition = new Vector3(0.9f, 0.55f, -0.12f);


            }
            else if (upWall && downWall && !rightWall && !leftWall)
            {
                topThing.transform.localScale = new Vector3(0.41f, 0.51f, 0.0f);
                topThing.transform.localPosition = new Vector3(0, 0.5f, -0.12f);

                topThing_left.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
                topThing_left.transform.localPosition = new Vector3(-0.9f, 0.5f, -0.12f);
                topThing_right.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
                topThing_right.transform.localPosition = new Vector3(0.9f, 0.5f, -0.12f);
            }
            else if (upWall && downWall && !rightWall && leftWall)
            {
                topThing.transform.localScale = new Vector3(0.52f, 0.51f, -0.1f);
                topThing.transform.localPosition = new Vector3(-0.05f, 0.5f, -0.12f);

                topThing_left.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
                topThing_left.transform.localPosition = new Vector3(-0.9f, 0.5f, -0.12f);
                topThing_right.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
                topThing_right.transform.localPosition = new Vector3(0.9f, 0.5f, -0.12f);
            }
            else if (upWall && downWall && rightWall && !leftWall)
            {
                topThing.transform.localScale = new Vector3(0.5f, 0.51f, 0f);
                topThing.transform.localPosition = new Vector3(0.05f, 0.5f, -0.014f);

                topThing_left.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
                topThing_left.transform.localPosition = new Vector3(-0.9f, 0.5f, -0.12f);
                topThing_right.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
                topThing_right.transform.localPosition = new Vector3(0.9f, 0.5f, -0.12f);

            }
            else if (upWall && downWall && rightWall && leftWall)
            {
                topThing.transform.localScale = new Vector3(0.52f, 0.51f, 0.51f);

                topThing_left.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
                topThing_left.transform.localPosition = new Vector3(-0.9f, 0.5f, -0.12f);
                topThing_right.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
                topThing_right.transform.localPosition = new Vector3(0.9f, 0.5f, -0.12f);
            }
            // The scale is read before rotating so it can be swapped below.
            Vector3 tempV3 = topThing.transform.localScale;
            if (GlobalSettings.GamePlaySettings.mapScr.mapPlan == "skybridge")
            {

                // On the skybridge plan the top turns by a random multiple of 90 degrees. For 90
                // and 270 the x and y scales swap so the piece covers the same area, so (0.46,
                // 0.41) becomes (0.41, 0.46).
                int r = UnityEngine.Random.Range(0, 4);
                topThing.transform.localEulerAngles = new Vector3(0, 0, r * 90);
                if (r == 1 || r == 3)
                {
                    topThing.transform.localScale = new Vector3(tempV3.y, tempV3.x, tempV3.z);

                }
            }
            else
            {
                // Every other plan sets zero rotation and keeps the scale laid out above.
                topThing.transform.localEulerAngles = Vector3.zero;
                topThing.transform.localScale = new Vector3(tempV3.x, tempV3.y, tempV3.z);
            }
        }
        SetFacde(downWall);
        SetTop();
        SetTopSclae();
    }
    /// <summary>
    /// Restores the saved states through objServer. The platform destroy path calls this before
    /// BrickSet.
    /// </summary>
    public void Reset()
    {
        objServer.RestoreStates();
    }
    /// <summary>
    /// Returns the brick to a fresh state. All flags are cleared, canBeDestroy is set back to true,
    /// and the centre, top-strip, corner and underside objects are hidden, each guarded against an
    /// unassigned reference. Sprites, the side facade and shadow objects and the map arrays are
    /// left as they are.
    /// </summary>
    public void FullReset()
    {
        isPlatform = false;
        onPlatform = false;
        hide = false;
        isOp = false;
        isCol = false;
        canBeDestroy = true;

        leftWall = false;
        rightWall = false;
        upWall = false;
        downWall = false;
        upLeftWall = false;
        downLeftWall = false;
        downRightWall = false;
        upRightWall = false;

        if (topThing != null) topThing.SetActive(false);
        if (facadeThing != null) facadeThing.SetActive(false);
        if (shadowThing != null) shadowThing.SetActive(false);
        if (topThing_left != null) topThing_left.SetActive(false);
        if (topThing_right != null) topThing_right.SetActive(false);
        if (topThing_up != null) topThing_up.SetActive(false);
        if (topThing_down != null) topThing_down.SetActive(false);
        if (corner1 != null) corner1.SetActive(false);
        if (corner2 != null) corner2.SetActive(false);
        if (corner3 != null) corner3.SetActive(false);
        if (corner4 != null) corner4.SetActive(false);

        if (downThing != null) downThing.SetActive(false);

    }
    #endregion
    #region 内联寻路逻辑
    /// <summary>
    /// Sets hide, then calls mapScr.UpdateFree with true at ten points around the brick, reruns
    /// CheckNarrowNode and recomputes the fog mask. With cellWidth 1 at (3,4) the points are (3,4),
    /// (3,5), (3,4.5), (3.5,4), (3.5,4.5), (3.5,5), (2.5,4), (2.5,4.5), (4,4) and (4,4.5).
    /// </summary>
    void GridOpen()
    {
        bool tempB = false;
        hide = true;

        // tempB is false, so every call here passes true; GridClose uses the same ten points with
        // false.
        mapScr.UpdateFree(new Vector2(transform.position.x, transform.position.y), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x, transform.position.y + mapScr.cellWidth), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x, transform.position.y + mapScr.cellWidth / 2), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x + mapScr.cellWidth / 2, transform.position.y), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x + mapScr.cellWidth / 2, transform.position.y + mapScr.cellWidth / 2), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x + mapScr.cellWidth / 2, transform.position.y + mapScr.cellWidth), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x - mapScr.cellWidth / 2, transform.position.y), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x - mapScr.cellWidth / 2, transform.position.y + mapScr.cellWidth / 2), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x + mapScr.cellWidth, transform.position.y), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x + mapScr.cellWidth, transform.position.y + mapScr.cellWidth / 2), !tempB);
        mapScr.CheckNarrowNode();
        Debug.Log("重新计算战争迷雾");
        mapScr.UpdateFullFogMask();
    }

    /// <summary>
    /// Counterpart of GridOpen, reached through Invoke from ColliderCheck half a second after a
    /// wall becomes solid. It passes false at the same ten points and reruns CheckNarrowNode, but
    /// does not update the fog.
    /// </summary>
    void GridClose()
    {
        // 双重检查：如果隐藏了（hide == true）或者物体已经被禁用了（SetActive false），取消闭合操作
        if (hide || !gameObject.activeSelf) return;

        bool tempB = true;

        mapScr.UpdateFree(new Vector2(transform.position.x, transform.position.y), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x, transform.position.y + mapScr.cellWidth), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x, transform.position.y + mapScr.cellWidth / 2), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x + mapScr.cellWidth / 2, transform.position.y), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x + mapScr.cellWidth / 2, transform.position.y + mapScr.cellWidth / 2), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x + mapScr.cellWidth / 2, transform.position.y + mapScr.cellWidth), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x - mapScr.cellWidth / 2, transform.position.y), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x - mapScr.cellWidth / 2, transform.position.y + mapScr.cellWidth / 2), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x + mapScr.cellWidth, transform.position.y), !tempB);
        mapScr.UpdateFree(new Vector2(transform.position.x + mapScr.cellWidth, transform.position.y + mapScr.cellWidth / 2), !tempB);
        mapScr.CheckNarrowNode();
    }
    #endregion
    #region 判定碰撞
    /// <summary>
    /// Decides from the neighbour flags whether the brick blocks, then applies the platform or wall
    /// look: facade heights, depth offset, material and sorting layer, and finally the underside
    /// piece. Run it only after a proximity check, because it only reads the flags.
    /// </summary>
    public void ColliderCheck()
    {
        // Each flag sets one bit: up 1, down 2, right 4, left 8, down-left 16, down-right 32,
        // up-left 64, up-right 128. Only all eight together give 255, and then the brick gets no
        // collider and hides its facade and shadow. Any open side keeps them, for example 254 when
        // only up is missing.
        bool icheck = ((upWall ? 1 : 0) | (downWall ? 2 : 0) | (rightWall ? 4 : 0) | (leftWall ? 8 : 0) |
                  (downLeftWall ? 16 : 0) | (downRightWall ? 32 : 0) | (upLeftWall ? 64 : 0) | (upRightWall ? 128 : 0)) == 255;
        GetComponent<Collider2D>().enabled = !icheck;
        isCol = !icheck;
        facadeThing.SetActive(!icheck);
        shadowThing.SetActive(!icheck);
        // The path grid is closed only for a visible, active, non-platform brick, after a 0.5
        // second delay. GridClose checks hide and activeSelf again when it fires.
        if (!icheck && !hide && !isPlatform && gameObject.activeSelf)
        {
            Invoke("GridClose", 0.5f);
        }
        // A platform never keeps a collider (nor closes the grid above) and is drawn on the
        // BaseGround layer, whatever the mask result above.
        if (isPlatform)
        {
            //抬升列     
            GetComponent<Collider2D>().enabled = false;
            // A platform cell whose function value is 7 hides the whole brick. Any other platform
            // is activated and raised.
            if (mapScr.mapArray2DFunc[(int)mapXY.x, (int)mapXY.y] == 7)
            {
                gameObject.SetActive(false);
            }
            else
            {
                gameObject.SetActive(true);
                // The raise changes only y and keeps each piece's x and z from the layout.
                facadeThing.transform.localPosition = new Vector3(facadeThing.transform.localPosition.x, 0.146f, facadeThing.transform.localPosition.z);
                facadeThing_left.transform.localPosition = new Vector3(facadeThing_left.transform.localPosition.x, 0.146f, facadeThing_left.transform.localPosition.z);
                facadeThing_right.transform.localPosition = new Vector3(facadeThing_right.transform.localPosition.x, 0.146f, facadeThing_right.transform.localPosition.z);
                shadowThing.transform.localPosition = new Vector3(shadowThing.transform.localPosition.x, -0.032f, shadowThing.transform.localPosition.z);
                shadowThing_left.transform.localPosition = new Vector3(shadowThing_left.transform.localPosition.x, -0.032f, shadowThing_left.transform.localPosition.z);
                shadowThing_right.transform.localPosition = new Vector3(shadowThing_right.transform.localPosition.x, -0.032f, shadowThing_right.transform.localPosition.z);
                // FreshZ applies the depth offset: 20 for a platform, against -1.5 for a wall
                // below.
                blockSrc.offsetDepth = 20;
                blockSrc.FreshZ();
                // Platforms use paltformMat on the cave plan and wallMat elsewhere, applied to the
                // five top renderers and the four corners.
                Material trgMat = wallMat;
                if (GlobalSettings.GamePlaySettings.mapScr.mapPlan == "cave")
                {
                    trgMat = paltformMat;
                }
                else trgMat = wallMat;
                topRdr.material = trgMat;
                topRdr_left.material = trgMat;
                topRdr_right.material = trgMat;
                topRdr_up.material = trgMat;
                topRdr_down.material = trgMat;
                corner1.GetComponent<Renderer>().material = trgMat;
                corner2.GetComponent<Renderer>().material = trgMat;
                corner3.GetComponent<Renderer>().material = trgMat;
                corner4.GetComponent<Renderer>().material = trgMat;
            }

            // The layer switch runs even when the brick was just deactivated above.
            topRdr.sortingLayerName = "BaseGround";
            topRdr_left.sortingLayerName = "BaseGround";
            topRdr_right.sortingLayerName = "BaseGround";
            topRdr_up.sortingLayerName = "BaseGround";
            topRdr_down.sortingLayerName = "BaseGround";

            facadeRdr.sortingLayerName = "BaseGround";
            facadeRdr_left.sortingLayerName = "BaseGround";
            facadeRdr_right.sortingLayerName = "BaseGround";


            shadowRdr.sortingLayerName = "BaseGround";
            shadowRdr_left.sortingLayerName = "BaseGround";
            shadowRdr_right.sortingLayerName = "BaseGround";
        }
        else
        {
            //正常墙
            facadeThing.transform.localPosition = new Vector3(facadeThing.transform.localPosition.x, -0.236f, facadeThing.transform.localPosition.z);
            facadeThing_left.transform.localPosition = new Vector3(facadeThing_left.transform.localPosition.x, -0.236f, facadeThing_left.transform.localPosition.z);
            facadeThing_right.transform.localPosition = new Vector3(facadeThing_right.transform.localPosition.x, -0.236f, facadeThing_right.transform.localPosition.z);
            shadowThing.transform.localPosition = new Vector3(shadowThing.transform.localPosition.x, -0.35f, shadowThing.transform.localPosition.z);
            shadowThing_left.transform.localPosition = new Vector3(shadowThing_left.transform.localPosition.x, -0.35f, shadowThing_left.transform.localPosition.z);
            shadowThing_right.transform.localPosition = new Vector3(shadowThing_right.transform.localPosition.x, -0.35f, shadowThing_right.transform.localPosition.z);
            blockSrc.offsetDepth = -1.5f;
            blockSrc.FreshZ();
            Material trgMat=wallMat;
            // Walls pick a material by plan name: desertMat for goldendesert, snowMat for snowcity
            // and wallMat otherwise.
            switch (GlobalSettings.GamePlaySettings.mapScr.mapPlan)
            {
                case "goldendesert":
                    trgMat = desertMat;
                    break;
                case "snowcity":
                    trgMat = snowMat;
                    break;
                default:
                    trgMat = wallMat;
                    break;
            }
            topRdr.material = trgMat;
            topRdr_left.material = trgMat;
            topRdr_right.material = trgMat;
            topRdr_up.material = trgMat;
            topRdr_down.material = trgMat;
            corner1.GetComponent<Renderer>().material = trgMat;
            corner2.GetComponent<Renderer>().material = trgMat;
            corner3.GetComponent<Renderer>().material = trgMat;
            corner4.GetComponent<Renderer>().material = trgMat;
            topRdr.sortingLayerName = "Default";
            topRdr_left.sortingLayerName = "Default";
            topRdr_right.sortingLayerName = "Default";
            topRdr_up.sortingLayerName = "Default";
            topRdr_down.sortingLayerName = "Default";

            facadeRdr.sortingLayerName = "Default";
            facadeRdr_left.sortingLayerName = "Default";
            facadeRdr_right.sortingLayerName = "Default";


            shadowRdr.sortingLayerName = "Default";
            shadowRdr_left.sortingLayerName = "Default";
            shadowRdr_right.sortingLayerName = "Default";
        }
        // The underside piece appears only for a colliding brick with x and y from 2 to mapLength
        // - 2. Edge bricks and bricks without a collider hide it.
        if (isCol && mapXY.y > 1 && mapXY.y < GlobalSettings.GamePlaySettings.mapScr.mapLength - 1 && mapXY.x > 1 && mapXY.x < GlobalSettings.GamePlaySettings.mapScr.mapLength - 1)
        {
            downThing.SetActive(true);
            string mapPlan = GlobalSettings.GamePlaySettings.mapScr.mapPlan;
            downScr.ApplyStyle(mapPlan);
        }
        else downThing.SetActive(false);
    }
    #endregion
}
