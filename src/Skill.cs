/*
 * Holds the configuration and level logic of upgrade skills, a pointer that links a skill to its
 * display panel, and a component that removes objects standing on illegal ground. A template
 * UpgradeSkill_Basic fills the panel through DataSet. GiveSkill<T> then copies its settings onto a
 * new component on the character and registers that component in buffManager.upSkills. FreshLevel
 * raises the level of a skill that is already there, and CheckSameSkill finds such a skill.
 * CheckGroundLegal asks the map whether its position is legal, either on enable or at intervals,
 * and if not sends the object down the FxLifeTime or RecyclableObject disposal path.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using TMPro;
using System;
 

//设置技能窗口
public class UpgradeSkill_Basic : MonoBehaviour
{
    [Header("基础设定")]
    [Tooltip("绑定角色")] public Basic_CharactorController bdHero;
    [Tooltip("指针")] public UpgradeSkill_Pointer pointerSrc;
    [Tooltip("元素属性")] public ElementType skillElementType;
    [Tooltip("技能类别")] public strain myStrain;
    [Tooltip("技能编号")] public int skillNum;
    [Tooltip("技能等级")] public int level;
    [Tooltip("最大等级")] protected int maxLevel = 3;
    /// <summary>
    /// Levels are zero-based: with maxLevel 3, levels 0, 1 and 2 exist, and level 2 counts as max.
    /// </summary>
    public bool IsMaxLevel => level >= maxLevel - 1;

    [Tooltip("技能图标")] public Sprite skillIcon;
    [Tooltip("技能名称")] public string skillName;
    [Tooltip("技能介绍")] public string skillContent;
    [Tooltip("技能介绍(总面板)")] public string skillContentTotal;
    public float cdTimeMax;
    public float cdTimeNow;
    public virtual string SetContext(int type) => "这是一个基础技能。";
    #region 通用数值计算接口
    /// <summary>
    /// 通用数值计算
    /// 根据当前等级获取数组中的对应数值
    /// </summary>
    /// <param name="values">数值数组，索引0对应Lv1，以此类推</param>
    /// <param name="currentLevel">当前等级（从0开始：0代表Lv1，1代表Lv2...）或者是level+1</param>
    /// <returns>计算后的数值</returns>
    public int GetValue(int[] values, int currentLevel, int calculationType)
    {
        // Null or empty tables give 0 rather than throwing.
        if (values == null || values.Length == 0) return 0;
        // Clamping means a negative level reads index 0 and too high a level reads the last entry.
        int safeIndex = Mathf.Clamp(currentLevel, 0, values.Length - 1);
        // Any calculationType other than 0 returns the sum of entries up to the level. Example:
        // values {10,20,30} at level 1 give 20 as a single value or 30 as a sum; level 5 clamps to
        // index 2, and the sum becomes 60.
        if (calculationType == 0) return values[safeIndex];
        else
        {
            int total = 0;
            for (int i = 0; i <= safeIndex; i++)
            {
                total += values[i];
            }
            return total;
        }
     }
    /// <summary>
    /// 获取目标英雄安全方法
    /// 返回升级管理器所指向的英雄
    /// </summary>
    public Basic_CharactorController GetTargetHero()
    {
        //抽奖升级而言的安全措施
        if (pointerSrc != null && pointerSrc.skillPannelScr != null && pointerSrc.skillPannelScr.upgradeMng != null)
            return pointerSrc.skillPannelScr.upgradeMng.toHero;

        //拿不到则返回空
        return null;
    }
    /// <summary>
    /// 计算当前等级的新数值
    /// </summary>
    /// <param name="values">数值数组，索引0对应Lv1，以此类推</param>
    /// <param name="currentLevel">当前等级（从0开始：0代表Lv1，1代表Lv2...）或者是level+1</param>
    /// <returns>计算后的数值</returns>
    public float GetValue(float[] values, int currentLevel, int calculationType)
    {
        if (values == null || values.Length == 0) return 0f;
        // 2. 安全钳制：防止等级超出数组范围（Index Out of Range）
        // 如果数组长度只有3，等级不可能大于3（因为索引只能是0,1,2）
        int safeIndex = Mathf.Clamp(currentLevel, 0, values.Length - 1);
        if (calculationType == 0)
        {
            return values[safeIndex];
        }
        else
        {
            float total = 0;
            for (int i = 0; i <= safeIndex; i++)
            {
                total += values[i];
            }
            return total;
        }

    }
    #endregion
    protected virtual void OnDestroy()
    {
        // 基类通用的面板注销逻辑
        DeleteOnPanel();

        Debug.Log("基类 Skill_Base: 执行了通用的面板注销逻辑 DeleteOnPanel()");
    }
    public void DeleteOnPanel()
    {
        if (bdHero)
        {
            // Removes this component from the character's skill list so the list holds no
            // destroyed entries; this runs from OnDestroy.
            bdHero.buffManager.upSkills.Remove(this);
        }
    }
    public void FreshLevel(UpgradeSkill_Basic existInstance)
    {
        // The level stops at maxLevel - 1, so repeated upgrades past max only refresh the text.
        if (existInstance.level < existInstance.maxLevel - 1)
            existInstance.level++;
        existInstance.skillContent = pointerSrc.contentTrans;
        // --- 核心动态记忆闭环：在升级/重抽成功时记录当前 SO 路径 ---
        if (pointerSrc.skillPannelScr.upgradeMng != null)
        {
            // Requires pointerSrc and its skillPannelScr to be set; only upgradeMng is checked for
            // null.
            pointerSrc.skillPannelScr.upgradeMng._lastSelectedSOAddress = mySOAddress;
        }
    }
    /// <summary>
    /// Matches on SO address when this skill has one, and on skillNum in every case, so two skills
    /// with the same number count as the same skill even if their addresses differ.
    /// </summary>
    public UpgradeSkill_Basic CheckSameSkill()
    {
        // 通过安全方法获取目标英雄
        Basic_CharactorController targetHero = GetTargetHero();
        
        // 如果拿不到英雄，直接没得查
        if (targetHero == null) return null;

        // 使用 Find 方法在列表中查找
        return targetHero.buffManager.upSkills.Find(s => 
            (!string.IsNullOrEmpty(mySOAddress) && s.mySOAddress == mySOAddress) || 
            s.skillNum == skillNum
        );
    }

    public virtual void GiveSkill()
    {
        // 基类不执行任何组件操作
    }
    public T GiveSkill<T>(Basic_CharactorController chrScr) where T : UpgradeSkill_Basic
    {
        T newSkill = chrScr.gameObject.AddComponent<T>();
        // The neighbour list is copied into a new list, so changes on the runtime component do not
        // reach the template.
        newSkill.mySOAddress = this.mySOAddress; // 必须把地址拷给运行时组件
        newSkill.maxLevel = this.maxLevel;
        newSkill.neighborAddresses = new List<string>(this.neighborAddresses); // 传递周边信息
        newSkill.bdHero = chrScr;
        newSkill.skillNum = this.skillNum;
        // Every new component starts at level 0, whatever the template's level is.
        newSkill.level = 0;
        newSkill.skillIcon = this.skillIcon;
        newSkill.skillName = this.skillName;
        newSkill.myStrain = this.myStrain;
        newSkill.skillElementType = this.skillElementType;
        // Example: skillNum 5 gives the text id (3000 + 5) * 10 = 30050, the level 0 entry of the
        // pattern that DataSet extends by level.
        newSkill.skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum)*10);
        // The component is added to upSkills before OnSkillAdded, so overrides already find it in
        // the list.
        chrScr.buffManager.upSkills.Add(newSkill);
         
        // --- 成就解锁 ---
        if (AchievementManager.Instance != null)
        {
             AchievementManager.Instance.Unlock(AchievementID.ACH_1);
        }

        // --- 核心动态记忆闭环：在技能添加成功时记录当前 SO 路径 ---
        if (pointerSrc.skillPannelScr.upgradeMng != null)
        {
            pointerSrc.skillPannelScr.upgradeMng._lastSelectedSOAddress = mySOAddress;
        }
        // 触发技能初始化/首添回调
        newSkill.OnSkillAdded();

        return newSkill;
    }

    /// <summary>
    /// 当技能成功添加到角色后的初始化回调点 (虚函数)
    /// 此时运行时组件已完成赋值并加入 upSkills 列表，由子类按需重写。
    /// </summary>
    public virtual void OnSkillAdded()
    {
        // 子类根据自身情况按需重写
    }
    [Header("--- 关联引用 ---")]
    [Tooltip("该技能在六边形布局中周边的6个技能的 Addressable 地址")]
    public List<string> neighborAddresses = new List<string>();
    [Header("--- 路径追踪 (核心) ---")]
    [Tooltip("该技能自身的 Addressable 地址")]
    public string mySOAddress;
    public void DataSet()
    {
        CheckSameSkill();
        // Same id pattern as GiveSkill plus the level: skillNum 5 at level 1 gives 30051.
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum)*10 + level);
        // This local reads the UpgradeSkill_Pointer on the same GameObject and hides the
        // pointerSrc field for the rest of the method.
        UpgradeSkill_Pointer pointerSrc = this.GetComponent<UpgradeSkill_Pointer>();
        if (pointerSrc.skillPannelScr)
        {
            pointerSrc.skillPannelScr.skillNameText.GetComponent<LegacyTextTransfer>().SetTextID(2000 + skillNum);
            pointerSrc.skillPannelScr.strainText.text = "[" + GlobalSettings.GamePlaySettings.GetGameString((int)myStrain) + "]";
            pointerSrc.skillPannelScr.strainIcon.sprite = pointerSrc.skillPannelScr.upgradeMng.strainSprite[(int)myStrain-47];
            if (pointerSrc.skillPannelScr.levelText)
            {
                pointerSrc.skillPannelScr.levelText.text = GlobalSettings.GamePlaySettings.GetGameString(22) + ": " + (level + 1);
            }
            pointerSrc.skillPannelScr.skillIcon.sprite = skillIcon;
            pointerSrc.skillPannelScr.skillIcon.SetNativeSize();
            // Icons with an index below level + 1 are shown as on. At level 1, the first two are
            // on and the rest are off.
            for (int i = 0; i < pointerSrc.skillPannelScr.levelImage.Length; i++)
            {
                if (i < level + 1)
                {
                    pointerSrc.skillPannelScr.levelImage[i].sprite = pointerSrc.skillPannelScr.levelOnImage;
                }
                else
                {
                    pointerSrc.skillPannelScr.levelImage[i].sprite = pointerSrc.skillPannelScr.levelOffImage;
                }
            }
            // Each element type sets its own icon. A type that matches none of these leaves the
            // icon from an earlier call in place.
            if (skillElementType == ElementType.Burn)
            {
                pointerSrc.skillPannelScr.elementIcon.sprite = GlobalSettings.GamePlaySettings.gameProgressScr.burnIcon;
                pointerSrc.skillPannelScr.elementIcon.SetNativeSize();
            }
            if (skillElementType == ElementType.Ice)
            {
                pointerSrc.skillPannelScr.elementIcon.sprite = GlobalSettings.GamePlaySettings.gameProgressScr.iceIcon;
                pointerSrc.skillPannelScr.elementIcon.SetNativeSize();
            }
            if (skillElementType == ElementType.Lightning)
            {
                pointerSrc.skillPannelScr.elementIcon.sprite = GlobalSettings.GamePlaySettings.gameProgressScr.lightIcon;
                pointerSrc.skillPannelScr.elementIcon.SetNativeSize();
            }
            if (skillElementType == ElementType.Nuclear)
            {
                pointerSrc.skillPannelScr.elementIcon.sprite = GlobalSettings.GamePlaySettings.gameProgressScr.nucIcon;
                pointerSrc.skillPannelScr.elementIcon.SetNativeSize();
            }
            if (skillElementType == ElementType.Wind)
            {
                pointerSrc.skillPannelScr.elementIcon.sprite = GlobalSettings.GamePlaySettings.gameProgressScr.windIcon;
                pointerSrc.skillPannelScr.elementIcon.SetNativeSize();
            }
            if (skillElementType == ElementType.Normal)
            {
                pointerSrc.skillPannelScr.elementIcon.sprite = GlobalSettings.GamePlaySettings.gameProgressScr.normalIcon;
                pointerSrc.skillPannelScr.elementIcon.SetNativeSize();
            }
        }
    }
    public void SetInfo()
    {
        DataSet();
    }
}

//设置Pointer用于绑定窗口做删除用
public class UpgradeSkill_Pointer : MonoBehaviour
{
    [Header("技能脚本")]
    [Tooltip("脚本引用")] public UpgradeSkill_Basic myCode;
    [Tooltip("挂载窗口脚本引用")] public SkillPannel skillPannelScr;
    [Tooltip("字符串传递")] public string contentTrans;
}

/// <summary>
/// 检查地面是否合法的通用组件。
/// 挂载在需要生成后进行地面合法性判定的对象上（子弹、持续性特效等）。
/// 统一管理 FxLifeTime (死亡联动) 及回收管理模式 (RecyclableObject)
/// </summary>
public class CheckGroundLegal : MonoBehaviour
{
    [Header("触发时机配置")]
    [Tooltip("每次激活/生成时立即检测一次")]
    public bool checkOnEnable = true;
    
    [Tooltip("是否在 Update 中持续检测（适合会移动的投射物/特效）")]
    public bool continuousCheck = false;
    
    [Tooltip("持续检测的时间间隔（秒），避免每帧计算，0表示每帧检测")]
    public float checkInterval = 0.1f;

    [Header("销毁行为配置")]
    [Tooltip("如果存在 FxLifeTime，处于非法地面时是否触发其死亡联动生成物(deadCreate)")]
    public bool triggerFxDeadCreate = false;
    
    private FxLifeTime _fxLifeTime;
    private RecyclableObject _recyclableObj;
    private float _timer;

    void Awake()
    {
        // 优先获取普通带有生命周期的对象
        _fxLifeTime = GetComponent<FxLifeTime>();
        _recyclableObj = GetComponent<RecyclableObject>();
    }

    void OnEnable()
    {
        // Pooled objects keep their field values, so the timer is reset here to measure the
        // interval from the new activation.
        _timer = 0f; // 对象复用时重置计时器
        
        // 在激活时立即执行初始有效性检测
        // 极其适用于瞬移类型的子弹命中或近战攻击显示网格瞬间
        if (checkOnEnable)
        {
            ValidateAndKillIfIllegal();
        }
    }

    void Update()
    {
        if (!continuousCheck || GlobalSettings.GamePlaySettings.isPause) return;
        
        // 处理时间间隔
        if (checkInterval <= 0f)
        {
            // An interval of zero or less checks on every unpaused frame.
            ValidateAndKillIfIllegal();
            return;
        }

        _timer += Time.deltaTime;
        if (_timer >= checkInterval)
        {
            // The timer resets to zero instead of subtracting the interval, so any extra time in
            // that frame is dropped. At 60 fps with a 0.1 interval, a check runs about every 6th
            // frame.
            _timer = 0f;
            ValidateAndKillIfIllegal();
        }
    }

    public bool ValidateAndKillIfIllegal()
    {
        // 【核心检测调用】：调取地图实例上的地面判定接口
        if (!IsOnLegalGround())
        {
            KillNow();
            return false;
        }
        return true;
    }

    public bool IsOnLegalGround()
    {
        // Without a map to ask, every position counts as legal, so nothing is removed.
        if(GlobalSettings.GamePlaySettings.mapScr==null)
            return true;
        return GlobalSettings.GamePlaySettings.mapScr.IsWorldPositionLegal(transform.position);
    }

    private void KillNow()
    {
        // 统一销毁链路
        if (_fxLifeTime != null)
        {
            // FxLifeTime requires a RecyclableObject, so both of these branches end in a single
            // recycle.
            if (triggerFxDeadCreate)
            {
                // FxLifeTime's dying path spawns deadCreate, then recycles once.
                _fxLifeTime.SelfDestroy();
                return;
            }
            else
            {
                // 直接回收，跳过 deadCreate 死亡联动
                _fxLifeTime.SafeDestroy();
                return;
            }
        }

        if (_recyclableObj != null)
        {
            // Reached only when no FxLifeTime is present, so the object is recycled here once.
            _recyclableObj.Recycle();
        }
        else if (_fxLifeTime == null)
        {
            // Reached only when the object has neither component, in which case it is destroyed
            // outright.
            Destroy(gameObject); 
        }
    }
}
