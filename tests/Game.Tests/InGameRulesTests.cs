// Rules of the in-run area the jobs rest on: when a pause is refused or kept, the tutorial's
// counting, and the audio manager's one-track and per-clip rules.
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
        /// <summary>
        /// One level up and a level check bring up the upgrade cards. The wait ends only once the
        /// cards are shown and no longer busy, so the clicks that follow reach a ready panel.
        /// </summary>
        static void OpenCards(Basic_CharactorController hero)
        {
            hero.heroGrowthScr.LvUp(1);
            InGamePlay.Map.LvCheck();
            GameHost.RunUntil(() => SceneBuilder.UpgradeMng.gameObject.activeInHierarchy && !SceneBuilder.UpgradeMng.isBusy, 3f, "the cards");
        }

        [Fact]
        public void A_pause_is_refused_over_the_cards_and_kept_while_a_pause_submenu_is_open()
        {
            var hero = InGamePlay.StartRun();
            var ev = InGamePlay.Events;
            OpenCards(hero);
            // Escape over the open cards does not pause. Picking the first card then closes them.
            InGamePlay.Tap(Key.Escape);
            Assert.False(ev.isPause);
            UIInput.Click(SceneBuilder.UpgradeMng.skillPannels[0].gameObject);
            GameHost.RunUntil(() => !SceneBuilder.UpgradeMng.gameObject.activeInHierarchy, 3f, "the cards to close");

            InGamePlay.Tap(Key.Escape);
            Assert.True(ev.isPause);
            InGamePlay.Click("OptionsButton");               // in the options the pause key does not resume
            InGamePlay.Tap(Key.Escape);
            GameHost.Run(0.3f);
            // Inside the options (nowLayer 1) the pause holds. Back returns the selection to
            // OptionsButton, and only then does Escape resume, with Time.timeScale back at 1.
            Assert.True(ev.isPause && ev.pauseScr.nowLayer == 1);
            UIInput.Click(ev.pauseScr.optionUI.transform.Find("RootPanel/BackButton").gameObject);
            Assert.Equal("OptionsButton", EventSystem.current.currentSelectedGameObject.name);
            InGamePlay.Tap(Key.Escape);
            GameHost.Run(0.3f);
            Assert.False(ev.isPause);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void A_tutorial_task_counts_only_its_own_kind_up_to_its_goal()
        {
            GameHost.Boot();
            MenuPlayer.ToMenu();
            MenuPlayer.Click("StartButton");
            var t = SceneBuilder.TutorialMng;
            // Waits until the first step is active (state 1) and no cinematic plays, so the counts
            // below reach a live task.
            GameHost.RunUntil(() => t.currentStepIndex == 0 && !t.isCinematicPlaying && t.tutorialSteps[0].state == 1, 20f, "the first task");
            // A UseSkill count leaves this movement task at 0. Adding 5 of its own kind stops at
            // the goal of 2 and sets state 2. The progress index moves to 1 only afterwards,
            // within 2 s.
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
            // Asking for the track that is already playing adds no new PlayedLog entry.
            int plays = AudioSource.PlayedLog.Count(p => p.clip == track);
            am.PlayBGM(track);
            Assert.Equal(plays, AudioSource.PlayedLog.Count(p => p.clip == track));

            var clip = SceneBuilder.InGameEventsScr.lvUpAudio;
            // Six plays of one clip at once leave only five sources playing it. An unknown sound
            // name gives back emptySource.
            var sources = Enumerable.Range(0, 6).Select(_ => am.PlaySFXAtPosition(clip, Vector3.zero)).ToList();
            Assert.Equal(5, sources.Count(s => s.isPlaying && s.clip == clip));
            Assert.Same(am.emptySource, am.PlaySFX("NoSuchSound"));
        }
    }
}
