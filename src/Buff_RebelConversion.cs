/*
 * Switches the target unit to convertedTeam while the buff lasts and gives back its previous team
 * on removal. Each switch moves the unit between the enemy spawner's inGameEnemy list and the
 * matching scene parents. It also wipes the unit's AI targets and points its search at the
 * opposing side's parent.
 */
using System;
using UnityEngine;

public class Buff_RebelConversion : Basic_Buff
{
    [Header("反叛设置")]
    [Tooltip("转化后的阵营ID (通常玩家阵营是 1)")]
    public int convertedTeam = 1;

    private int _originalTeam;

    protected override void OnApply()
    {
        base.OnApply();
        if (target == null) return;

        // Saved before overwriting so OnRemove can restore the unit's own team.
        _originalTeam = target.team;
        target.team = convertedTeam; // 立即更新队伍属性

        UpdateUnitHierarchy(target.team);
        RefreshAIBrain(true);
    }

    protected override void OnRemove()
    {
        if (target != null)
        {
            // The team is restored before the hierarchy and AI refresh, because
            // UpdateUnitHierarchy branches on the team it is given.
            target.team = _originalTeam;

            UpdateUnitHierarchy(target.team);
            RefreshAIBrain(false);
        }

        base.OnRemove();
    }

    private void UpdateUnitHierarchy(int currentTeam)
    {
        if (GlobalSettings.GamePlaySettings.mapScr == null || GlobalSettings.GamePlaySettings.mapScr.enemyPutter == null) return;

        var enemyPutter = GlobalSettings.GamePlaySettings.mapScr.enemyPutter;

        // Only team 1 counts as converted; any other value, such as the restored team, is treated
        // as hostile and put back under the enemies parent.
        if (currentTeam == 1)
        {
            if (enemyPutter.inGameEnemy.Contains(target.gameObject))
            {
                enemyPutter.inGameEnemy.Remove(target.gameObject);
                
            }

            // Runs right after the unit leaves inGameEnemy, so it sees the list without it.
            GlobalSettings.GamePlaySettings.mapScr.ClearCheck();

            if (target.myUnitType == Basic_CharactorController.unitType.Npc)
            {
                target.transform.SetParent(enemyPutter.Npcs.transform);
            }
            else
            {
                target.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.heroes.transform);
            }
        }
        else
        {
            // The Contains guard keeps the unit from being listed twice.
            if (!enemyPutter.inGameEnemy.Contains(target.gameObject))
            {
                enemyPutter.inGameEnemy.Add(target.gameObject);
            }
            target.transform.SetParent(enemyPutter.enemies.transform);
        }
    }

    private void RefreshAIBrain(bool isAlly)
    {
        // Stops the current action and drops every cached target, so the unit does not keep
        // fighting its new teammates.
        target.TriggerStopRightNow();
        if (target.aIBasic != null)
        {
            target.aIBasic.target = null;
            target.aIBasic.preTarget = null;
            target.aIBasic.targetInSight = false;
            target.aIBasic.attackStatePermit = false;

            target.aIBasic.StopAllStateChanges();

            if (GlobalSettings.GamePlaySettings.mapScr != null)
            {
                if (isAlly)
                {
                    // An ally looks for foes under the enemies parent; a reverted unit looks under
                    // the heroes parent.
                    target.aIBasic.searchParent = GlobalSettings.GamePlaySettings.mapScr.enemyPutter.enemies.transform;
                }
                else
                {
                    target.aIBasic.searchParent = GlobalSettings.GamePlaySettings.mapScr.heroes.transform;
                }
            }
        }
    }
}
