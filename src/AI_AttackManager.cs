/*
 * Ticks a table of attack entries every frame. For each entry, Update counts down the pre- and
 * after-motion timers and the cooldown, then recomputes isOK. The entries are structs held in an
 * array, and Update calls methods on attack[i] directly, so the changes land in the array rather
 * than in a copy.
 */
using UnityEngine;

public class AI_AttackManager : MonoBehaviour
{
    [System.Serializable]
    public struct attackTrigger
    {
        [Tooltip("是否启用CD判断")]
        public bool checkCD;
        [Tooltip("CD")]
        public float cdTime;
        [Tooltip("当CD")]
        public float cdNow;
        [Tooltip("是否启用距离判断")]
        public bool checkDis;
        [Tooltip("大于这个距离是满足触发条件")]
        public float checkDisValue;
        [Tooltip("触发后执行几率")]
        public float triggerRate;
        [Tooltip("条件判断")]
        public bool isOK;

        /// <summary>
        /// Floors at zero instead of going negative: 0.05 left with a 0.1-second frame becomes 0.
        /// OKCheck relies on this because it tests cdNow == 0 exactly.
        /// </summary>
        public void FreshCD()
        {
            if(cdNow - Time.deltaTime > 0)
            {
                cdNow -= Time.deltaTime;
            }
            else { cdNow = 0; }
        }

        /// <summary>
        /// isOK is true only when checkCD is on and the cooldown has finished; with checkCD off it
        /// is always false.
        /// </summary>
        public void OKCheck()
        {
            if(cdNow == 0 && checkCD)
            {
                isOK = true;
            }
            else
            {
                isOK = false;
            }
        }
        /// <summary>
        /// Restarts the cooldown at cdTime when checkCD is on; otherwise cdNow is left unchanged.
        /// </summary>
        public void OKSet()
        {
            if (checkCD)
            {
                cdNow = cdTime;
            }
        }
    }

    [System.Serializable]
    public struct  bossAttack
    {
        [Tooltip("名称备忘")]
        public string attackName;
        public attackTrigger condition;

        [Tooltip("武器")]
        public Basic_Weapon weaponScript;

        [Tooltip("硬直时长")]
        public float stiffTime;

        [Tooltip("前摇动画")]
        public AnimationClip preClip;
        [Tooltip("前摇时间")]
        public float preTime;
        private float preTimeNow;

        [Tooltip("后摇动画")]
        public AnimationClip afterClip;
        [Tooltip("后摇时间")]
        public float afterTime;
        private float afterTimeNow;

        public void FreshTime()
        {
            if(preTimeNow - Time.deltaTime > 0)
            {
                preTimeNow -= Time.deltaTime;
            }
            else
            {
                preTimeNow = 0;
            }

            if (afterTimeNow - Time.deltaTime > 0)
            {
                afterTimeNow -= Time.deltaTime;
            }
            else
            {
                afterTimeNow = 0;
            }
        }
    }

    public bossAttack[] attack;

    private void Update()
    {
        for(int i=0;i<attack.Length;i++)
        {
            attack[i].FreshTime();
            attack[i].condition.FreshCD();
            attack[i].condition.OKCheck();
        }
    }
}
