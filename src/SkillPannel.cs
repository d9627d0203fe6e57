/*
 * Runs one upgrade card. SetSlot spawns the card's skill prefab, corrects its level against the
 * hero's existing skills and initialises it. SetSelectedSkill marks this card as the manager's
 * choice and raises SkillChoose. Go starts the rebuild of the whole card pool; the manager's
 * isBusy flag keeps a second Go from starting another rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SkillPannel : MonoBehaviour
{
    [Tooltip("技能管理")] public UpgradeManager upgradeMng;
    [Tooltip("技能插槽")] public GameObject SkillSlot;
    [Tooltip("技能名称文本")] public Text skillNameText;
    [Tooltip("技能等级文本")] public Text levelText;
    [Tooltip("技能介绍文本")] public Text skillContentText;
    [Tooltip("技能图标")] public Image skillIcon;
    [Tooltip("技能等级文本")] public Text strainText;
    [Tooltip("面板UI")] public Image panel;
    [Tooltip("技能窗口面板UI")] public Image window;
    [Tooltip("元素图标")] public Image elementIcon;
    [Tooltip("菌株突变")] public Image strainIcon;
    [Tooltip("等级图标_激活")] public Sprite levelOnImage;
    [Tooltip("等级图标_关闭")] public Sprite levelOffImage;
    [Tooltip("等级图标")] public Image[] levelImage;
    public GameObject sklObj;
    public AudioClip selectAudio;
    public event Action SkillChoose;
    public ButtonManager btm;
    public bool isSelected = false;

    /// <summary>
    /// 根据英雄已有的技能等级，校正卡片技能的等级
    /// </summary>
    private void CheckHeroLevel(UpgradeSkill_Pointer pt)
    {
        if (pt == null || pt.myCode == null)
        {
            Debug.LogError("传入的UpgradeSkill_Pointer或myCode为空" + pt + pt.myCode);
            return;
        }

        // 获取英雄控制器
        Basic_CharactorController heroCtrl = upgradeMng.toHero;
        if (heroCtrl == null)
        {
            Debug.LogError("未找到hero对象");
            return;
        }

        // 获取Buff管理器
        Basic_BuffManager buffMng = heroCtrl.buffManager;
        if (buffMng == null)
        {
            Debug.LogError($"对象{heroCtrl.name}缺少Basic_BuffManager组件");
            return;
        }

        // 检查upSkills是否为空
        if (buffMng.upSkills == null)
        {
            Debug.LogError($"upSkills列表未初始化");
            return;
        }

        // 遍历所有技能，查找是否有匹配的skillNum
        foreach (var upSkill in buffMng.upSkills)
        {
            if (upSkill == null) continue;

            // 比较编号是否一致
            if (upSkill.skillNum == pt.myCode.skillNum)
            {
                // 找到匹配项，将级数加1
                pt.myCode.level = upSkill.level + 1;
                // Example: if the hero already has this skillNum at level 1, the card becomes
                // level 2. Only the first match counts, and with no match the card keeps its
                // preset level.
                return;
            }
        }
    }

    /// <summary>
    /// Stores this card's GameObject as the manager's selection, then notifies SkillChoose
    /// subscribers.
    /// </summary>
    public void SetSelectedSkill()
    {
        if (selectAudio) AudioManager.Instance.PlaySFX(selectAudio.name, 1);
        // 设置选中技能
        upgradeMng.SelectedSkill = gameObject;
        SkillChoose?.Invoke();
        UpgradeSkill_Basic skillBeingUpgraded = sklObj.GetComponent<UpgradeSkill_Basic>();
        // A level of 2 or more is only logged here; nothing in this method removes the skill from
        // later pools.
        if (skillBeingUpgraded != null && skillBeingUpgraded.level >= 2)
        {
            Debug.Log($"技能 {skillBeingUpgraded.name} 已达最高级，下次刷新将不再出现。");
        }
    }

    /// <summary>
    /// Drops the prefab reference as well as the spawned instance, so a later SetSlot spawns
    /// nothing until SkillSlot is assigned again.
    /// </summary>
    public void ClearSlot()
    {
        SkillSlot = null;
        if (sklObj) Destroy(sklObj);
    }

    public void SetSlot()
    {
        if (SkillSlot)
        {
            // Spawned at (-99, -99) and only parented under this panel and activated after setup
            // finishes.
            sklObj = Instantiate(SkillSlot, new Vector2(-99f, -99f), Quaternion.identity);
            UpgradeSkill_Pointer skl = sklObj.GetComponent<UpgradeSkill_Pointer>();
            if (skl)
            {
                skl.skillPannelScr = this;
                // 将 SO 寻址传递给技能组件
                if (skl.myCode != null)
                {
                    // The address and the level correction are both applied before DataSet, so
                    // DataSet and SetValue run on the corrected data.
                    skl.myCode.mySOAddress = this.mySOAddress;
                }

                // 等级校正判断
                CheckHeroLevel(skl);

                // 内部组件赋值
                if (skl.myCode != null)
                {
                    skl.myCode.DataSet();
                    // SetValue is called by name on the skill object's components;
                    // DontRequireReceiver stops an error when none of them defines it.
                    skl.myCode.SendMessage("SetValue", SendMessageOptions.DontRequireReceiver);
                }
            }
            sklObj.transform.SetParent(transform);
            sklObj.SetActive(true);
        }
        // Makes the card clickable again whether or not a skill was spawned.
        if (btm != null)
        {
            btm.noAnim = false;
            btm.interactable = true;
            // 确保当一键重抽时，没被点击的老卡片从点击态恢复为正常播放
            if (upgradeMng.SelectedSkill == null)
            {
                btm.myAnimator.Play(btm.buttonTrigger.normalClip.name, 0, 0f);
            }
        }
       

    }

    /// <summary>
    /// Locks every card's button, waits 0.05 s, decrements isHeroUpgrade, clears the pool, waits
    /// 0.3 s more and then asks for the next pool. Realtime waits keep running while timeScale is
    /// 0.
    /// </summary>
    private IEnumerator RestartLater()
    {
        foreach (SkillPannel i in upgradeMng.skillPannels)
        {
            ButtonManager cache = i.GetComponent<ButtonManager>();
            if (cache)
            {
                cache.interactable = false;
                // 【禁止使用 SetSelected = false; 进行第三方强控制控制按钮视觉状态】
            }
        }
        // 节流控制
        yield return new WaitForSecondsRealtime(0.05f);

        // 引用计数解锁逻辑（仅执行一次）
        upgradeMng.toHero.heroGrowthScr.isHeroUpgrade--; // 唯一执行点
        upgradeMng.ClearPool(); // 清池

        // 异步生成控制
        yield return new WaitForSecondsRealtime(0.3f);
        upgradeMng.TryNextUpgrade(); // 生成新池
    }

    /// <summary>
    /// If isBusy were not checked, a second click would start another coroutine and decrement
    /// isHeroUpgrade a second time. The flag is set here but is not cleared in this class.
    /// </summary>
    public void Go()
    {
        if (upgradeMng.isBusy) return;
        upgradeMng._lastSelectedSOAddress = mySOAddress;
        upgradeMng.isBusy = true; // 硬锁无外界介入
        StartCoroutine(RestartLater());
    }

    /// <summary>
    /// Set from outside and hidden in the Inspector. It is handed to the skill's myCode in SetSlot
    /// and to the manager in Go.
    /// </summary>
    [HideInInspector]
    public string mySOAddress;
}
