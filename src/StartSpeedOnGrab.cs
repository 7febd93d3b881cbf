/*
 * Declares a placeable marker entity that starts a map's speed berry timer as soon as the timer
 * display wakes. A global Entity.Awake hook checks each woken SpeedBerryTimerDisplay. The timer
 * starts when the scene tracks at least one marker and at least one SpeedBerry.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CollabUtils2.Entities;
using Celeste.Mod.CollabUtils2.UI;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace RotationCollab
{
    /// <summary>
    /// Tracked so the Tracker can count instances of this marker in the Awake hook.
    /// </summary>
    [CustomEntity("RotationCollab/StartSpeedOnGrab")]
    [Tracked]
    public class StartSpeedOnGrab : Entity
    {
        // Hooked methods

        [OnLoad]
        public static void Load()
        {
            On.Monocle.Entity.Awake += OnEntityAwake;
        }

        [OnUnload]
        public static void Unload()
        {
            On.Monocle.Entity.Awake -= OnEntityAwake;
        }

        /// <summary>
        /// Placed at the origin and disabled for collision, update and drawing, since only its
        /// presence is read.
        /// </summary>
        public StartSpeedOnGrab(EntityData data, Vector2 offset) : base(Vector2.Zero)
        {
            Collidable = false;
            Active = false;
            Visible = false;
        }

        // Is actually SpeedBerryTimerDisplay.Awake
        private static void OnEntityAwake(On.Monocle.Entity.orig_Awake orig, Entity self, Scene scene)
        {
            orig.Invoke(self, scene);
            // Checks the scene before querying the Tracker, since the entity may not belong to
            // one.
            if (self is SpeedBerryTimerDisplay timer
                && self.Scene != null
                && self.Scene.Tracker.CountEntities<StartSpeedOnGrab>() > 0
                && self.Scene.Tracker.CountEntities<SpeedBerry>() > 0)
            {
                timer.StartTimer();
            }
        }
    }
}
