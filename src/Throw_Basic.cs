/*
 * Simulates a thrown or dropped object in a top-down view. The root moves on the XY plane while a
 * child visual is lifted by a simulated height, and z is derived from y and height for depth.
 * OnEnable, or Initialized for explicit values, randomises height and speeds from stored
 * templates. Update then handles lifetime fading, UpdateMotion and the spawn scale pop. On each
 * landing, HandleLanding chooses between bouncing, stopping on shallow water, sinking through a
 * ground pit or recycling, based on dropDeep and the chapter's fall and water flags.
 */
using System;
using UnityEngine;

//===== 物理掷出控制器 =====
public class Throw_Basic : MonoBehaviour
{
    // 水面特效
    public GameObject waterVFX;
    public bool isPlacedWaterFx = false;

    [Header("物理模拟")]
    public GameObject transObj;
    public bool active = true;                  // 是否可用状态

    [Header("深渊保护")]
    [Tooltip("开启后绝不掉入深渊/水面，且碰到深渊会往陆地反弹，防止奖励拿不到")]
    public bool dropDeep = true;
    [Tooltip("掉入深渊的最大下落深度，超过该距离自动回收")]
    public float maxFallDepth = 10f;
    // Ground drag
    public float groundDrag;

    // Height: initial value (vertical displacement above ground, positive)
    public float height;
    public float simuG;            // Effective gravitational acceleration
    public float heightVelocity;       // Initial vertical velocity (positive = upward)

    // XY velocity: initial plane velocity
    public Vector2 XVelocity;
    // Angular velocity: initial spin speed (degrees/sec)
    public float rotateVelocity;
    public bool randomRotate;          // Whether to randomize rotation direction

    // Random ranges (multiplied by initial values at Initialized)
    [Header("随机范围")]
    public Vector2 heightRandomRange = new Vector2(0.8f, 1.25f);
    public Vector2 forceRandomRange = new Vector2(0.8f, 1.2f);

    /// <summary>
    /// Range for the per-bounce damping factor. Vertical speed is reversed and scaled by a random
    /// value in [k.x, k.y], and planar and spin speed are scaled by the same value.
    /// </summary>
    public Vector2 k;                  // Vertical rebound damping factor range
    /// <summary>
    /// Once vertical speed drops below this on the ground, all motion is zeroed.
    /// </summary>
    public float stopV;                // Residual velocity threshold below which motion stops

    // Visual element scaling bounce effect
    [Header("特效")]
    public bool enableSpawnScaleEffect = false;
    public float scaleOvershoot = 1.2f;
    public float effectDuration = 0.3f;
    public AnimationCurve scaleCurve;

    private DropItemController _dropItemController;
    private Collider2D[] _circleOverlapResults = new Collider2D[1];
    private int _origSortingLayerID;
    private int _origSortingOrder;

    [Header("深度与表现")]
    public SpriteRenderer sprite_render;
    public SpriteRenderer[] sprite_renders;
    public float offsetDepth;

    [Header("生命周期")]
    public float lifeTime;
    public bool fadeOut;
    public AudioClip[] dropAudio;

    private Transform _myTrans;
    private Transform _visualTrans;
    private RecyclableObject _recyclableObject;
    private FxLifeTime _fxLife;

    private RendererData[] _renderers;
    private float _lifeTimeNow;
    private float _scaleTimer;
    private bool _isScaling;
    private bool _isCollide;

    // Pause state caching
    private bool _wasPaused;
    /// <summary>
    /// Inspector values captured in Awake. Each OnEnable re-randomises from these, so pooled reuse
    /// never compounds earlier multipliers.
    /// </summary>
    private float _tmplHeight;
    private float _tmplHVel;
    private float _tmplRotV;
    private Vector2 _tmplXVel;

    private bool _cachedCanFall;
    private bool _deepWater;
    private bool _cachedIsWaterGround;

