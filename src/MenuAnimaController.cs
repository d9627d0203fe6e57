/*
 * Drives one menu panel's animations and focus. The Show methods play named clips on an Animator,
 * and the two entry methods move interactivity from an opposing CanvasGroup to this panel's own
 * group. SetFirstButton gives the EventSystem selection to a chosen button and highlights it.
 * FreshCamera points a world-space root canvas at the first camera in the URP stack of the global
 * gameplay camera, or at that camera itself when it has no stack. Each method is a separate public
 * call.
 */
using GlobalSettings;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;

public class MenuAnimaController : MonoBehaviour
{
    [Tooltip("根画布节点")]
    public Canvas canvasRoot;

    [Tooltip("动画播放器")]
    public GameObject firstButton;
    public bool needPressedFirstButton;
    [Tooltip("所在画布组")]
    public CanvasGroup myCanvasGroup;
    [Tooltip("排斥画布组")]
    public CanvasGroup antiCanvasGroup;




    [Tooltip("动画播放器")]
    public Animator animator;
    [Tooltip("进入动画")]
    public AnimationClip inClip;
    [Tooltip("进入动画")]
    public AnimationClip quickInClip;
    [Tooltip("场外待机动画")]
    public AnimationClip outIdleClip;
    [Tooltip("退出动画")]
    public AnimationClip outClip;

    [Tooltip("刷新动画")]
    public AnimationClip freshClip;


    // 动态设置首选按钮
    public void SetFirstButton()
    {
        // Selection always moves to firstButton first. With needPressedFirstButton set, the button
        // is shown as active through SetAsActive; otherwise only its highlight plays. A missing
        // ButtonManager skips the visual step, but the selection still happens.
        EventSystem.current.SetSelectedGameObject(firstButton);
        if (needPressedFirstButton)
        {
            //高亮第一个按钮
            ButtonManager firstButtonBM = firstButton.GetComponent<ButtonManager>();
            if (firstButtonBM != null)
            {
                firstButtonBM.SetAsActive();
            }
        }
        else
        {
            ButtonManager btnm = firstButton.GetComponent<ButtonManager>();
            if (btnm != null)
            {
                btnm.PlayHighlight();
            }
        }
    }
    //刷新摄像机，做容错处理
    public void FreshCamera()
    {
        if (canvasRoot)
        {
            Canvas canvasRootCpn = canvasRoot.GetComponent<Canvas>();
            if (canvasRootCpn != null)
            {
                // Only world-space canvases get a camera assigned here; other render modes are
                // left as they are.
                if (canvasRootCpn.renderMode == RenderMode.WorldSpace)
                {
                    Camera srcCamera = GamePlaySettings.camera;
                    if (srcCamera != null)
                    {
                        // 1. 获取摄像机的 URP 附加数据组件
                        UniversalAdditionalCameraData cameraData = srcCamera.GetUniversalAdditionalCameraData();

                        // 2. 安全检查：确保该摄像机是 Base 相机，且存在 CameraStack
                        //    按照你的设定，Base 相机保底是 mainCamera，posteffectCamera 一定排在 cameraStack[0]
                        if (cameraData != null && cameraData.cameraStack != null && cameraData.cameraStack.Count > 0)
                        {
                            // Index 0 of the base camera's stack becomes the canvas camera, so the
                            // canvas uses the first stacked camera rather than the base camera.
                            canvasRootCpn.worldCamera = cameraData.cameraStack[0];
                        }
                        else
                        {
                            // 兜底：如果当前触发动画的是个孤立相机，则退而求其次使用它自己
                            canvasRootCpn.worldCamera = srcCamera;
                        }
                        // planeDistance is set to 5 only when a camera actually ended up assigned.
                        if (canvasRootCpn.worldCamera != null)
                        {
                            canvasRootCpn.planeDistance = 5f;
                        }
                    }
                    else
                    {
                        Debug.LogWarning("GamePlaySettings.camera 未正确配置");
                    }
                }
            }
            else
            {
                Debug.LogError(canvasRoot.name + " 未挂载 Canvas 组件", canvasRoot);
            }
        }
    }
    public void ShowFresh()
    {
        // Play looks up an Animator state by the clip's name, so the controller needs a state with
        // exactly that name; the same holds for every Show method here.
        animator.Play(freshClip.name);
    }
    //播放动画的开场动画
    public void ShowIn()
    {
        // Entering turns off input on the opposing group and turns it on for this panel's group,
        // so interaction moves to this panel; a null group is skipped.
        animator.Play(inClip.name);
        if (antiCanvasGroup)
        {
            antiCanvasGroup.interactable = false;
        }
        if (myCanvasGroup)
        {
            myCanvasGroup.interactable = true;
        }
    }

    /// <summary>
    /// 播放动画的结束动画
    /// </summary>
    public void ShowOut()
    {
        // Exiting only plays the clip; both CanvasGroup interactable flags keep their current
        // values.
        animator.Play(outClip.name);

    }
    public void ShowOutIdle()
    {
        animator.Play(outIdleClip.name);
    }
    public void ShowQuickIn()
    {
        // Same interactivity hand-off as ShowIn, using the quick entry clip.
        animator.Play(quickInClip.name);
        if (antiCanvasGroup)
        {
            antiCanvasGroup.interactable = false;
        }
        if (myCanvasGroup)
        {
            myCanvasGroup.interactable = true;
        }
    }
}
