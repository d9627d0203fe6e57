// Rules of the in-run area the jobs rest on: reroll prices and refusals, when a pause is refused or
// kept, bullet time across a pause, hit stop after a defeat, the defeat screen's numbers, the
// tutorial's counting, and the audio manager's one-track and per-clip rules.
using System.Linq;
using GlobalSettings;
using Play;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    public class InGameRulesTests
    {
        static void OpenCards(Basic_CharactorController hero)
        {
            hero.heroGrowthScr.LvUp(1);
            InGamePlay.Map.LvCheck();
            GameHost.RunUntil(() => SceneBuilder.UpgradeMng.gameObject.activeInHierarchy && !SceneBuilder.UpgradeMng.isBusy, 3f, "the cards");
        }

        [Fact]
        public void Rerolls_cost_more_each_time_up_to_200_and_a_reroll_without_the_coins_is_refused()
        {
            var hero = InGamePlay.StartRun();
            var mng = SceneBuilder.UpgradeMng;
            OpenCards(hero);
            var costs = new System.Collections.Generic.List<int>();
            hero.backPackScr.coin = 1000;
            for (int i = 0; i < 6; i++)
            {
                int before = hero.backPackScr.coin;
                InGamePlay.Click("RerollButton");
                GameHost.RunUntil(() => !mng.isBusy, 2f, "the new cards");
                costs.Add(before - hero.backPackScr.coin);
            }
            Assert.Equal(new[] { 20, 40, 80, 120, 200, 200 }, costs);
            hero.backPackScr.coin = 150;
            AudioSource.PlayedLog.Clear();
            InGamePlay.Click("RerollButton");
            GameHost.Run(0.3f);
            Assert.Equal(150, hero.backPackScr.coin);
            Assert.Contains(AudioSource.PlayedLog, p => p.clip == mng.failAudio.name);
        }

        [Fact]
        public void A_pause_is_refused_over_the_cards_and_kept_while_a_pause_submenu_is_open()
        {
            var hero = InGamePlay.StartRun();
            var ev = InGamePlay.Events;
            OpenCards(hero);
            InGamePlay.Tap(Key.Escape);
            Assert.False(ev.isPause);
            UIInput.Click(SceneBuilder.UpgradeMng.skillPannels[0].gameObject);
            GameHost.RunUntil(() => !SceneBuilder.UpgradeMng.gameObject.activeInHierarchy, 3f, "the cards to close");

            InGamePlay.Tap(Key.Escape);
            Assert.True(ev.isPause);
            InGamePlay.Click("OptionsButton");               // in the options the pause key does not resume
            InGamePlay.Tap(Key.Escape);
            GameHost.Run(0.3f);
            Assert.True(ev.isPause && ev.pauseScr.nowLayer == 1);
            InGamePlay.Click("OptionsBackButton");
            Assert.Equal("OptionsButton", EventSystem.current.currentSelectedGameObject.name);
            InGamePlay.Tap(Key.Escape);
            GameHost.Run(0.3f);
            Assert.False(ev.isPause);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void Bullet_time_keeps_its_rest_over_a_pause_and_a_defeat_ends_every_time_effect()
        {
            var hero = InGamePlay.StartRun();
            var ev = InGamePlay.Events;
            ev.DoBulletTime(0.5f, 1f);
            GameHost.Run(0.4f);
            InGamePlay.Tap(Key.Escape);
            Assert.Equal(0f, Time.timeScale);
            GameHost.Run(2f);                                // the paused time does not count
            InGamePlay.Click("ResumeButton");
            GameHost.Run(0.3f);
            Assert.Equal(0.5f, Time.timeScale);
            GameHost.Run(0.6f);
            Assert.Equal(1f, Time.timeScale);

            SceneBuilder.Gpc.isDemo = true;                  // a demo build has no console
            Cursor.visible = false;
            InGamePlay.Tap(Key.Backquote);
            Assert.False(Cursor.visible);

            InGamePlay.Enemy(hero, 14f, 100000);             // one kill (the area not cleared), then the hero falls: the defeat screen and its numbers
            var enemy = InGamePlay.Enemy(hero, 5f, 5);
            InGamePlay.ShootAt(enemy.transform.position);
            GameHost.Run(1.5f);
            int points = UnlockDataManager.Instance.currentGrowPoints;
            hero.GetInjuerd(99999, enemy, 0f, Vector2.zero, DamageType.True, ElementType.Normal, false, true, false, false, false, false, false, false);
            var over = ev.GameOverMenu.GetComponent<GameOverUIManager>();
            GameHost.RunUntil(() => ev.GameOverMenu.activeSelf, 5f, "the defeat screen");
            HitStopController.TriggerHitStop(0.5f, false);   // refused once the run is over
            EngineLoop.Frame();
            Assert.Equal(1f, Time.timeScale);
            Assert.True(over.loseTitle.activeSelf && !over.winTitle.activeSelf);
            Assert.Equal(("1", ev.rPointSave.ToString()), (over.killText.text, over.pointText.text));
            Assert.Equal(points + ev.rPointSave, UnlockDataManager.Instance.currentGrowPoints);
            Assert.True(UnlockDataManager.Instance.IsNewDiscovery("WeaponMod/DrillBullet")); // no deeper than before: the pity unlock
            InGamePlay.Tap(Key.Escape);                      // no pause over the defeat screen
            Assert.False(ev.isPause);
        }

        [Fact]
        public void A_tutorial_task_counts_only_its_own_kind_up_to_its_goal()
        {
            GameHost.Boot();
            MenuPlayer.ToMenu();
            MenuPlayer.Click("StartButton");
            var t = SceneBuilder.TutorialMng;
            GameHost.RunUntil(() => t.currentStepIndex == 0 && !t.isCinematicPlaying && t.tutorialSteps[0].state == 1, 20f, "the first task");
            t.AddTaskCount(TutorialManager.TutorialTaskType.UseSkill, 5);
            Assert.Equal(0, t.tutorialSteps[0].count);
            t.AddTaskCount(TutorialManager.TutorialTaskType.CompleteBasicMovement, 5);
            Assert.Equal((2, 2), (t.tutorialSteps[0].count, t.tutorialSteps[0].state));
            Assert.Equal(0, InGamePlay.Events.tutorialProgressIndex);
            GameHost.RunUntil(() => InGamePlay.Events.tutorialProgressIndex == 1, 2f, "the next task kept as the progress");
        }

        [Fact]
        public void The_same_track_is_not_restarted_and_one_clip_plays_at_most_five_times_at_once()
        {
            InGamePlay.StartRun();
            var am = AudioManager.Instance;
            var track = am.GetActiveBGMSource().clip.name;
            int plays = AudioSource.PlayedLog.Count(p => p.clip == track);
            am.PlayBGM(track);
            Assert.Equal(plays, AudioSource.PlayedLog.Count(p => p.clip == track));

            var clip = SceneBuilder.InGameEventsScr.lvUpAudio;
            var sources = Enumerable.Range(0, 6).Select(_ => am.PlaySFXAtPosition(clip, Vector3.zero)).ToList();
            Assert.Equal(5, sources.Count(s => s.isPlaying && s.clip == clip));
            Assert.Same(am.emptySource, am.PlaySFX("NoSuchSound"));
        }
    }
}
