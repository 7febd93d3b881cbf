/*
 * Opens the finale cutscene once, when the player talks inside this trigger's area.
 */
using RotationCollab.Cutscenes;
using Celeste;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Utils;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using MonoMod.RuntimeDetour;

namespace RotationCollab.Triggers {
    [CustomEntity("RotationCollab/FinalCutscene")]
    public class FinalCutscene : Trigger {
        private readonly TalkComponent talker;
        private bool hasRun;

        public FinalCutscene(EntityData data, Vector2 offset) : base(data, offset) {
            // The talk zone covers the whole trigger; the prompt sits 16 pixels to the right of
            // its origin.
            Add(talker = new TalkComponent(new Rectangle(0, 0, data.Width, data.Height), new Vector2(16, 0), OnTalk));
            talker.PlayerMustBeFacing = false;
            talker.Enabled = true;
        }
        /// <summary>
        /// hasRun and removing the talker together keep a second talk from adding another Finale.
        /// </summary>
        private void OnTalk(Player player) {
            if (!hasRun) {

                // Passes a null trigger and a fixed event ID into the Finale cutscene.
                Scene.Add(new Finale(null, player, "RotationCollab/Finale"));
                hasRun = true;
                talker.RemoveSelf();
            }
        }
    }
}
