using System.Collections.Generic;
using UnityEngine;

namespace CharatorController2D
{
    /// <summary>
    /// 战斗公共方法：施加Buff、补充弹药、范围爆炸、子弹伤害、地图格查询、召唤单位。
    /// </summary>
    public static class Battle
    {
        /// <summary>
        /// Instantiates the buff prefab, raises its modifiers to the given values, then lets
        /// Initialize parent, register or merge it. The giver's onGiveBuff fires afterwards. The new
        /// instance is returned even when it was merged into an existing stack (it is then
        /// destroyed at the end of the frame).
        /// </summary>
        public static Basic_Buff GiveBuff(GameObject buffPrefab, Basic_CharactorController giver,
            Basic_CharactorController target, params float[] values)
        {
            if (buffPrefab == null || target == null) return null;

            GameObject ob = Object.Instantiate(buffPrefab, target.transform.position, Quaternion.identity);
            Basic_Buff buff = ob.GetComponent<Basic_Buff>();
            if (buff == null)
            {
                Object.Destroy(ob);
                return null;
            }

            buff.ApplyDynamicValues(values);
            buff.Initialize(target, giver);

            if (giver != null)
            {
                giver.ProcGiveBuff(buff, target);
            }

            return buff;
        }

        /// <summary>
        /// Refills every real weapon (weaponID above 0) by percent of its capacity, rounded up and
        /// capped at the capacity. Returns the floating text, or "" when no weapon took any ammo.
        /// </summary>
        public static string AddAmmo(int percent, Basic_CharactorController chr)
        {
            if (chr == null || chr.weapon_Scr == null) return "";

            int added = 0;
            foreach (Basic_Weapon w in chr.weapon_Scr)
            {
                if (w == null || w.weaponID <= 0) continue;

                int room = w.Dofire.ammoRoom;
                int add = Mathf.Min(Mathf.CeilToInt(room * percent / 100f), room - w.Dofire.ammoRoomNow);
                if (add <= 0) continue;

                w.Dofire.ammoRoomNow += add;
                added += add;
            }

            if (added == 0) return "";

            chr.FreshUI();
            return $"{GlobalSettings.GamePlaySettings.GetGameString(25)}+{percent}%";
        }

        /// <summary>
        /// Damages every living unit whose collider lies within radius of at (same team skipped
        /// when excludeFriends), pushes it away from the centre, hurts breakable objects of other
        /// teams, and with breakWall breaks the destructible wall bricks whose cells lie within
        /// radius. Kills are reported to weapon.
        /// </summary>
        public static void TriggerExplosion(Basic_CharactorController owner, int team, Transform at, float radius,
            int damage, int force, Basic_Weapon weapon = null, bool excludeFriends = true, bool breakWall = false,
            DamageType dmgType = DamageType.Explosive, ElementType element = ElementType.Normal,
            bool makeTeetered = false)
        {
            if (at == null) return;
            Vector2 center = at.position;

            // 生命体
            var done = new HashSet<Basic_CharactorController>();
            foreach (Collider2D col in Physics2D.OverlapCircleAll(center, radius, GlobalSettings.GamePlaySettings.aliveMask))
            {
                var chr = col.GetComponentInParent<Basic_CharactorController>();
                if (chr == null || !done.Add(chr)) continue;
                if (chr.healthReal <= 0) continue;
                if (excludeFriends && chr.team == team) continue;

                Vector2 dir = ((Vector2)chr.transform.position - center).normalized;
                chr.GetInjuerd(damage, owner, 0f, dir * force, dmgType, element, false, true, makeTeetered);

                if (weapon != null && chr.healthReal <= 0)
                {
                    weapon.DeliverOnKill(chr);
                }
            }

            // 可破坏物体（与子弹相同：伤害至少为1，推力按子弹的1/500换算）
            int objMask = GlobalSettings.GamePlaySettings.canBeatMask.value | GlobalSettings.GamePlaySettings.canBeatMask2.value;
            var doneObj = new HashSet<LiveObject>();
            foreach (Collider2D col in Physics2D.OverlapCircleAll(center, radius, objMask))
            {
                var lv = col.GetComponentInParent<LiveObject>();
                if (lv == null || !doneObj.Add(lv)) continue;
                if (lv.healthReal <= 0) continue;
                if (excludeFriends && lv.team == team) continue;

                Vector2 dir = ((Vector2)lv.transform.position - center).normalized;
                lv.TakeDamage(Mathf.Max(1, damage), dir * (force / 500f));
            }

            // 墙体
            MapCreator map = GlobalSettings.GamePlaySettings.mapScr;
            if (!breakWall || map == null || map.cellWidth <= 0f) return;

            int cx = Mathf.RoundToInt(center.x / map.cellWidth);
            int cy = Mathf.RoundToInt(center.y / map.cellWidth);
            int r = Mathf.CeilToInt(radius / map.cellWidth);
            for (int x = cx - r; x <= cx + r; x++)
            {
                for (int y = cy - r; y <= cy + r; y++)
                {
                    WallBrickSetting brick = map.GetBrickAt(x, y);
                    if (!IsDestructibleWall(brick)) continue;
                    if (((Vector2)brick.transform.position - center).sqrMagnitude > radius * radius) continue;
                    brick.BrickDestroy_NoUpdate();
                }
            }
        }

