/*
 * Runs an end-of-game credits sequence: OnBegin locks the player in place, hides the timer,
 * teleports to room "e6" and fills a CreditsScroller with the wrapped credits dialog, then starts
 * the Cutscene coroutine. That coroutine waits for the scroll to finish and for a confirm press,
 * then calls EndCutscene. OnEnd then tears down the scroller and exits to the lobby. OnTransition
 * repeats the lock-down on room transitions.
 */
using Bitsbolts.Components;
using Bitsbolts.Entities;
using Celeste;
using Celeste.Mod.CollabUtils2.UI;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using System;
using System.Collections;
using Celeste.Mod.Entities;
using Celeste.Mod.CollabUtils2.Entities;

namespace RotationCollab.Cutscenes
{
    [CustomEvent("RotationCollab/Credits")]
    class CreditsCutscene : CutsceneEntity
    {
        public CreditsScroller Scroller;

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
        }

        IEnumerator Cutscene(Player player)
        {
            // The end position is read once, before waiting, so the loop compares against the
            // value the scroller reports when the cutscene starts.
            float target = Scroller.EndScroll;

            while (Scroller.Scroll < target)
                yield return null;

            // Once fully scrolled, the credits stay on screen until confirm is pressed; only then
            // does OnEnd run.
            while (!Input.MenuConfirm.Pressed)
                yield return null;

            EndCutscene(Level);
        }
        

        public override void OnBegin(Level level)
        {

            AddTag(Tags.Global);

            Add(new TransitionListener
            {
                OnInBegin = OnTransition,
                OnInEnd = OnTransition
            });

            // The box sits 5% in from the top-left corner and is half the screen wide and 90%
            // tall; the text below is wrapped to that width.
            level.Add(Scroller = new CreditsScroller(new Vector2(Engine.Width * 0.05f, Engine.Height * 0.05f),
                new Vector2(Engine.Width * 0.5f, Engine.Height * 0.9f)));

            Scroller.AutoMaxSpeed = 75;
            // Manual scrolling may run six times faster than automatic: 75 * 6 = 450.
            Scroller.ManualMaxSpeed = Scroller.AutoMaxSpeed * 6;

            // TransitionUpdate and FrozenUpdate let this entity and its coroutine keep updating
            // during room transitions and while the level is frozen.
            AddTag(TagsExt.SubHUD | Tags.Global | Tags.TransitionUpdate | Tags.FrozenUpdate);

            Scroller.Add(new FancyTextComponent(
                FancyText.Parse(Util.DialogRawOrKey("RotationCollab_credits").Replace("{break}", "{n}"), (int) Scroller.Width, 400, 1f), 
                new Vector2(0f, 0f),
                new Vector2(0f, 0f)));

            Scroller.Add(new TransitionListener
            {
                OnInBegin = OnTransition
            });

            Player player = level.Tracker.GetEntity<Player>();

            player.StateMachine.State = Player.StDummy;
            player.StateMachine.Locked = true;
            level.TeleportTo(player, "e6", Player.IntroTypes.None, null);

            level.TimerStopped = true;
            level.TimerHidden = true;
            level.SaveQuitDisabled = true;
            level.AllowHudHide = false;

            Level.InCredits = true;

            Input.Deregister();

            Scroller.ManualScrolling = false;

            Add(new Coroutine(Cutscene(player)));
        }

        /// <summary>
        /// Reapplies OnBegin's level and player lock-down; the two TransitionListeners call it when
        /// a transition begins or ends.
        /// </summary>
        public void OnTransition() 
        {
            Level level = Scene as Level;

            level.TimerStopped = true;
            level.TimerHidden = true;
            level.SaveQuitDisabled = true;
            level.AllowHudHide = false;

            Player player = level.Tracker.GetEntity<Player>();

            player.StateMachine.State = Player.StDummy;
            player.StateMachine.Locked = true;
        }

        public override void OnEnd(Level level)
        {
            Scroller.RemoveSelf();

            MInput.Disabled = false;

            Level.InCredits = false;

            // Leaves as a completed level; Input.Initialize then pairs with the Input.Deregister
            // call made in OnBegin.
            Engine.Scene = new LevelExitToLobby(LevelExit.Mode.Completed, level.Session);
            Input.Initialize();

            RemoveSelf();
        }
    }
}