    /// <summary>
    /// Bounce sounds left for the current use. _dropAudioPlayTime holds the authored count that
    /// OnEnable restores.
    /// </summary>
    public int dropAudioPlayTime = 3;
    public int _dropAudioPlayTime;

    private struct RendererData
    {
        public SpriteRenderer renderer;
        public Vector3 initialScale;
        public Color originalColor;
    }

    void Awake()
    {
        _myTrans = transform;
        _visualTrans = transObj.transform;
        _recyclableObject = GetComponent<RecyclableObject>();
        _fxLife = GetComponent<FxLifeTime>();
        _dropAudioPlayTime = dropAudioPlayTime;
        _tmplHeight = height;
        _tmplHVel = heightVelocity;
        _tmplXVel = XVelocity;
        _tmplRotV = rotateVelocity;
        // Sized for sprite_render plus every slot of sprite_renders. Null slots are skipped, so
        // trailing entries keep a null renderer, which the later loops check for.
        int totalCount = (sprite_renders?.Length ?? 0) + (sprite_render != null ? 1 : 0);
        _renderers = new RendererData[totalCount];

        int index = 0;
        if (sprite_render != null)
        {
            _renderers[index++] = CreateRendererData(sprite_render);
        }
        if (sprite_renders != null)
        {
            foreach (var r in sprite_renders)
            {
                if (r != null)
                    _renderers[index++] = CreateRendererData(r);
            }
        }
        _dropItemController = GetComponent<DropItemController>();
        if (sprite_render != null)
        {
            // Saved so RestoreVisual can undo the switch to the ground layer made while sinking
            // into a pit.
            _origSortingLayerID = sprite_render.sortingLayerID;
            _origSortingOrder = sprite_render.sortingOrder;
        }
    }

    //重置与沉入地表后恢复层级
    public void RestoreVisual()
    {
        if (sprite_render != null)
        {
            sprite_render.sortingLayerID = _origSortingLayerID;
            sprite_render.sortingOrder = _origSortingOrder;
        }
        if (_fxLife != null)
        {
            if (_fxLife.trail != null) _fxLife.trail.SetActive(true);
            if (_fxLife.lightObj != null) _fxLife.lightObj.SetActive(true);
        }
    }

    private RendererData CreateRendererData(SpriteRenderer sr)
    {
        return new RendererData
        {
            renderer = sr,
            initialScale = sr.transform.localScale,
            originalColor = sr.color
        };
    }

    // =========================================================
    // 外部直接传入物理参数进行初始化
    //   高度与速度各乘以一次范围内的随机倍率
    // =========================================================
    public void Initialized(float directionZ, float h, float vy, Vector2 vx)
    {
        // 初始随机值：在指定范围内随机取一次
        float heightMul = UnityEngine.Random.Range(heightRandomRange.x, heightRandomRange.y);
        // One random factor scales vertical, planar and spin speed alike; for example vy 10 with
        // forceMul 1.1 gives 11. Spin comes from the template, not an argument, with a random sign
        // when randomRotate is set.
        float forceMul = UnityEngine.Random.Range(forceRandomRange.x, forceRandomRange.y);

        // 设置朝向（视觉方向角）
        _myTrans.rotation = Quaternion.Euler(0f, 0f, directionZ);

        // 将随机基础值应用到物理参数
        height = h * heightMul;
        heightVelocity = vy * forceMul;
        XVelocity = vx * forceMul;
        rotateVelocity = (randomRotate ?
            (UnityEngine.Random.value < 0.5f ? -_tmplRotV : _tmplRotV) : _tmplRotV)
            * forceMul;

        // 初始化位置深度
        UpdatePositionAndDepth();
    }

