using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod.MaxHelpingHand.Entities;
using Microsoft.Xna.Framework;
using Xunit;

namespace RotationCollab.Tests {
    public class CutsceneTests {
        const string Finale = "<level name=\"a\" x=\"3600\" y=\"-1800\"><entities><player x=\"200\" y=\"120\" />{0}</entities>"
            + "<triggers><RotationCollab_x002F_FinalCutscene id=\"1\" x=\"150\" y=\"50\" width=\"200\" height=\"150\" /></triggers></level>";
        const string Heart = "<MaxHelpingHand_x002F_ReskinnableCrystalHeart id=\"7\" x=\"288\" y=\"100\" sprite=\"rotationcollab_heartgem\" />";

        static void AssertOneRaisedHeart(Level level) {
            ReskinnableCrystalHeart heart = Assert.Single(level.Entities.FindAll<ReskinnableCrystalHeart>());
            Assert.Equal((new Vector2(3888, -1728), "rotationcollab_heartgem"), (heart.Position, heart.sprite.Id));
            Assert.Equal(Player.StNormal, level.Tracker.GetEntity<Player>().StateMachine.State);
        }

        [Fact]
        public void TalkingInTheFinalTriggerPlaysTheFinaleOnce() {
            Level level = Loaded.Play(string.Format(Finale, ""), 600, out string[] said);
            Player player = level.Tracker.GetEntity<Player>();
            Assert.Equal((3864f, Facings.Right), (player.Position.X, player.Facing));
            Assert.Equal(new[] { "RotationCollab_Lobby_Theo_Semi_Final", "RotationCollab_Lobby_Theo_Final" }.Select(k => Dialog.Clean(k)), said);
            AssertOneRaisedHeart(level);
        }

        [Fact]
        public void TheFinaleReusesAHeartAlreadyThere() {
            Level level = Loaded.Play(string.Format(Finale, Heart), 120, out string[] said);
            Assert.Empty(said);
            Assert.Equal(3800f, level.Tracker.GetEntity<Player>().Position.X);
            AssertOneRaisedHeart(level);
        }

        [Fact]
        public void ASkippedFinaleLeavesTheHeartRaised() {
            AssertOneRaisedHeart(Loaded.Play(string.Format(Finale, ""), 60, out _, skip: true));
        }
    }
}
