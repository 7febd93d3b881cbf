/*
 * These tests drive the lobby cutscenes through whole frames of a loaded level and check what the
 * cutscenes leave behind: the lines printed as dialog, the player's position, facing and state,
 * session flags, entity positions, the music and the scene that follows. Each test builds a room
 * from map XML and enters it through Loaded.Play or Loaded.Enter, with Talk and Confirm held where
 * needed. It then runs a fixed number of Engine updates and asserts on the Level it got back,
 * whose room offset turns every placed x and y into a world position.
 */
using System.Collections.Generic;
using System.Linq;
using Bitsbolts.Entities;
using Celeste;
using Celeste.Mod.CollabUtils2.UI;
using Monocle;
using Celeste.Mod.MaxHelpingHand.Entities;
using Microsoft.Xna.Framework;
using Xunit;

namespace RotationCollab.Tests {
    public class CutsceneTests {
        /// <summary>
        /// The room sits at world (3600, -1800), and the trigger spans local x 150 to 350 and y 50
        /// to 200, so the player placed at (200, 120) starts inside it; {0} takes extra entities
        /// such as Heart.
        /// </summary>
        const string Finale = "<level name=\"a\" x=\"3600\" y=\"-1800\"><entities><player x=\"200\" y=\"120\" />{0}</entities>"
            + "<triggers><RotationCollab_x002F_FinalCutscene id=\"1\" x=\"150\" y=\"50\" width=\"200\" height=\"150\" /></triggers></level>";
        /// <summary>
        /// Placed at world (3888, -1700), while AssertOneRaisedHeart expects y -1728, 28 pixels
        /// higher.
        /// </summary>
        const string Heart = "<MaxHelpingHand_x002F_ReskinnableCrystalHeart id=\"7\" x=\"288\" y=\"100\" sprite=\"rotationcollab_heartgem\" />";

        static void AssertOneRaisedHeart(Level level) {
            ReskinnableCrystalHeart heart = Assert.Single(level.Entities.FindAll<ReskinnableCrystalHeart>());
            // Whether the heart was already there or the finale spawned it, it must end at the
            // same spot with the same skin.
            Assert.Equal((new Vector2(3888, -1728), "rotationcollab_heartgem"), (heart.Position, heart.sprite.Id));
            Assert.Equal(Player.StNormal, level.Tracker.GetEntity<Player>().StateMachine.State);
        }

        [Fact]
        public void TalkingInTheFinalTriggerPlaysTheFinaleOnce() {
            Level level = Loaded.Play(string.Format(Finale, ""), 600, out string[] said);
            Player player = level.Tracker.GetEntity<Player>();
            // 3864 is the room's x 3600 plus 264, so the finale walked the player 64 pixels right
            // of its placed x 200 and left it facing right.
            Assert.Equal((3864f, Facings.Right), (player.Position.X, player.Facing));
            Assert.Equal(new[] { "RotationCollab_Lobby_Theo_Semi_Final", "RotationCollab_Lobby_Theo_Final" }.Select(k => Dialog.Clean(k)), said);
            AssertOneRaisedHeart(level);
        }

        [Fact]
        public void TheFinaleReusesAHeartAlreadyThere() {
            // The extra heart makes the finale take the path where no dialog is said.
            Level level = Loaded.Play(string.Format(Finale, Heart), 120, out string[] said);
            Assert.Empty(said);
            // 3800 is 3600 plus the player's placed 200, so here the player has not been moved.
            Assert.Equal(3800f, level.Tracker.GetEntity<Player>().Position.X);
            AssertOneRaisedHeart(level);
        }