    void OnEnable()
    {
        
        
        if (_dropItemController != null)
        {
            _dropItemController.enabled = true;
        }
        isPlacedWaterFx = false;
        RestoreVisual();

        // If any link in the chain is null, the three cached flags keep the values from the
        // previous use.
        var chapterData = GlobalSettings.GamePlaySettings.gameProgressScr?.mapCreator?.chapterData;
        if (chapterData != null)
        {
            _cachedCanFall = chapterData.canThingsFall;
            _deepWater = chapterData.deepWater;
            _cachedIsWaterGround = chapterData.isWaterGround;
        }

        // 初始化随机值（与 Initialized 共用相同逻辑）
        float heightMul = UnityEngine.Random.Range(heightRandomRange.x, heightRandomRange.y);
        float forceMul = UnityEngine.Random.Range(forceRandomRange.x, forceRandomRange.y);
        height = _tmplHeight * heightMul;
        heightVelocity = _tmplHVel * forceMul;
        XVelocity = _tmplXVel * forceMul;
        rotateVelocity = (randomRotate ?
            (UnityEngine.Random.value < 0.5f ? -_tmplRotV : _tmplRotV) : _tmplRotV)
            * forceMul;

        dropAudioPlayTime = _dropAudioPlayTime;
        _lifeTimeNow = lifeTime;
        active = true;
        _isCollide = false;
        _wasPaused = false;

        // Undoes the colour, scale and visibility changes left by an earlier fade-out.
        for (int i = 0; i < _renderers.Length; i++)
        {
            var data = _renderers[i];
            if (data.renderer != null)
            {
                data.renderer.color = data.originalColor;
                data.renderer.transform.localScale = data.initialScale;
                data.renderer.enabled = true;
            }
        }

        if (enableSpawnScaleEffect)
        {
            _isScaling = true;
            _scaleTimer = 0f;
        }

        UpdatePositionAndDepth();
    }

    void Update()
    {
        // While paused the whole simulation, lifetime included, is skipped. HandlePause and
        // ResumePause only toggle _wasPaused.
        if (GlobalSettings.GamePlaySettings.isPause)
        {
            HandlePause();
            return;
        }
        if (_wasPaused)
        {
            ResumePause();
        }

        // 不可用时不再更新
        if (!active)
            return;

        float dt = Time.deltaTime;

        // Handle lifetime
        if (lifeTime > 0)
        {
            _lifeTimeNow -= dt;
            if (_lifeTimeNow <= 0)
            {
                SafeDestroy();
                return;
            }

            if (fadeOut && _lifeTimeNow <= 1.0f)
            {
                // In the last second alpha equals the remaining time, so with 0.25 s left the
                // sprites show a quarter of their original alpha.
                float alpha = _lifeTimeNow;
                for (int i = 0; i < _renderers.Length; i++)
                {
                    if (_renderers[i].renderer == null)
                        continue;
                    Color c = _renderers[i].originalColor;
                    c.a *= alpha;
                    _renderers[i].renderer.color = c;
                }
            }
        }

        // Handle core physics simulation
        UpdateMotion(dt);
        // Handle visual element scaling effect
        if (_isScaling && enableSpawnScaleEffect)
        {
            UpdateScaleEffect(dt);
        }
    }

    private void UpdateMotion(float dt)
    {
        Vector3 currentPos = _myTrans.position;

        // Vertical motion
        if (height + heightVelocity * dt > 0)
        {
            height += heightVelocity * dt;
            heightVelocity -= simuG * dt* 1.5f;
        }
        else //on ground
        {
            HandleLanding(dt);
        }

        // Horizontal displacement simulation
        if (XVelocity.sqrMagnitude > 0.001f)
        {
            // Drag applies in the air too. It divides velocity by 1 + groundDrag*dt each frame, so
            // drag 2 at 60 fps divides by about 1.033.
            XVelocity /= 1 + groundDrag * dt;
            Vector3 moveVector = (Vector3)XVelocity * dt;

            // Only the first wall contact per enable reverses and halves the planar velocity.
            // After that, walls are no longer probed. The probe is a 0.3 radius circle at the next
            // position.
            if (!_isCollide && PodsColliderCheck(currentPos + moveVector, 0.3f))
            {
                XVelocity *= -0.5f;
                _isCollide = true;
                moveVector = (Vector3)XVelocity * dt;
            }

            currentPos.x += moveVector.x;
            currentPos.y += moveVector.y;
        }
        // Same depth formula as UpdatePositionAndDepth: y plus offsetDepth, minus a tenth of the
        // height.
        currentPos.z = currentPos.y + offsetDepth - height * 0.1f;
        _myTrans.position = currentPos;
        _visualTrans.localPosition = new Vector3(0, height, 0);

        // Rotation angular velocity
        if (rotateVelocity != 0)
        {
            _visualTrans.Rotate(0, 0, rotateVelocity * dt);
        }

        // System stop determination
        if (Mathf.Abs(heightVelocity) < stopV &&
            XVelocity.sqrMagnitude < 0.001f &&
            height <= 0)
        {
            height = 0;
            heightVelocity = 0;
            XVelocity = Vector2.zero;
            rotateVelocity = 0;
        }
    }

