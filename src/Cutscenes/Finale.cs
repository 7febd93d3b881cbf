/*
 * Plays the lobby finale that brings out the crystal heart. If no ReskinnableCrystalHeart exists
 * yet, the player walks to a fixed spot, two dialogs play and a new heart rises into place between
 * them. Otherwise the existing heart is reused. OnEnd runs whether the cutscene finished or was
 * skipped, so it creates or finds the heart if needed and snaps it to its final height.
 */
using Celeste;
using Celeste.Mod.Entities;
using Celeste.Mod.MaxHelpingHand.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections;
using System.Collections.Generic;
using MonoMod.RuntimeDetour;

namespace RotationCollab.Cutscenes
{
    [CustomEvent("RotationCollab/Finale")]
    class Finale : CutsceneEntity
    {

        private readonly Player player;
        private ReskinnableCrystalHeart heart;
        private EntityData heartdata;


        public Finale(EventTrigger trigger, Player player, string eventID) : base(true, false)
        {
            this.player = player;

            // Builds the heart's entity data up front so both the coroutine and OnEnd can spawn
            // it; collecting the heart sets the "post_final" flag.
            heartdata = new EntityData
            {
                Name = "MaxHelpingHand/ReskinnableCrystalHeart",
                ID = 11000,
                Position = Vector2.Zero,
                Width = 2,
                Height = 2,
                Nodes = new Vector2[] { },
                Values = new Dictionary<string, object>
                {
                    ["disableGhostSprite"] = true,
                    ["sprite"] = "rotationcollab_heartgem",
                    ["flagOnCollect"] = "post_final"
                }
            };
        }

        IEnumerator Cutscene()
        {
            // A heart already in the room means the finale has played before, so the walk and
            // dialog are skipped.
            if (Level.Entities.FindAll<ReskinnableCrystalHeart>().Count == 0)
            {
                heartdata.Level = Level.Session.LevelData;

                player.StateMachine.State = Player.StDummy;
                yield return player.DummyWalkTo(3864f, false, 1f, false);
                player.Facing = Facings.Right;

                yield return Textbox.Say("RotationCollab_Lobby_Theo_Semi_Final");

                heart = new ReskinnableCrystalHeart(heartdata, new Vector2(3888, -1664));
                Level.Add(heart);

                // The heart rises 2 px per frame for 32 frames, 64 px in all: from y = -1664 to
                // -1728, the height OnEnd sets.
                for (int i = 0; i < 32; i++)
                {
                    heart.Position += new Vector2(0, -2);
                    yield return null;
                }
                yield return Textbox.Say("RotationCollab_Lobby_Theo_Final");
            }
            else
            {
                heart = Level.Entities.FindFirst<ReskinnableCrystalHeart>();
            }

            EndCutscene(Level);
        }

        public override void OnBegin(Level level)
        {
            Add(new Coroutine(Cutscene()));
        }

        public override void OnEnd(Level level)
        {
            player.StateMachine.State = Player.StNormal;
            // The heart is null if the cutscene was skipped before the coroutine assigned it.
            if (heart == null)
            {
                if (Level.Entities.FindAll<ReskinnableCrystalHeart>().Count == 0)
                {
                    heart = new ReskinnableCrystalHeart(heartdata, new Vector2(3888, -1664));
                    Level.Add(heart);
                }
                else
                {
                    heart = level.Entities.FindFirst<ReskinnableCrystalHeart>();
                }
            }
            // The heart is placed here even when the rise finished, so played and skipped runs end
            // with it in the same spot.
            heart.Position = new Vector2(3888, -1728);
        }
    }
}
