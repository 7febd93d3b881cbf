/*
 * Defines a trigger with no behaviour of its own. CollabUIHandler recognises it by type and reads
 * its map attribute.
 */
using Celeste;
using Celeste.Mod.Entities;
using Monocle;
using Celeste.Mod;
using Microsoft.Xna.Framework;

namespace RotationCollab.Triggers {
    [CustomEntity("RotationCollab/FakeChapterPanel")]
    [Tracked(false)]
    public class FakeChapterPanel : Trigger {
        public FakeChapterPanel(EntityData data, Vector2 offset) : base(data, offset) {
        }
    }
}
