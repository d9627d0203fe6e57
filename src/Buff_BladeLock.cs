/*
 * Holds the bearer's slash energy at its maximum while the buff lasts. OnApply fills the energy
 * and switches the charge effect to its charged state, and each Tick fills it again.
 */
using UnityEngine;
public class Buff_BladeLock : Basic_Buff
{
    private SlashManager _slashMng;

    protected override void OnApply()
    {
        base.OnApply();
        if (target != null)
        {
            _slashMng = target.slashManager;

            if (_slashMng != null)
            {
                _slashMng.slashEnergy = _slashMng.slashEnergyMax;

                if (_slashMng.chargeEffectController != null)
                {
                    _slashMng.chargeEffectController.UpdateChargeState(true);
                }
            }
        }
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);

        if (_slashMng == null || target == null) return;

        // Refilled every tick after base.Tick, so energy spent during the buff is back on the next
        // frame.
        _slashMng.slashEnergy = _slashMng.slashEnergyMax ;
        _slashMng.slashEnergyFreshTime = _slashMng.slashEnergySaveTime;
        _slashMng.slashEnergyFreshTime = 1; 
    }

    protected override void OnRemove()
    {
        base.OnRemove();
    }
  

}
