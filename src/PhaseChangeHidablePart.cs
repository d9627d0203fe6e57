/*
 * Serializable settings for one part handled at a phase change: its object, break effect, optional
 * replacement sprite and stored original sprite.
 */
using System;
using UnityEngine;

[System.Serializable]
public class PhaseChangeHidablePart
{
    [Tooltip("需要处理的子部件物体")]
    public GameObject partObject;

    [Tooltip("在该部件位置生成的毁坏特效预制体")]
    public GameObject destructionVFX;

    [Tooltip("二阶段替换成的精灵 (不设置则转阶段后该部件消失)")]
    public Sprite replacementSprite;

    [HideInInspector]
    public Sprite originalSprite;
}
