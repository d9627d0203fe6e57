/*
 * Abstract base for usable items, holding name ID, sprite, owner, price and action sound.
 * Subclasses implement UseItem for a given character and override needInstance to return false
 * when nothing should be created in the scene.
 */
using UnityEngine;

/// <summary>
/// 效果模板（卷轴基类）
/// 约定：所有具体的卷轴或功能道具都应继承此类并实现 UseItem 方法。
/// 命名规则：脚本名应与对应的效果一致，例如：“增加治疗效果”->“IncreasedHealingEffectScroll”。
/// </summary>
public abstract class ItemUse : MonoBehaviour
{
    [Tooltip("物品名称字符串ID")]
    public int nameID;

    [Tooltip("物品图片")]
    public Sprite itemSprite;
    
    [Tooltip("物品主人")]
    public Basic_CharactorController owner;

    [Tooltip("物品价格")]
    public int price;

    [Tooltip("使用音效（如投掷）")]
    public AudioClip actionAudio;
    public abstract void UseItem(Basic_CharactorController bsr);

    /// <summary>
    /// 指示此道具是否需要在场景中创建实体（如炸弹、冰弹）
    /// </summary>
    // 此道具在使用时是否需要在场景中创建一个实例？（如手雷）如果只是消耗品（如药水），则返回 false。
    public virtual bool needInstance => true;
}
