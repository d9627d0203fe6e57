using UnityEngine;

namespace CharatorController2D
{
    /// <summary>
    /// 动画切换与跟随世界坐标的UI定位。Animator 的状态名与动画片段名相同。
    /// </summary>
    public static class Controller2D
    {
        /// <summary>
        /// Plays clip's state on layer unless that layer is already in it. A speed above 0 is
        /// written to the animator; 0 (the default, and what most callers pass) leaves the speed
        /// the character controller sets every frame (pause, freeze, time scale). chr is the unit
        /// the animator belongs to.
        /// </summary>
        public static void QuickChangeAnimation(Basic_CharactorController chr, AnimationClip clip, Animator animator,
            float speed = 0f, int layer = 0)
        {
            if (clip == null || animator == null) return;

            if (speed > 0f)
            {
                animator.speed = speed;
            }

            if (!animator.GetCurrentAnimatorStateInfo(layer).IsName(clip.name))
            {
                animator.Play(clip.name, layer, 0f);
            }
        }

        /// <summary>
        /// Keeps ui over target: target's position plus offset, in world units.
        /// </summary>
        public static void SetUI(RectTransform ui, GameObject target, Vector2 offset)
        {
            if (target == null) return;
            SetUIatPos(ui, (Vector2)target.transform.position + offset);
        }

        /// <summary>
        /// Moves ui to the screen point of worldPos on the game camera, converted into ui's parent
        /// rect (null camera for a Screen Space Overlay canvas).
        /// </summary>
        public static void SetUIatPos(RectTransform ui, Vector2 worldPos)
        {
            Camera cam = GlobalSettings.GamePlaySettings.camera;
            if (ui == null || cam == null) return;

            Vector2 screenPoint = cam.WorldToScreenPoint(worldPos);
            RectTransform parentRect = ui.parent as RectTransform;
            Canvas canvas = ui.GetComponentInParent<Canvas>();
            Camera uiCamera = (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay) ? null : canvas.worldCamera;

            if (parentRect != null &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, screenPoint, uiCamera, out Vector2 localPoint))
            {
                ui.anchoredPosition = localPoint;
            }
        }

        /// <summary>
        /// Goes to state once: plays it from the start unless the layer is already in it, so calling
        /// it every frame does not restart it.
        /// </summary>
        public static void GoOnceToAnima(Animator animator, string state, int layer)
        {
            if (animator == null) return;

            if (!animator.GetCurrentAnimatorStateInfo(layer).IsName(state))
            {
                animator.Play(state, layer, 0f);
            }
        }

        /// <summary>
        /// True when layer's current state is clipName.
        /// </summary>
        public static bool IsAnimationActiveDebug(Animator animator, string clipName, int layer)
        {
            if (animator == null) return false;
            return animator.GetCurrentAnimatorStateInfo(layer).IsName(clipName);
        }
    }
}
