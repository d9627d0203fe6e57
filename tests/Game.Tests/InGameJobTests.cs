// Job tests of the in-run area (shared/jobs.md J14, J24-J27): the player boots the start's scene,
// goes into a run and plays; pause and console keys, UI clicks on the in-run canvas; results read
// from the game's state, its HUD texts and bars, the audio sources' play log and the save.
using System.Collections.Generic;
using System.Linq;
using GlobalSettings;
using Play;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Xunit;

namespace Game.Tests
{
    /// <summary>The player in a run: boots, skips the tutorial, picks the first hero and waits in the first map.</summary>
    static class InGamePlay
    {
        public static MapCreator Map => GamePlaySettings.mapScr;
        public static InGameEvents Events => GamePlaySettings.inGameEvents;
        public static PlayInGameInfo Hud => SceneBuilder.InGameUI.playInGameInfos[0];

        public static Basic_CharactorController StartRun(bool beginner = false)
        {
            GameHost.Boot();
            GameHost.RunUntil(() => GameProgressControll.Instance.mapDone, 10, "boot");
            if (!beginner) GamePlaySettings.WriteSetting("beginner", "1");
            var gpc = SceneBuilder.Gpc;
            gpc.isSinglePlayer = true;
            if (beginner) { gpc.selectHero = SceneBuilder.Heroes[0]; gpc.goHeroSelect(); }
            else { gpc.selectHeroP1 = SceneBuilder.Heroes[0]; gpc.goInGameSet(); }
            GameHost.RunUntil(() => Map != null && Map.isMapDone && Map.heroP1 != null && Map.heroP1.activeInHierarchy, 30, "the run");
            GameHost.Run(3.2f);
            return Map.hero1Scr;
        }

        /// <summary>A small enemy (table 1001) on open floor dist away from the hero, standing still.</summary>
        public static Basic_CharactorController Enemy(Basic_CharactorController hero, float dist = 6f, int hp = 200)
        {
            var e = CharatorController2D.Battle.PutAUnit(SceneBuilder.EnemyPrefabs[1001], Spot(hero.transform.position, dist), 2, null);
            e.isAI = false;
            if (e.aIBasic != null) e.aIBasic.enabled = false;
            e.UpdateBaseHealth(hp);
            GameHost.Run(0.1f);
            return e;
        }

