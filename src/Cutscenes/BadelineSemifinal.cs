/*
 * Plays a scripted alarm scene once in the shop. Badeline asks about a heart, an intruder alarm
 * blinks and lowers every falling block, and her laser shot stops the alarm. A session flag set in
 * OnEnd makes later runs end at once. Cutscene is the main coroutine. It starts ShopAlarm and
 * AimLaser as extra coroutines and sets the four alarm* flags that drive the map. OnEnd runs
 * whether the scene finishes or is skipped, so it writes the same final state in both cases and
 * tears down whatever the coroutines created.
 */
using System.Collections;
using System.Collections.Generic;

using Celeste;
using Microsoft.Xna.Framework;
using MonoMod.RuntimeDetour;

using Monocle;
using Celeste.Mod;
using Celeste.Mod.Entities;

namespace RotationCollab.Cutscenes {
    [CustomEvent("RotationCollab/BadelineSemiFinal")]
    class BadelineSemiFinal : CutsceneEntity {
        /// <summary>
        /// Kept from the constructor: Cutscene walks this player and OnEnd returns it to the normal
        /// state.
        /// </summary>
        readonly Player player;
        /// <summary>
        /// ShopAlarm checks this at the top of each cycle, so clearing it stops the blinking once
        /// the cycle in progress ends.
        /// </summary>
        bool playAlarm = false;
        Coroutine alarmCoroutine;
        Coroutine laserCoroutine;
        List<FallingBlock> fallingBlocks;

