/*
 * Drives a skill button's Animator directly from pointer events, on an object that also carries
 * SkillPannel. Hover and exit play the highlighted and normal clips, and a left press, or the
 * parameterless OnPointerDown, runs ExecuteSelect. ExecuteSelect plays the selected clip, sets
 * noAnim, calls SetSelectedSkill and makes the Button non-interactable. Each of these responses is
 * skipped while upgradeMng.SelectedSkill is non-null.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
public class InstantButtonTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,IPointerDownHandler
{
    public Animator buttonAnimator; // 绑定按钮的 Animator
    public AnimationClip selectedClip; // 选中动画剪辑
    public AnimationClip highlightedClip; // 高亮动画剪辑
    public AnimationClip normalClip; // 正常状态动画剪辑

    private SkillPannel skillPannel;

    void Awake()
    {
        skillPannel = GetComponent<SkillPannel>();
    }
    public void OnPointerEnter(PointerEventData eventData)
    {
        if (buttonAnimator != null && skillPannel != null && skillPannel.upgradeMng.SelectedSkill == null)
        {
            // Playing on layer 0 at normalized time 0 restarts the clip, so hovering again replays
            // it from the beginning.
            buttonAnimator.Play(highlightedClip.name, 0, 0);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (buttonAnimator != null && skillPannel != null && skillPannel.upgradeMng.SelectedSkill == null)
        {
            buttonAnimator.Play(normalClip.name, 0, 0);
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return; // 只允许左键
        ExecuteSelect(); // 调用相同逻辑
    }
    /// <summary>
    /// This overload runs the same selection without a pointer event, so no mouse button is
    /// checked.
    /// </summary>
    public void OnPointerDown()
    {
        ExecuteSelect();
    }
    public void ExecuteSelect()
    {
        if (buttonAnimator != null && skillPannel.upgradeMng.SelectedSkill == null)
        {
            ButtonManager button = GetComponent<ButtonManager>();
            if (button != null)
            {
                // noAnim is set before the selected clip plays, so the ButtonManager is told to
                // leave the animation alone.
                button.noAnim = true;
            }
            // 模拟鼠标点击，专注于播放选中动画
            Debug.Log(gameObject.name + " 技能被选中！");
            // 播放选中动画
            buttonAnimator.Play(selectedClip.name, 0, 0);
            // 调用原有逻辑
            skillPannel.SetSelectedSkill();
            // 可选：禁用按钮交互，防止重复触发
            var buttonComponent = GetComponent<Button>();
            if (buttonComponent != null)
            {
                buttonComponent.interactable = false;
            }
        }
    }
    public void OnPointerEnter()
    {
    }

    public void OnPointerExit()
    {
    }
}