        public static Vector2 Spot(Vector2 from, float dist)
        {
            for (int a = 0; a < 360; a += 15)
            {
                var dir = new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad));
                bool open = true;
                for (float d = 0; d <= dist + 2f && open; d += 0.5f)
                {
                    int cell = CharatorController2D.Battle.myMapBasicFunc(from + dir * d);
                    open = (cell == 0 || cell == 2) && Physics2D.OverlapCircle(from + dir * d, 1f, LayerMask.GetMask("Wall")) == null;
                }
                if (open) return from + dir * dist;
            }
            throw new System.InvalidOperationException("no open floor around the hero");
        }

        public static void Tap(Key key) { InputTestDriver.Press(key); GameHost.Run(0.05f); InputTestDriver.Release(key); GameHost.Run(0.05f); }

        public static void Click(string name) { UIInput.Click(Script.FindActive(name)); GameHost.Run(0.05f); }

        /// <summary>The player aims at a world point and holds the fire button.</summary>
        public static void ShootAt(Vector2 world, float hold = 0.2f)
        {
            for (int i = 0; i < 10; i++) { InputTestDriver.MoveMouse(GamePlaySettings.camera.WorldToScreenPoint(world)); EngineLoop.Frame(); }
            InputTestDriver.Press(Mouse.current.leftButton);
            GameHost.Run(hold);
            InputTestDriver.Release(Mouse.current.leftButton);
            GameHost.Run(0.3f);
        }
    }

    public class InGameJobTests
    {
        [Fact]
        public void J27_music_effects_ambience_and_voices_play_by_name_on_their_sources_at_the_set_volumes()
        {
            AudioSource.PlayedLog.Clear();
            var hero = InGamePlay.StartRun();
            var am = AudioManager.Instance;
            var map = InGamePlay.Map;
            bool Played(AudioSource src, string clip) => AudioSource.PlayedLog.Any(p => p.source == src && p.clip == clip);

            var bgm = am.GetActiveBGMSource();                 // the camp's music on the BGM source, the map's ambience looping
            Assert.Equal(SceneBuilder.Gpc.chapterManager.baseCampData.backgroundMusic.name, bgm.clip.name);
            Assert.True(bgm.isPlaying && bgm.loop && Played(bgm, bgm.clip.name));
            Assert.Same(map.atSound, am.GetComponentsInChildren<AudioSource>(true).First(s => s.clip != null && s.clip.name == map.chapterData.Atmosphere.name));
            Assert.True(map.atSound.isPlaying && map.atSound.loop);

            var enemy = InGamePlay.Enemy(hero);                // a shot: its sound on a pooled 3D source where it is fired
            var shot = hero.weapon_Scr[hero.weapon_Active].Dofire.ActiveAudio[0].name;
            InGamePlay.ShootAt(enemy.transform.position, 0.05f);
            Assert.Contains(AudioSource.PlayedLog, p => p.clip == shot && p.source.transform.parent == am.soundRoot.transform);

            SceneBuilder.Gpc.SetMusicVolume(0.4f);             // the options' volumes: the mixer and the effect sources
            SceneBuilder.Gpc.SetSoundVolume(0.5f);
            var mixer = (UnityEngine.Audio.AudioMixer)typeof(AudioManager).GetField("mainMixer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(am);
            mixer.GetFloat("BGMVolume", out float music);
            mixer.GetFloat("SFXVolume", out float sound);
            Assert.Equal(Mathf.Lerp(-80f, 5f, 0.4f * 1.25f), music, 3);
            Assert.Equal(Mathf.Lerp(-80f, 5f, Mathf.Sqrt(0.5f)), sound, 3);
            Assert.Equal("0.4", GamePlaySettings.GetSettingValue("music"));

            var boss = CharatorController2D.Battle.PutAUnit(map.chapterData.enemyData.BossType, InGamePlay.Spot(hero.transform.position, 8f), 2, null);
            var voice = boss.GetComponent<BossVoice>();        // the boss's lines, in English (the _EN files), on sources that follow it
            GameHost.Run(0.2f);
            void Hit() => boss.GetInjuerd(99999, hero, 0f, Vector2.zero, DamageType.True, ElementType.Normal, false, true, false, false, false, false, false, false);
            Hit();                                             // down to its phase mark: the phase line
            string phase = voice.phaseTransitionAudioBaseNames[0] + "_EN", death = voice.deathAudioBaseNames[0] + "_EN";
            GameHost.RunUntil(() => AudioSource.PlayedLog.Any(p => p.clip == phase), 3f, "the boss's phase line");
            var spoken = AudioSource.PlayedLog.Last(p => p.clip == phase).source;
            Assert.Same(boss.transform, spoken.transform.parent);
            Assert.Equal(1f, spoken.volume);                   // sfx volume × 10, at most 1
            GameHost.Run(3f);
            Hit();                                             // and its death line
            GameHost.RunUntil(() => AudioSource.PlayedLog.Any(p => p.clip == death), 3f, "the boss's death line");
        }

        [Fact]
        public void J14_a_level_up_draws_three_cards_a_reroll_costs_coins_and_the_pick_is_on_the_hero()
        {
            var hero = InGamePlay.StartRun();
            var mng = SceneBuilder.UpgradeMng;
            var enemy = InGamePlay.Enemy(hero, 5f, hp: 5);     // the kill levels the hero and clears the area
            InGamePlay.ShootAt(enemy.transform.position);
            GameHost.RunUntil(() => mng.gameObject.activeInHierarchy && !mng.isBusy, 8f, "the level-up cards");
            string[] Dealt() => mng.skillPannels.Where(p => p.gameObject.activeSelf).Select(p => p.mySOAddress).ToArray();
            Assert.Equal(3, Dealt().Distinct().Count());
            Assert.True(GamePlaySettings.isPause);

            int coins = hero.backPackScr.coin;                 // too few coins: the reroll is refused
            InGamePlay.Click("RerollButton");
            GameHost.Run(0.5f);
            Assert.Equal(coins, hero.backPackScr.coin);
            hero.backPackScr.coin = 30;
            InGamePlay.Click("RerollButton");                  // 20 coins for the first reroll, 40 for the next
            GameHost.RunUntil(() => !mng.isBusy, 2f, "the new cards");
            GameHost.Run(0.2f);
            Assert.Equal(10, hero.backPackScr.coin);
            Assert.Contains("40/10", mng.FreshText.text);
            Assert.Equal(3, Dealt().Length);

            var card = mng.skillPannels[0];
            string picked = card.mySOAddress;
            UIInput.Click(card.gameObject);                    // the pick
            GameHost.RunUntil(() => !mng.gameObject.activeInHierarchy, 3f, "the cards to close");
            var skill = Assert.Single(hero.buffManager.upSkills);
            Assert.Equal(picked, skill.mySOAddress);
            Assert.Same(hero, skill.bdHero);
            Assert.Equal(0, hero.heroGrowthScr.isHeroUpgrade);
            Assert.False(GamePlaySettings.isPause);
            var hudSkill = InGamePlay.Hud.skillHUD.GetComponentsInChildren<SkillOneHUD>();   // the skill HUD shows it at level 1
            Assert.Equal("1", Assert.Single(hudSkill).countText.text);
            foreach (var g in EngineLoop.Exceptions.GroupBy(e => e.GetType().Name + " " + e.Message + " @ " + string.Join(" <- ", (e.StackTrace ?? "").Split('\n').Take(3).Select(l => l.Trim()))))
                System.Console.WriteLine($"[{g.Count()}] {g.Key}");
        }

        [Fact]
        public void J26_the_hud_texts_and_bars_follow_the_hero_the_enemies_and_the_damage()
        {
            var hero = InGamePlay.StartRun();
            var hud = InGamePlay.Hud;
            Basic_Weapon.Fire w() => hero.weapon_Scr[hero.weapon_Active].Dofire;
            Assert.True(hud.gameObject.activeInHierarchy);
            Assert.Equal($"{hero.healthReal}/{hero.healthMax}", hud.hpText.text);
            Assert.Equal($"{w().ammoRoomNow}/{w().ammoRoom}", hud.ammoText[0].text);

            var enemy = InGamePlay.Enemy(hero);
            InGamePlay.ShootAt(enemy.transform.position);    // ammo falls, the enemy's bar and the damage numbers show
            Assert.True(enemy.healthReal < 200 && w().ammoRoomNow < w().ammoRoom);
            Assert.Equal($"{w().ammoRoomNow}/{w().ammoRoom}", hud.ammoText[0].text);
            Assert.Equal(51f * w().ammoRoomNow, hud.ammoUI[0].image.rectTransform.sizeDelta.y);
            Assert.Equal(enemy.healthReal.ToString(), enemy.hpBar.hpValueText.text);
            var numbers = SceneBuilder.InGameUI.damageTextRoot.GetComponentsInChildren<DamageShower>().Select(d => d.textBrowser.text);
            Assert.Contains((200 - enemy.healthReal).ToString(), numbers);

            hero.GetInjuerd(10, enemy, 0f, Vector2.zero, DamageType.Firearm, ElementType.Normal, false, true, false, false, false, false, false, false);
            GameHost.Run(0.5f);                               // armour first, then health
            Assert.Equal($"{hero.healthReal}/{hero.healthMax}", hud.hpText.text);
            Assert.Equal(hero.healthReal * 75 + 40, hud.hpContent.sizeDelta.x);
            Assert.Equal(Mathf.Clamp(hero.armorReal + hero.armorRegenAccumulator, 0, hero.armorMax) * 256, hud.armorContent.sizeDelta.x, 1);

            var weak = InGamePlay.Enemy(hero, 5f, hp: 5);     // a kill: its coins and experience are picked up
            InGamePlay.ShootAt(weak.transform.position);
            GameHost.RunUntil(() => hero.backPackScr.coin > 0 && hero.heroGrowthScr.expNow > 0, 6f, "the drops picked up");
            GameHost.Run(0.5f);
            Assert.Equal(hero.backPackScr.coin.ToString(), hud.coin.text);
            Assert.Equal(hero.heroGrowthScr.lvNow.ToString(), hud.lvText.text);
            var g = hero.heroGrowthScr;
            Assert.Equal((float)(g.expNow - g.expLv.Take(g.lvNow - 1).Sum()) / g.expLv[g.lvNow - 1], hud.expBar.fillAmount, 3);

            var slash = hero.slashManager;                    // the sword gauge follows the slash energy
            Assert.Equal(slash.slashEnergy >= slash.slashEnergyMax ? 0.07f : Mathf.Lerp(0.07f, 0.43f, slash.slashEnergy / slash.slashEnergyMax), hud.swordUIGreen.fillAmount, 3);
        }

        [Fact]
        public void J25_pause_hit_stop_bullet_time_and_console_stop_and_resume_game_time()
        {
            var hero = InGamePlay.StartRun();
            var ev = InGamePlay.Events;

            InGamePlay.Tap(Key.Escape);                      // pause
            Assert.True(ev.isPause && ev.PausUI.activeSelf && !ev.FightUI.activeSelf);
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal(hero, ev.pauseMng.heroController);
            float played = ev.stageTime;
            GameHost.Run(1f);
            Assert.Equal(played, ev.stageTime);               // game time stands still
            InGamePlay.Click("ResumeButton");
            GameHost.Run(0.3f);
            Assert.False(ev.isPause || ev.PausUI.activeSelf);
            Assert.Equal(1f, Time.timeScale);
            GameHost.Run(0.5f);
            Assert.True(ev.stageTime > played);

            HitStopController.TriggerHitStop(0.2f, false);   // a hit freezes the frame for 0.2 s
            GameHost.Run(0.05f);
            Assert.Equal(0.02f, Time.timeScale, 3);
            GameHost.Run(0.3f);
            Assert.Equal(1f, Time.timeScale);

            ev.DoBulletTime(0.25f, 1f);                      // slow motion for one real second
            GameHost.Run(0.1f);
            Assert.Equal(0.25f, Time.timeScale);
            GameHost.Run(1.1f);
            Assert.Equal(1f, Time.timeScale);

            Cursor.visible = false;
            InGamePlay.Tap(Key.Backquote);                   // the developer console opens (the cursor shows for it)
            Assert.True(Cursor.visible);
        }
    }
}