        /// <summary>
        /// Function-layer code (mapArray2DFunc) of the cell under pos, e.g. 8 water, 10 platform.
        /// Cells are centred on multiples of cellWidth. Outside the map: 3 (void).
        /// </summary>
        public static int myMapFunc(Vector3 pos)
        {
            MapCreator map = GlobalSettings.GamePlaySettings.mapScr;
            int x = Mathf.RoundToInt(pos.x / map.cellWidth);
            int y = Mathf.RoundToInt(pos.y / map.cellWidth);
            if (!map.IsInBounds(x, y)) return 3;
            return map.mapArray2DFunc[x, y];
        }

        /// <summary>
        /// Shape-layer code (mapArray2D) of the cell under pos: 0 ground, 1 wall, 2 platform,
        /// 3 blocked. Outside the map: 3.
        /// </summary>
        public static int myMapBasicFunc(Vector3 pos)
        {
            MapCreator map = GlobalSettings.GamePlaySettings.mapScr;
            int x = Mathf.RoundToInt(pos.x / map.cellWidth);
            int y = Mathf.RoundToInt(pos.y / map.cellWidth);
            if (!map.IsInBounds(x, y)) return 3;
            return map.mapArray2D[x, y];
        }

        /// <summary>
        /// A brick that still stands as a wall (not hidden, not already a platform) and may be
        /// destroyed.
        /// </summary>
        public static bool IsDestructibleWall(WallBrickSetting brick)
        {
            return brick != null && brick.canBeDestroy && !brick.hide && !brick.isPlatform;
        }

        /// <summary>
        /// Applies a bullet hit. A noKill bullet does nothing to a staggered target. Otherwise the
        /// target is hurt with the bullet's damage and element rolls, pushed away from pos and
        /// stunned for uopTime (bosses on difficulty 2 are not stunned, as in takeDamage). A kill
        /// is reported to the bullet's weapon. Returns false when nothing landed (noKill or a
        /// dodge), so the bullet flies on.
        /// </summary>
        public static bool Bullet_DoDamage(Bullet_Basic bullet, int dmg, Basic_CharactorController target, float uopTime,
            float force, Vector3 pos, bool isStrike, bool teetered, bool mad)
        {
            if (bullet.noKill && target.teetered) return false;

            Vector2 dir = ((Vector2)(target.transform.position - pos)).normalized;
            bool hit = target.GetInjuerd(dmg, bullet.ownerBasicChr, bullet.fireValue, dir * force,
                bullet.damageType, bullet.elementType, isStrike, true, teetered, mad,
                Roll(bullet.burnRate), Roll(bullet.iceRate), Roll(bullet.lightRate), Roll(bullet.nucRate));
            if (!hit) return false;

            if (target.canBeHit && !(target.myUnitType == Basic_CharactorController.unitType.Boss &&
                  GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.difficulty == 2))
            {
                target.UnoperableAdd(uopTime);
            }

            if (bullet.weaponScr != null && target.healthReal <= 0)
            {
                bullet.weaponScr.DeliverOnKill(target);
            }

            return true;
        }

        // Element rates are chances from 0 to 1; 1 always applies.
        private static bool Roll(float rate)
        {
            return rate > 0f && Random.value <= rate;
        }

        /// <summary>
        /// Takes a unit from the pool at pos, resets it and puts it on team: team 1 under the
        /// heroes, any other team under the enemies and into inGameEnemy. spawnFx, if given, is
        /// played at pos.
        /// </summary>
        public static Basic_CharactorController PutAUnit(GameObject prefab, Vector2 pos, int team, GameObject spawnFx)
        {
            if (prefab == null) return null;

            MapCreator map = GlobalSettings.GamePlaySettings.mapScr;
            GameObject ob = ObjectPoolManager.Instance.GetObject(prefab, pos, Quaternion.identity);
            if (!ob.TryGetComponent<Basic_CharactorController>(out var chr)) return null;

            chr.ResetControllerState();
            chr.team = team;
            if (team == 1)
            {
                ob.transform.SetParent(map.heroes.transform);
            }
            else
            {
                ob.transform.SetParent(map.enemyPutter.enemies.transform);
                if (!map.enemyPutter.inGameEnemy.Contains(ob))
                {
                    map.enemyPutter.inGameEnemy.Add(ob);
                }
            }

            if (spawnFx != null)
            {
                GameObject fx = ObjectPoolManager.Instance.GetObject(spawnFx, pos, Quaternion.identity);
                fx.transform.SetParent(map.VFX.transform);
            }

            return chr;
        }
    }
}
