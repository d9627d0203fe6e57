// Rules the hero jobs rest on, grouped: the Battle calls (buff, explosion, bullet damage), the loot
// history, skill input and cooldown buffering, weapon switching and the empty-gun fallback, damage
// to the hero, and the second hero's round trip from the stand into a run and back.
using System.Linq;
using CharatorController2D;
using GlobalSettings;
using Play;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    public class HeroRulesTests
    {
        [Fact]
        public void Battle_gives_buffs_with_values_explodes_within_its_radius_and_bullets_do_damage()
        {
            var hero = HeroPlayer.StartRun();
            var near = HeroPlayer.Enemy(hero, 6f, hp: 100);
            var far = HeroPlayer.Enemy(hero, 14f, hp: 100, awayFrom: near.transform.position);

            var buff = Battle.GiveBuff(SceneBuilder.BuffPrefabs["ValueBuff"], hero, near, 5f);
            Assert.Equal(5f, near.buffManager.MoreSpeed);
            buff.duration = 0.2f;
            GameHost.RunUntil(() => near.buffManager.MoreSpeed == 0f, 1f, "the buff to end");

            Battle.TriggerExplosion(hero, 1, near.transform, 4f, 30, 0);
            Assert.Equal((70, 100), (near.healthReal, far.healthReal));

            var shot = ObjectPoolManager.Instance.GetObject(SceneBuilder.Handgun.bullet.GetComponentInChildren<BulletCreate>(true).bullet, hero.transform.position, Quaternion.identity)
                .GetComponent<Bullet_Basic>();
            shot.Initialize(hero, 1, 10, 0, hero.weapon_Scr[0]);
            Assert.True(Battle.Bullet_DoDamage(shot, 25, far, 0.1f, 0f, hero.transform.position, false, false, false));
            Assert.Equal(75, far.healthReal);
            Assert.True(far.unoperable > 0f);
            shot.noKill = true;
            far.GetTeeter(true);
            Assert.False(Battle.Bullet_DoDamage(shot, 25, far, 0.1f, 0f, hero.transform.position, false, false, false));
            Assert.Equal(75, far.healthReal);
        }

        [Fact]
        public void An_item_recorded_as_dropped_weighs_less_until_the_next_run()
        {
            HeroPlayer.StartRun();
            var loot = LootManager.Instance;
            Assert.Equal(100f, loot.GetDynamicWeight(8089, "Weapon", 100));
            loot.RecordDrop(8089, "Weapon");
            Assert.Equal(50f, loot.GetDynamicWeight(8089, "Weapon ", 100));
            loot.RecordDrop(8089, "Weapon");
            Assert.Equal((25f, 100f), (loot.GetDynamicWeight(8089, "Weapon", 100), loot.GetDynamicWeight(8090, "Weapon", 100)));
            SceneBuilder.Gpc.state = 0;
            SceneBuilder.Gpc.goInGameSet();
            Assert.Equal(100f, loot.GetDynamicWeight(8089, "Weapon", 100));
        }

        [Fact]
        public void A_skill_press_casts_once_and_a_press_just_before_it_is_ready_waits_for_it()
        {
            var hero = HeroPlayer.StartRun();
            var slot = hero.skillMng.skills[0];
            int casts = 0;
            hero.skillMng.skillOn += () => casts++;
            HeroPlayer.Hold(new ButtonControlRef(Mouse.current.rightButton), 0.1f);
            GameHost.Run(slot.cooldownTime + 0.5f);
            Assert.Equal(1, casts);

            HeroPlayer.Hold(new ButtonControlRef(Mouse.current.rightButton), 0.1f);
            Assert.Equal(2, casts);
            GameHost.RunUntil(() => slot.currentCooldown < 0.15f, 3f, "the end of the cooldown");
            HeroPlayer.Hold(new ButtonControlRef(Mouse.current.rightButton), 0.05f);
            Assert.Equal(2, casts);
            GameHost.RunUntil(() => casts == 3, 0.5f, "the buffered press to cast");
        }

        [Fact]
        public void Weapons_switch_only_to_a_loaded_slot_and_an_empty_gun_falls_back_to_the_handgun()
        {
            var hero = HeroPlayer.StartRun();
            HeroPlayer.Press(Key.Digit3);
            Assert.Equal(0, hero.weapon_Active);

            var gun = ScriptableObject.Instantiate(SceneBuilder.Handgun);
            gun.id = 8102;
            gun.ammoRoom = 1;
            gun.canReload = false;
            hero.weapon_Scr[1].ActiveWeapon(gun);
            HeroPlayer.Press(Key.Digit2);
            HeroPlayer.Press(Key.Digit1);
            Assert.Equal(1, hero.weapon_Active);

            GameHost.Run(0.2f);
            HeroPlayer.Hold(HeroPlayer.Fire, 0.05f);
            GameHost.Run(0.4f);
            Assert.Equal(0, hero.weapon_Scr[1].Dofire.ammoRoomNow);
            HeroPlayer.Hold(HeroPlayer.Fire, 0.05f);
            Assert.Equal(1, hero.weapon_Active);

            SceneBuilder.Gpc.SetAutoChangeToBaseWeapon(true);
            GameHost.Run(0.3f);
            HeroPlayer.Hold(HeroPlayer.Fire, 0.05f);
            Assert.Equal(0, hero.weapon_Active);
        }

        [Fact]
        public void Armour_takes_a_hit_first_and_the_hero_is_briefly_unhittable_after_it()
        {
            var hero = HeroPlayer.StartRun();
            var enemy = HeroPlayer.Enemy(hero, 8f);
            hero.armorReal = 2;
            hero.GetInjuerd(5, enemy, 0f, Vector2.zero, DamageType.Firearm, ElementType.Normal, false, true);
            Assert.Equal((0, 97), (hero.armorReal, hero.healthReal));
            Assert.False(hero.canBeHit);
            hero.GetInjuerd(5, enemy, 0f, Vector2.zero, DamageType.Firearm, ElementType.Normal, false, true);
            Assert.Equal(97, hero.healthReal);
            GameHost.RunUntil(() => hero.canBeHit, 1f, "the short invulnerability to end");
            hero.GetInjuerd(5, enemy, 0f, Vector2.zero, DamageType.Firearm, ElementType.Normal, false, true);
            Assert.Equal(92, hero.healthReal);
        }

        [Fact]
        public void The_second_hero_plays_its_own_skills_and_goes_back_to_its_stand_after_the_run()
        {
            var hero = HeroPlayer.StartRun(2);
            Assert.Same(SceneBuilder.Heroes[1], hero.gameObject);
            var skills = hero.skillMng.skills;
            Assert.True(skills[1].currentCooldown > 0f, "the ultimate starts cooling down");
            InputTestDriver.Press(Mouse.current.rightButton);
            GameHost.Run(0.1f);
            Assert.False(hero.canBeHit);
            Assert.Contains(hero.buffManager.GetActiveBuffs(), b => b is ParryBuff);
            InputTestDriver.Release(Mouse.current.rightButton);

            var gpc = SceneBuilder.Gpc;
            gpc.InGameToMenu();
            GameHost.RunUntil(() => gpc.state == 0, 5f, "the menu");
            Assert.Same(gpc.heroListRoot, hero.transform.parent);
            Assert.Equal((Vector2)gpc.heroRoot[hero.heroID].position, (Vector2)hero.transform.position);
            Assert.False(hero.gameObject.activeSelf);
            Assert.Equal((hero.healthMax, 8088), (hero.healthReal, hero.weapon_Scr[0].weaponID));
        }
    }
}
