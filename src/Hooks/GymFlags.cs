/*
 * Before each room of the gym lobby loads, picks a single Theo talk state from session flags and
 * writes the matching entity IDs into the session's DoNotLoad set. Entities tied to other states
 * are skipped, and entities for the current state are allowed back in. The LoadLevel hook runs
 * this before the original loader, and the Set extension adds or removes each ID.
 */
using System;
using System.Collections.Generic;
using Celeste;
using Celeste.Mod;

// This literally just copies the gym flag code from the original source except theres 1 FUCKING POINT THAT NEEDS TO BE DIFFERENT

using static RotationCollab.Hooks.GymFlags;

namespace RotationCollab.Hooks {
    public static class GymFlags {

        // Hooked methods

        [OnLoad]
        public static void Load() {
            On.Celeste.Level.LoadLevel += OnLevelLoadLevel;
        }

        [OnUnload]
        public static void Unload() {
            On.Celeste.Level.LoadLevel -= OnLevelLoadLevel;

        }

        // Code

        internal enum TalkerState {
            Lifting = 0,
            ChatCooler,
            AskRaceCooler,
            BeforeRace
        }
        /// <summary>
        /// Example: if only theo_chatcooler is set, the state is ChatCooler. A-04 160 and 767 are
        /// blocked, A-01 996 and 182 load, and A-01 774, 1590 and 772 are blocked.
        /// </summary>
        internal static void ProcessFlags(Level level) {
            Session session = level.Session;
            HashSet<EntityID> doNotLoad = level.Session.DoNotLoad;
            // Checked from the latest stage back, so beforerace outranks askracecooler, which
            // outranks chatcooler; with none set the state is Lifting.
            TalkerState talkerState = session.GetFlag("theo_beforerace") ? TalkerState.BeforeRace :
                session.GetFlag("theo_askracecooler") ? TalkerState.AskRaceCooler :
                session.GetFlag("theo_chatcooler") ? TalkerState.ChatCooler :
                session.GetFlag("theo_lifting") ? TalkerState.Lifting : TalkerState.Lifting;
            doNotLoad.Set(new EntityID("A-04", 160), talkerState != TalkerState.Lifting);
            doNotLoad.Set(new EntityID("A-04", 767), talkerState != TalkerState.Lifting);
            doNotLoad.Set(new EntityID("A-01", 182), talkerState != TalkerState.ChatCooler);
            doNotLoad.Set(new EntityID("A-01", 996), talkerState != TalkerState.ChatCooler);
            // A-01 182 belongs to both cooler states, so this later call keeps it in ChatCooler too.
            doNotLoad.Set(new EntityID("A-01", 182), talkerState != TalkerState.ChatCooler && talkerState != TalkerState.AskRaceCooler);
            doNotLoad.Set(new EntityID("A-01", 774), talkerState != TalkerState.AskRaceCooler);
            doNotLoad.Set(new EntityID("A-01", 1590), talkerState != TalkerState.AskRaceCooler);
            doNotLoad.Set(new EntityID("A-01", 772), talkerState != TalkerState.AskRaceCooler);
        }

        internal static void Get<T>(this HashSet<T> self, T key) {
            self.Contains(key);
        }

        /// <summary>
        /// Adds the key when value is true and removes it when false, so the set ends up matching
        /// the condition whatever it held before.
        /// </summary>
        internal static void Set<T>(this HashSet<T> self, T key, bool value) {
            if (value)
                self.Add(key);
            else
                self.Remove(key);
        }

        /// <summary>
        /// Flags are processed before orig so DoNotLoad is already updated when the room's entities
        /// are spawned.
        /// </summary>
        private static void OnLevelLoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level level, Player.IntroTypes playerIntro, bool isFromLoader) {
            if (level.Session.Area.SID == "RotationCollab/0-Gyms/1-Lobby") {
                ProcessFlags(level);
            }
            orig(level, playerIntro, isFromLoader);
        }
    }
}
