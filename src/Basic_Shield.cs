/*
 * Turns a shield's pivot toward a target and removes the shield once it is lost. Update does
 * nothing while there is no controller. If the detection point is gone or inactive, or the
 * controller has died, it activates the linked objects, adds speedAdd to the controller's move
 * speed and destroys this object. Otherwise HandleRotation aims at the mouse for the player, or at
 * the AI target during the Combo state, and turns back to zero otherwise.
 */
using System.Collections.Generic;
using UnityEngine;
/// <summary>
/// 盾牌逻辑
/// </summary>
public class Basic_Shield : MonoBehaviour
{
    [Header("核心引用")]
    [Tooltip("旋转的轴心物体 (Root)")]
    public Transform rotateRoot;       // 负责整体旋转的物体
    [Tooltip("盾牌的检测点/本体")]
    public Transform detectionPoint;   // 检测点/枪口

    [Header("移动参数")]
    public float rotateSpeed = 360f;   // 旋转速度

    [Header("调试")]
    public bool isPlayerControl; // 玩家操控
    public Basic_CharactorController controller;

    // 内部变量
    private Vector3 _targetPos;
    private Vector3 _dir;
    private float _localAngle;
    public float speedAdd = 20;
    [Header("销毁后触发")]
    public List<GameObject> objectsToActivate = new List<GameObject>();
    private Quaternion _targetLocalRotation;
    private float _lastLossyScaleX = 1f;

    //方法
    #region 方法
    private void Start()
    {
        // 确保引用存在
        if (detectionPoint == null) detectionPoint = rotateRoot;

        // 初始化父级缩放状态
        if (rotateRoot != null && rotateRoot.parent != null)
        {
            // Only the sign of the parent's world X scale is kept, so a mirrored parent reads as
            // -1 and HandleRotation can spot a flip.
            _lastLossyScaleX = Mathf.Sign(rotateRoot.parent.lossyScale.x);
        }
    }

    private void Update()
    {
        bool isInactive = detectionPoint == null || !detectionPoint.gameObject.activeInHierarchy;

        if (controller == null)
        {
            return;
        }

        if (isInactive || controller.isAlive == false)
        {
            ActivateLinkedObjects();
            controller.MoveOption.moveSpeed += speedAdd;
            Destroy(gameObject);
            return;
        }
        HandleRotation();
    }

    void ActivateLinkedObjects()
    {
        if (objectsToActivate != null && objectsToActivate.Count > 0)
        {
            foreach (GameObject obj in objectsToActivate)
            {
                if (obj != null)
                {
                    obj.SetActive(true);
                }
            }
        }
    }

    /// <summary>
    /// 处理枪管的旋转逻辑
    /// 耦合了角色父级翻转
    /// </summary>
    void HandleRotation()
    {
        if (rotateRoot == null) return;


        // 获取父级缩放方向
        float parentScaleX = Mathf.Sign((rotateRoot.parent != null ? rotateRoot.parent : transform).lossyScale.x);

        Vector3 targetScale = Vector3.one;
        bool hasTarget = false;


        if (isPlayerControl)
        {
            _targetPos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
            _targetPos.z = rotateRoot.position.z;
            hasTarget = true;
        }
        else
        {
            if (controller != null && controller.aIBasic != null &&
                controller.aIBasic.firstState == MyTools.Command_AI_FirstStateType.Combo &&
                controller.aIBasic.target != null)
            {
                _targetPos = controller.aIBasic.target.transform.position;
                hasTarget = true;
            }
        }


        // 计算局部旋转角度
        if (hasTarget)
        {
            _dir = _targetPos - rotateRoot.position;

            // Both components are negated and X is mirrored by the parent's sign. For a target
            // straight to the right, dir is (1,0): an unflipped parent gives ±180 degrees and a
            // flipped parent gives 0.
            _localAngle = Mathf.Atan2(-_dir.y, -_dir.x * parentScaleX) * Mathf.Rad2Deg;

            _targetLocalRotation = Quaternion.Euler(0, 0, _localAngle);
        }
        else
        {

            _targetLocalRotation = Quaternion.Euler(0, 0, 0);
            targetScale = Vector3.one;
        }

        // 应用旋转
        if (parentScaleX != _lastLossyScaleX)
        {
            // After a flip the rotation snaps straight to the target, because the mirrored angle
            // jumps at that moment.
            rotateRoot.localRotation = _targetLocalRotation;
            _lastLossyScaleX = parentScaleX;
        }
        else
        {
            // Otherwise it turns at most rotateSpeed degrees per second, which at the default 360
            // and 60 fps is 6 degrees per frame.
            rotateRoot.localRotation = Quaternion.RotateTowards(
                rotateRoot.localRotation,
                _targetLocalRotation,
                rotateSpeed * Time.deltaTime
            );
        }


        // Scale always ends up as one, because targetScale is never given any other value.
        rotateRoot.localScale = targetScale;
    }
    #endregion

}