    private void HandleLanding(float dt)
    {
        // 未开启深渊保护时：碰到深渊水平速度反向，并弹起
        if (!dropDeep)
        {
            // Without pit protection, landing on a pit point only reverses the planar speed and
            // cuts it to 80%, and then the object bounces normally.
            if (CheckFivePointsForWater(_myTrans.position))
            {
                XVelocity = -XVelocity * 0.8f;
            }
            SimuBounce();
            return;
        }

        bool isWater = CheckFivePointsForWater(_myTrans.position);

        // 深渊保护：不可掉落 & 非水地  -> 碰到深渊直接反弹，绝不掉落
        if ((!_cachedCanFall && !_cachedIsWaterGround) || !isWater)
        {
            SimuBounce();
            return;
        }

        // 以下均为「可掉落 或 碰到水」的情况
        if (isWater)
        {
            // 不可掉落：立即停止物理模拟
            if (!_cachedCanFall)
            {
                height = 0;
                heightVelocity = 0;
                XVelocity = Vector2.zero;
                rotateVelocity = 0;
            }

            if (_cachedIsWaterGround)
            {
                // 水面产生水花
                if (waterVFX && !isPlacedWaterFx)
                {
                    GameObject wd = ObjectPoolManager.Instance.GetObject(waterVFX, _myTrans.position, Quaternion.identity);
                    if (GlobalSettings.GamePlaySettings.mapScr.VFX)
                        wd.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                    isPlacedWaterFx = true;
                }
                // 深水：掉到水里自动回收；浅水：停在水面
                if (_deepWater)
                {
                    SafeDestroy();
                    return;
                }
            }
            // 陆地深渊：沉入地表被陆地覆盖（可掉落 + 深渊保护 + 非水地）
            else if (_cachedCanFall)
            {
                // height goes below zero only in this sinking branch, so pickup is disabled once
                // the object drops beneath ground level.
                if (height < 0 && _dropItemController != null)
                {
                    _dropItemController.enabled = false;
                }
                
                // The layer check makes this run once per sink: it moves the sprite to the ground
                // layer and hides the trail and light. RestoreVisual reverses it on the next
                // enable.
                if (sprite_render != null && sprite_render.sortingLayerID != GlobalSettings.GamePlaySettings._baseGroundLayerID)
                {
                    sprite_render.sortingLayerID = GlobalSettings.GamePlaySettings._baseGroundLayerID;
                    sprite_render.sortingOrder = -1;
                    if (_fxLife != null)
                    {
                        if (_fxLife.trail != null) _fxLife.trail.SetActive(false);
                        if (_fxLife.lightObj != null) _fxLife.lightObj.SetActive(false);
                    }
                }
                {
                    // Integrates without the above-ground check, so the object keeps sinking until
                    // it is maxFallDepth below ground (10 units by default) and is recycled.
                    height += heightVelocity * dt;
                    heightVelocity -= simuG * dt * 1.5f;
                }
                if (height <= -maxFallDepth)
                {
                    SafeDestroy();
                }
            }
        }
    }

