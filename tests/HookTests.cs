/*
 * These tests check the mod's hooks on other mods and on level loading: which entities a gym flag
 * keeps from being built, the sprite given to VivHelper's player playback, when the speed berry
 * timer starts, and how fake chapter panels replace the real ones in the lobby UI. Each test
 * registers modules through Loaded, enters a map by SID from room XML and inspects the built level
 * or the module's state. Most cases pair a gym or lobby SID with another SID to show that a hook
 * acts only there.
 */
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod.CollabLobbyUI;
using Celeste.Mod.CollabUtils2.Triggers;
using Celeste.Mod.CollabUtils2.UI;
using Microsoft.Xna.Framework;
using MonoMod.Utils;
using VivHelper.Entities;
using Xunit;

namespace RotationCollab.Tests {
    public class HookTests {
        /// <summary>
        /// Sorting makes the comparison independent of the order in which entities were added.
        /// </summary>
        static int[] Built(Level level) => level.Entities.Where(e => e is not Player).Select(e => e.SourceId.ID).OrderBy(id => id).ToArray();

        /// <summary>
        /// Room A-04 gets falling blocks 160 and 767, and every other room gets 182, 996, 774, 1590
        /// and 772, so that the IDs left after loading show what a flag removed.
        /// </summary>
        static string Talkers(string room) =>
            $"<level name=\"{room}\"><entities>" + string.Concat((room == "A-04" ? new[] { 160, 767 } : new[] { 182, 996, 774, 1590, 772 }).Select(id => $"<fallingBlock id=\"{id}\" />")) + "</entities></level>";

        /// <summary>
        /// For example, theo_chatcooler in A-01 keeps 182 and 996 and drops 772, 774 and 1590, and
        /// theo_beforerace drops all five.
        /// </summary>
        [Theory]
        [InlineData("A-04", null, new[] { 160, 767 })]
        [InlineData("A-01", "theo_chatcooler", new[] { 182, 996 })]
        [InlineData("A-01", "theo_askracecooler", new[] { 182, 772, 774, 1590 })]
        [InlineData("A-01", "theo_beforerace", new int[0])]
        public void GymFlagsPickTheTalkerStateThatIsBuilt(string room, string flag, int[] built) {
            using (new Loaded())
                Assert.Equal(built, Built(Loaded.Enter(Loaded.Gym, Talkers(room), flag == null ? new string[0] : new[] { flag })));
        }

        [Fact]
        public void GymFlagsLeaveOtherMapsAlone() {
            using (new Loaded()) {
                Level level = Loaded.Enter("Other/Map", Talkers("A-01"), "theo_chatcooler");
                // The same room and flag on another map add nothing to DoNotLoad, so all five
                // blocks are built.
                Assert.Empty(level.Session.DoNotLoad);
                Assert.Equal(new[] { 182, 772, 774, 996, 1590 }, Built(level));
            }
        }

        [Theory]
        [InlineData(Loaded.Gym, true, "rotationcollab_theo_player_playback")]
        [InlineData("Other/Map", true, "player_playback")]
        [InlineData(Loaded.Gym, false, "player_playback")]
        public void TheoPlaybackSkinsVivHelpersPlaybackInTheGymOnly(string sid, bool vivHelper, string sprite) {
            // FrameMetadata is static and outlives each Loaded, so it is emptied before the check
            // on what registration adds.
            PlayerSprite.FrameMetadata.Clear();
            using (new Loaded(vivHelper: vivHelper)) {
                Level level = Loaded.Enter(sid, "<level name=\"A-01\"><entities><VivHelper_x002F_CustomPlayerPlayback id=\"5\" /></entities></level>");
                Assert.Equal(sprite, level.Entities.FindFirst<CustomPlayerPlayback>().Sprite.Id);
                // The Theo playback sprite's metadata is registered only when VivHelper is loaded,
                // even outside the gym.
                Assert.Equal(vivHelper, PlayerSprite.FrameMetadata.ContainsKey("rotationcollab_theo_player_playback"));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheMarkerStartsTheSpeedBerryTimerAsItAwakes(bool marker) {
            using (new Loaded()) {
                string entities = "<CollabUtils2_x002F_SpeedBerry id=\"2\" />" + (marker ? "<RotationCollab_x002F_StartSpeedOnGrab id=\"1\" />" : "");
                SpeedBerryTimerDisplay timer = Loaded.Enter("Other/Map", $"<level name=\"a\"><entities>{entities}</entities></level>").Entities.FindFirst<SpeedBerryTimerDisplay>();
                // At the fixed 1/60 step, 30 frames are half a second, so a running timer passes
                // 0.4 with a margin.
                Loaded.Frames(30);
                Assert.Equal(marker, timer.TimerRunning);
                Assert.Equal(marker, timer.Time > 0.4f);
            }
        }

        /// <summary>
        /// Reads CollabLobbyUIModule's private triggers dictionary through MonoMod's DynamicData
        /// and lists each entry as its trigger's type name and map, joined into a single string in
        /// dictionary order.
        /// </summary>
        static string Triggers() => string.Join(", ", DynamicData.For(CollabLobbyUIModule.Instance).Get<Dictionary<Trigger, string>>("triggers").Select(t => $"{t.Key.GetType().Name} {t.Value}"));

        [Theory]
        [InlineData(Loaded.Lobby, true, "FakeChapterPanel a, FakeChapterPanel b", "a, b")]
        [InlineData(Loaded.Lobby, false, "", "real")]
        [InlineData("Other/Map", true, "ChapterPanelTrigger real", "a, b")]
        public void FakeChapterPanelsStandInForTheRealOnesInTheLobby(string sid, bool fakes, string triggers, string maps) {
            using (new Loaded(lobbyUI: true)) {
                string panels = "<CollabUtils2_x002F_ChapterPanelTrigger id=\"4\" map=\"real\" />"
                    + (fakes ? "<RotationCollab_x002F_FakeChapterPanel id=\"2\" map=\"a\" /><RotationCollab_x002F_FakeChapterPanel id=\"3\" map=\"b\" />" : "");
                Loaded.Enter(sid, $"<level name=\"a\"><triggers>{panels}</triggers></level>");
                Assert.Equal(triggers, Triggers());
                Assert.Equal(maps, string.Join(", ", CollabLobbyUIModule.Instance.LobbyMaps));
            }
        }

        [Fact]
        public void LeavingTheLobbyEndsThePanelHook() {
            using (new Loaded(lobbyUI: true)) {
                Level level = Loaded.Enter(Loaded.Lobby, "<level name=\"a\" />");
                // Creating a SaveAndQuit exit from the lobby session must end the hook, so a
                // trigger built afterwards registers as a plain ChapterPanelTrigger.
                new LevelExit(LevelExit.Mode.SaveAndQuit, level.Session);
                new ChapterPanelTrigger(new EntityData { Values = new() { ["map"] = "real" } }, Vector2.Zero);
                Assert.Equal("ChapterPanelTrigger real", Triggers());
            }
        }
    }
}