        [Fact]
        public void ASkippedFinaleLeavesTheHeartRaised() {
            // Skipping after one frame must still leave the heart raised and the player in the
            // normal state once 60 more frames have run.
            AssertOneRaisedHeart(Loaded.Play(string.Format(Finale, ""), 60, out _, skip: true));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheSemiFinalSetsOffTheAlarmUnlessItWasSetOff(bool alarmActivated) {
            // Audio's current music is static, so it is cleared first; the check further down then
            // sees only what this level set.
            Audio.SetMusic(null);
            Level level = Loaded.Play("<level name=\"a\" x=\"3000\" y=\"-1800\"><entities><player x=\"300\" y=\"100\" /><finalBoss id=\"1\" x=\"700\" y=\"100\" />"
                + "<fallingBlock id=\"2\" x=\"400\" /><fallingBlock id=\"3\" x=\"500\" /></entities><triggers>"
                + "<eventTrigger id=\"4\" x=\"250\" y=\"50\" width=\"100\" height=\"100\" event=\"RotationCollab/BadelineSemiFinal\" /></triggers></level>",
                900, out string[] said, false, alarmActivated ? new[] { "alarm_activated" } : new string[0]);
            string[] keys = { "RotationCollab_Lobby_Badeline_Where_Heart", "RotationCollab_Lobby_Intruder_Alert", "RotationCollab_Lobby_Badeline_Shut_Up", "RotationCollab_Lobby_Badeline_Trapped" };
            // If the alarm flag was set beforehand, none of the four lines is said.
            Assert.Equal(alarmActivated ? new string[0] : keys.Select(k => Dialog.Clean(k)), said);
            // The flags end up the same either way, so the event sets the two other alarm flags
            // even when it skips the dialog.
            Assert.Equal(new HashSet<string> { "alarm_activated", "alarmStarted", "alarmBurned" }, level.Session.Flags);
            // The blocks give no y, so they start at the room's top, -1800; without the preset
            // flag they must have dropped 120 pixels, to -1680.
            Assert.All(level.Entities.FindAll<FallingBlock>(), b => Assert.Equal(alarmActivated ? -1800 : -1680, b.Position.Y));
            Assert.Empty(level.Entities.FindAll<FinalBossBeam>());
            Sprite boss = level.Entities.FindFirst<FinalBoss>().Sprite;
            Assert.Equal(("idle", true), (boss.CurrentAnimationID, boss.FlipX));
            Assert.Equal("event:/drarinix_rotationcollab_music", Audio.CurrentMusic);
            Assert.Equal(Player.StNormal, level.Tracker.GetEntity<Player>().StateMachine.State);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheCreditsScrollInRoomE6AndExitToTheLobbyOnConfirm(bool confirm) {
            using (new Loaded()) {
                // Set before entering, so the button is held from the first frame; Loaded.Dispose
                // releases it.
                Input.MenuConfirm.Pressed = confirm;
                Level level = Loaded.Enter("Other/Map", "<level name=\"a\"><entities><player x=\"10\" y=\"10\" /></entities><triggers>"
                    + "<eventTrigger id=\"4\" width=\"100\" height=\"100\" event=\"RotationCollab/Credits\" /></triggers></level><level name=\"e6\" x=\"1000\" />");
                CreditsScroller scroller = Loaded.Frames(1).Entities.FindFirst<CreditsScroller>();
                // needed is the frame count for a scroll of 75 units a second at 60 updates a
                // second, so an EndScroll of 1500 would give 1500 / 75 * 60 = 1200 frames.
                int frames = 0, needed = (int) (scroller.EndScroll / 75 * 60);
                float scroll = 0;
                // The loop ends once the level stops being the scene, or after a margin of 60
                // frames past needed.
                for (; Engine.Scene == level && frames < needed + 60; frames++) {
                    // Read before each update, so scroll keeps the last value seen while the level
                    // was still the scene.
                    scroll = scroller.Scroll;
                    Engine.Update();
                }
                Assert.Equal("e6", level.Session.Level);
                Assert.Equal(scroller.EndScroll, scroll);
                Assert.Equal(confirm, Engine.Scene is LevelExitToLobby { mode: LevelExit.Mode.Completed });
                // With Confirm held, the exit must come within two frames after the scroll ends;
                // without it, the loop runs its full needed + 60 frames and no exit happens.
                Assert.InRange(frames, confirm ? needed : needed + 60, confirm ? needed + 2 : needed + 60);
            }
        }
    }
}