    private void UpdateScaleEffect(float dt)
    {
        _scaleTimer += dt;
        float progress = Mathf.Clamp01(_scaleTimer / effectDuration);

        // Without a usable curve, scale rises linearly from 1 to scaleOvershoot over the first
        // half and back over the second. Progress 0.25 with overshoot 1.2 gives 1.1.
        float curveValue = scaleCurve != null && scaleCurve.length > 0
            ? scaleCurve.Evaluate(progress)
            : (progress < 0.5f
                ? Mathf.Lerp(1f, scaleOvershoot, progress * 2f)
                : Mathf.Lerp(scaleOvershoot, 1f, (progress - 0.5f) * 2f));

        _visualTrans.localScale = Vector3.one * curveValue;

        if (progress >= 1.0f)
        {
            _isScaling = false;
            // Snapping to exactly 1 keeps a curve that does not end at 1 from leaving a residual
            // scale.
            _visualTrans.localScale = Vector3.one;
        }
    }

    private void SimuBounce()
    {
        // 每次弹起从 k 范围内随机取衰减系数
        float bounceK = UnityEngine.Random.Range(this.k.x, this.k.y);
        // With k below 1 each bounce is lower; for example heightVelocity -8 with bounceK 0.5
        // becomes 4 upward.
        heightVelocity *= -bounceK;

        // A sound plays only while height is above 0.05, and at most dropAudioPlayTime times per
        // enable.
        if (dropAudio.Length != 0 &&
            dropAudio[0] != null &&
            height > 0.05f &&
            dropAudioPlayTime > 0)
        {
            AudioManager.Instance.PlaySFXAtPosition(dropAudio[UnityEngine.Random.Range(0, dropAudio.Length)], _myTrans.position, 0.5f);
            dropAudioPlayTime--;
        }

        // XY 速度与角速度同样乘以弹起系数，保持形变一致性
        XVelocity *= bounceK;
        // Spin direction is re-randomised on every bounce.
        rotateVelocity *= UnityEngine.Random.value < 0.5f ? -bounceK : bounceK;

        if (Mathf.Abs(heightVelocity) < stopV)
        {
            height = 0;
            heightVelocity = 0;
            XVelocity = Vector2.zero;
            rotateVelocity = 0;
        }
    }

    /// <summary>
    /// Called at spawn so the first frame already shows the right height and depth before Update
    /// runs.
    /// </summary>
    private void UpdatePositionAndDepth()
    {
        Vector3 pos = _myTrans.position;
        pos.z = pos.y + offsetDepth - height * 0.1f;
        _myTrans.position = pos;
        _visualTrans.localPosition = new Vector3(0, height, 0);
    }

    public void SafeDestroy()
    {
        // Clearing active stops Update's simulation until OnEnable sets it again.
        active = false;
        _recyclableObject.Recycle();
        
    }

    // 使用非分配的 OverlapCircleNonAlloc 检测墙体
    private bool PodsColliderCheck(Vector3 pos, float r)
    {
        // The one-slot buffer is enough, because only whether any wall collider overlaps matters.
        return Physics2D.OverlapCircleNonAlloc(pos, r, _circleOverlapResults, GlobalSettings.GamePlaySettings.wallMask) > 0;
    }

    private bool CheckFivePointsForWater(Vector2 worldPos)
    {
        // Counts as a pit when the map value at the point is 8 and the value half a cell width
        // below it is not 10.
        return CharatorController2D.Battle.myMapFunc(worldPos) == 8 &&
            CharatorController2D.Battle.myMapFunc((worldPos + new Vector2(0f, -GlobalSettings.GamePlaySettings.mapScr.cellWidth / 2f))) != 10;
    }

    private void HandlePause()
    {
        if (!_wasPaused)
        {
            _wasPaused = true;
        }
    }

    private void ResumePause()
    {
        _wasPaused = false;
    }
}
