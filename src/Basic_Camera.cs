/*
 * Moves a camera rig root each frame toward a target point and eases the camera's orthographic
 * size. In two-player mode the target is the midpoint of both players, and the view widens up to
 * 1.25 times as they move apart. In single-player mode the target is the player's position shifted
 * toward the weapon's aim point. A shake adds a decaying offset along a stored angle. Update runs
 * FollowTarget and then FoucusFresh only when Active is set and the application has focus, and all
 * motion uses unscaled time, so it ignores the time scale.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class Basic_Camera : MonoBehaviour
{
    [Header("镜头跟随管理")]
    [Tooltip("根节点")] public GameObject rootTrans;
    [Tooltip("缩放倍率")] public float size;
    private Vector3 safeRectj;
    [Tooltip("镜头默认宽度")] public float normalSize;
    private float saveNormalSize;
    [Tooltip("画面宽高比")] public float whRate;
    [Tooltip("目标镜头")] public Camera targetCamera;
    [Tooltip("2D刚体")] public Rigidbody2D rig2d;
    
    [Tooltip("跟随对象(玩家)")] public GameObject targetObject;
    [Tooltip("跟随对象(玩家2)")] public GameObject targetObject2;
    [Tooltip("跟随对象(BOSS)")] public GameObject targetBoss;
    [Tooltip("跟随速度")] public float followSpeed;
    [Tooltip("跟随点")] private Vector3 targetPosition;
    [Tooltip("时间流速")] public float timeScale;
    public float shockDis;
    public float shockDr;
    public float shockVel;
    public float pullForce;
    public bool test;
    [Tooltip("镜头缩放")] public float foucusScale;
    [Tooltip("镜头速度")] public float foucusSpd;
    
    // 双人模式的缩放配置
    [Header("双人模式缩放配置")]
    [Tooltip("双人模式下，镜头开始缩放的最小距离")] 
    public float minDistanceToZoom = 15f;
    [Tooltip("双人模式下，达到1.5倍缩放的最大距离限制")] 
    public float maxDistanceToZoom = 60f;

    public bool Active;
    [Tooltip("镜头伪尺寸")] private float fakeSize = 45f;
    [Tooltip("镜头击退倍率")] public float gunShockRate;
    [Tooltip("镜头锚点参数")] public float deltaDis = 4f;
    private Basic_CharactorController targetBasChar;

    void OnEnable()
    {
        safeRectj = new Vector3(0.08333f,0.08333f,0.08333f);
        saveNormalSize = 45;
    }
    private void SetShcokForce()
    {
        // shockDis shrinks by shockVel (negative after CameraShock) each frame. Once the next step
        // would reach zero or below, both values are cleared, so the offset never goes negative.
        // For example, shockDis 3 and shockVel -2000 at 60 fps gives a step of about -33, so it
        // resets on the first frame.
        if (shockDis + shockVel * Time.unscaledDeltaTime > 0)
        {
            shockDis += shockVel * Time.unscaledDeltaTime;
        }
        else
        {
            shockDis = 0;
            shockVel = 0;
        }
    }
    public void Reset()
    {
        followSpeed = 25;
    }
    void FollowTarget()
    {
        SetShcokForce();
        // The target is recomputed unless the game is paused and this camera follows player one.
        // In that case the previous targetPosition is kept, and the rig still eases toward it
        // below.
        if (!GlobalSettings.GamePlaySettings.isPause || 
            GlobalSettings.GamePlaySettings.isPause && targetObject != GlobalSettings.GamePlaySettings.mapScr.heroP1)
        {
            if (!GameProgressControll.Instance.isSinglePlayer && targetObject && targetObject2)
            {
                Vector3 pos1 = targetObject.transform.position;
                Vector3 pos2 = targetObject2.transform.position;
                // z is set 400 units behind the first player, as in the single-player branch.
                Vector3 center = (pos1 + pos2) / 2;
                
                // 锁定两人连线的中点
                targetPosition = new Vector3(center.x, center.y, pos1.z - 400);
            }
            else if (targetObject)
            {//单人跟随部分
                float mouseX = Mouse.current.position.x.ReadValue();
                float mouseY = Mouse.current.position.y.ReadValue();
                Vector3 mousePos = Camera.main.ScreenToWorldPoint(new Vector2(mouseX,mouseY));
                if (targetObject)
                {
                    Basic_CharactorController scr = targetObject.GetComponent<Basic_CharactorController>();
                    // Offset from the rig root to the weapon's aim point. With autoFire on it is
                    // zeroed, so the camera centres on the player.
                    float yDis = scr.weaponToPos.y - rootTrans.transform.position.y;
                    float xDis = scr.weaponToPos.x - rootTrans.transform.position.x;
                    if (GlobalSettings.GamePlaySettings.gameProgressScr.setObj.autoFire)
                    {
                        yDis = 0f;
                        xDis = 0f;
                    }
                    // The offset is divided by (deltaDis - curDelta), so a weapon with a larger
                    // deltaDis makes the camera lead further. For example, deltaDis 4 and curDelta
                    // 2 shifts the camera by half the offset, and y is also scaled by whRate.
                    int curDelta = scr.weapon_Scr[scr.weapon_Active].Dofire.deltaDis;
                    targetPosition = new Vector3(
                        targetObject.transform.position.x + xDis / (deltaDis - curDelta),
                        targetObject.transform.position.y + whRate * yDis / (deltaDis - curDelta),
                        targetObject.transform.position.z - 400);        
                }
                else
                {
                    targetBasChar = null;
                }
            }
        }
        
        Vector3 cameraPos = rootTrans.transform.position;
        Vector3 target = targetPosition;
        float distance = (cameraPos - target).magnitude;
        // The shake offset points opposite the shockDr angle (degrees converted to radians), with
        // length shockDis*100*unscaled delta.
        Vector3 pushVector = new Vector3( - Mathf.Cos(shockDr * 0.017453292f), -Mathf.Sin(shockDr * 0.017453292f)).normalized*shockDis*100* Time.unscaledDeltaTime;
        // Each axis closes 1/followSpeed of the remaining gap per 0.01 s of unscaled time, which
        // is an exponential ease. With followSpeed 25 at 60 fps the rig moves about 6.7% of the
        // gap per frame. The shake offset is added only to x and y.
        Vector3 move = new Vector3(
            (target.x + pushVector.x - cameraPos.x) / (followSpeed / 1), 
            (target.y + pushVector.y - cameraPos.y) / (followSpeed / 1), 
            (target.z - cameraPos.z) / (followSpeed / 1))*100* Time.unscaledDeltaTime;
        if (distance > 0)
        {
            rootTrans.transform.position += move;
        }
    }
    
    /// <summary>
    /// Only stores the multiplier. FoucusFresh then eases toward foucusScale * normalSize over the
    /// following frames.
    /// </summary>
    public void CameraFoucus(float f)
    {
        foucusScale = f;
    }
    
    public void FoucusFresh()
    {
        if (GlobalSettings.GamePlaySettings.isPause)
        {
            return;
        }
        
        // 计算基础缩放目标
        float targetZoomScale = foucusScale * normalSize;
        float finalTargetSize = targetZoomScale;

        // 双人模式动态缩放逻辑
        if (!GameProgressControll.Instance.isSinglePlayer && targetObject != null && targetObject2 != null)
        {
            float distance = Vector2.Distance(
                new Vector2(targetObject.transform.position.x, targetObject.transform.position.y),
                new Vector2(targetObject2.transform.position.x, targetObject2.transform.position.y)
            );
            
            // 将距离映射到 0 ~ 1 的插值系数上
            float zoomFactor = Mathf.InverseLerp(minDistanceToZoom, maxDistanceToZoom, distance);
            
            // 距离近 -> rate 1.0 (正常视野)
            // 距离远 -> rate 1.25 (宽视野)
            float directionalZoomRate = Mathf.Lerp(1f, 1.25f, zoomFactor);
            
            // 将动态比例乘入最终目标尺寸
            finalTargetSize = targetZoomScale * directionalZoomRate;
        }

        // 让摄像机视野平滑过渡
        if (Mathf.Abs(finalTargetSize - fakeSize) > 0.02f)
        {
            // Moves fakeSize one tenth of the gap, scaled by foucusSpd and unscaled delta. With
            // foucusSpd 6 at 60 fps this closes 1% of the gap per frame.
            fakeSize += (finalTargetSize - fakeSize) / 10 * Time.unscaledDeltaTime * foucusSpd;
        }
        else
        {
            fakeSize = finalTargetSize; // 差值极小时直接锁定，避免微小抖动
        }

        // 直接应用平滑后的视野大小
        targetCamera.orthographicSize = fakeSize*size;
    }
    
    /// <summary>
    /// dr is a direction in degrees, and the camera is pushed opposite it. The call is ignored
    /// while paused or when camera shake is off in settings. In test mode it sets the rigidbody's
    /// velocity. Otherwise it arms the decaying offset that FollowTarget applies, starting at
    /// dis*1.5*gunShockRate.
    /// </summary>
    public void CameraShock(float dr,float dis)
    {
        if (GlobalSettings.GamePlaySettings.isPause)
        {
            return;
        }
        if (!GlobalSettings.GamePlaySettings.gameProgressScr.setObj.CameraShake)
        {
            return;
        }
        if (test)
        {
            rig2d.velocity = new Vector3(-Mathf.Cos(dr * 0.017453292f),  -Mathf.Sin(dr *  0.017453292f)).normalized * dis*2*gunShockRate;
        }
        else
        {
            shockVel = -2000;
            shockDis = dis*1.5f*gunShockRate;
            shockDr = dr;
        }
    }
    
    void Update()
    {
        // Losing window focus freezes both following and zoom until focus returns.
        if (!Application.isFocused) return;
        
        if (Active)
        {
            FollowTarget();
            FoucusFresh();
        }
    }
}