        /// <summary>
        /// Found in Cutscene as the first FinalBoss in the level; OnEnd also uses it.
        /// </summary>
        FinalBoss npc;
        /// <summary>
        /// Stays null until the shot begins, so OnEnd removes it only if it was created.
        /// </summary>
        FinalBossBeam laser;
        /// <summary>
        /// Added to the boss entity, so its charge sound plays at the boss.
        /// </summary>
        SoundSource laserSFX;
        public BadelineSemiFinal(EventTrigger trigger, Player player, string eventID) : base() {
            this.player = player;
        }
        public override void Awake(Scene scene) {
            base.Awake(scene);
        }
        /// <summary>
        /// Pulses the shop_alarm flag while playAlarm is set: on for 0.2 s, then off for 1 s, so
        /// one blink every 1.2 s.
        /// </summary>
        private IEnumerator ShopAlarm() {
            Session session = Level.Session;
            while (playAlarm) {
                session.SetFlag("shop_alarm", true);
                yield return 0.2f;
                session.SetFlag("shop_alarm", false);
                yield return 1f;
            }
        }
        /// <summary>
        /// Every frame, re-aims the beam from the boss's beam origin toward a fixed world point for
        /// as long as laser is set; OnEnd cancels this coroutine.
        /// </summary>
        private IEnumerator AimLaser() {
            while (laser != null) {
                laser.angle = Calc.Angle(npc.BeamOrigin, new Vector2(3800f, -1624f));
                yield return null;
            }
        }
        /// <summary>
        /// Looks up the falling blocks and the boss before branching, because both branches and
        /// OnEnd rely on npc.
        /// </summary>
        private IEnumerator Cutscene() {
            fallingBlocks = Level.Entities.FindAll<FallingBlock>();
            npc = Level.Entities.FindFirst<FinalBoss>();
            npc.Sprite.Play("idle");
            Session session = Level.Session;
            npc.Sprite.FlipX = true;
            //////////SKIP LOGIC//////////
            if (session.GetFlag("alarm_activated")) {
                // OnEnd sets alarm_activated, so any later run ends here and only reapplies the
                // finished state.
                EndCutscene(Level);
            }
            //////////YAPPY SHIT//////////
            else {
                // Clears the four alarm flags so the map starts from the pre-alarm state before
                // the scripted steps turn them on.
                session.SetFlag("alarmStarted", false);
                session.SetFlag("alarmBurned", false);
                session.SetFlag("alarmFlashing", false);
                session.SetFlag("alarmExtend", false);
                // The dummy state holds the player still for the scripted walk; OnEnd sets it back to normal.
                player.StateMachine.State = Player.StDummy;
                yield return player.DummyWalkTo(3320f);
                yield return CameraTo(new Vector2(3630f, -1648f), 2);
                yield return Textbox.Say("RotationCollab_Lobby_Badeline_Where_Heart");
                yield return 0.1f;
                playAlarm = true;
                // Kept in a field so OnEnd can cancel it if the scene is skipped mid-alarm.
                alarmCoroutine = new Coroutine(ShopAlarm());
                Add(alarmCoroutine);
                Audio.SetMusic("event:/drarinix_rotationcollab_alarm");
                yield return Textbox.Say("RotationCollab_Lobby_Intruder_Alert");
                session.SetFlag("alarmStarted", true);
                session.SetFlag("alarmExtend", true);
                // Sixty frames of MoveV(2) lower every falling block by 2 × 60 = 120 pixels, one
                // step per frame.
                for (int i = 0; i < 60; i++) {
                    fallingBlocks.ForEach(fb => {
                        fb.MoveV(2);
                    });
                    yield return null;
                }
                yield return 0.833f;
                session.SetFlag("alarmExtend", false);
                session.SetFlag("alarmFlashing", true);
                yield return 1.2f;
                npc.Sprite.FlipX = false;
                yield return Textbox.Say("RotationCollab_Lobby_Badeline_Shut_Up");
                laserSFX = new SoundSource();
                npc.Add(laserSFX);
                laserSFX.Play("event:/char/badeline/boss_laser_charge");
                npc.Sprite.Play("attack2Begin", true);
                // Taken from the engine pool and bound to the boss; AimLaser then overrides its
                // angle each frame.
                laser = Engine.Pooler.Create<FinalBossBeam>();
                laser.boss = npc;
                Level.Add(laser);
                laserCoroutine = new Coroutine(AimLaser());
                Add(laserCoroutine);
                laser.beamSprite.Play("charge");
                yield return 0.9f;
                npc.Sprite.Play("attack2Lock", true);
                laser.beamSprite.Play("lock");
                yield return 0.5f;
                // The flashing flag switches to the burned flag at the moment the beam fires.
                session.SetFlag("alarmFlashing", false);
                session.SetFlag("alarmBurned", true);
                laser.beamSprite.Play("shoot");
                laserSFX.Stop();
                Audio.Play("event:/char/badeline/boss_laser_fire", npc.Position);
                npc.Sprite.Play("attack2Recoil");
                yield return 0.1f;
                Audio.SetMusic("event:/drarinix_rotationcollab_music");
                // Ends the ShopAlarm loop once its current cycle finishes; OnEnd clears shop_alarm
                // anyway.
                playAlarm = false;
                yield return 0.2f;
                npc.Sprite.FlipX = true;
                yield return Textbox.Say("RotationCollab_Lobby_Badeline_Trapped");
                EndCutscene(Level);
            }
        }
        public override void OnBegin(Level level) {
            Add(new Coroutine(Cutscene()));
        }
        /// <summary>
        /// Runs after both a full play and a skip. It forces the final flag set, music and boss
        /// pose, and uses null-conditional calls for the laser, its sound and the coroutines, which
        /// do not exist yet if the scene ends early.
        /// </summary>
        public override void OnEnd(Level level) {
            // There's some FAAAAR better way to do this. But I don't care.
            player.StateMachine.state = Player.StNormal;
            // ShopAlarm may have been stopped mid-blink with the flag still on, so it is cleared
            // explicitly.
            level.Session.SetFlag("shop_alarm", false);
            level.Session.SetFlag("alarm_activated", true);
            level.Session.SetFlag("alarmStarted", true);
            level.Session.SetFlag("alarmExtend", false);
            level.Session.SetFlag("alarmFlashing", false);
            level.Session.SetFlag("alarmBurned", true);
            npc.Sprite.FlipX = true;
            Audio.SetMusic("event:/drarinix_rotationcollab_music");
            alarmCoroutine?.Cancel();
            alarmCoroutine?.RemoveSelf();
            laser?.RemoveSelf();
            laserCoroutine?.Cancel();
            laserCoroutine?.RemoveSelf();
            npc.Sprite.Play("idle");
            laserSFX?.Stop();
            laserSFX?.RemoveSelf();
        }
    }
}
