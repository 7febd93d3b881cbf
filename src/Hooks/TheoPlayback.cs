/*
 * Gives Theo's replay in the gym lobby a custom sprite. The replay uses VivHelper's
 * CustomPlayerPlayback entity, which is found by reflection at load. If VivHelper or that type is
 * missing, it logs and attaches no hooks. Each level loader construction registers frame metadata
 * for the custom sprite ID. When a playback entity is added to the gym lobby, its PlayerSprite is
 * rebuilt from that sprite bank entry.
 */
using System;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using MonoMod.Utils;
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;

namespace RotationCollab.Hooks {
    public static class TheoPlayback {
        static Type CustomPlayerPlayback;

        [OnLoad]
        public static void Load() {
            EverestModuleMetadata metaVivHelper = new EverestModuleMetadata();
            metaVivHelper.Name = "VivHelper";
            metaVivHelper.Version = new Version(1, 11, 2);

            Logger.Log(nameof(RotationCollab), $"Grabbing VivHelper classes... praying to dependency satan!");


            // Without VivHelper there is nothing to hook, so loading stops here.
            if (!Everest.Loader.TryGetDependency(metaVivHelper, out EverestModule m)) {
                Logger.Log(LogLevel.Info, nameof(RotationCollab), "wtf? VivHelper is not loaded? how the fuck?");
                return;
            }
            CustomPlayerPlayback = m.GetType().Assembly.GetType("VivHelper.Entities.CustomPlayerPlayback");
            if (CustomPlayerPlayback == null) {
                Logger.Log(LogLevel.Error, nameof(RotationCollab), $"Class VivHelper.Entities.CustomPlayerPlayback was not found. Not hooking! This will break Theo in gym!");
                return;
            }

            // Hooks are attached only after the type is found, so OnEntityAdded can compare
            // against a non-null type.
            On.Monocle.Entity.Added += OnEntityAdded;
            On.Celeste.LevelLoader.ctor += OnLevelLoaderCtor;
        }

        [OnUnload]
        public static void Unload() {
            On.Monocle.Entity.Added -= OnEntityAdded;
            On.Celeste.LevelLoader.ctor -= OnLevelLoaderCtor;
        }

        private static void OnEntityAdded(On.Monocle.Entity.orig_Added orig, Entity self, Scene scene) {
            orig(self, scene);
            // Vivs is inherently incapable of having sprites be set when the level is created.
            if (self.GetType() == CustomPlayerPlayback &&
                (scene as Level).Session.Area.SID == "RotationCollab/0-Gyms/1-Lobby") {
                // Runs after orig, once the playback has its sprite. Only the exact type matches,
                // not subclasses, and only in the gym lobby. The sprite is read through
                // DynamicData from the entity's Sprite member and re-created from the bank entry.
                GFX.SpriteBank.CreateOn(DynamicData.For(self).Get<PlayerSprite>("Sprite"), "rotationcollab_theo_player_playback");
            }
        }

        /// <summary>
        /// Registers PlayerSprite frame metadata for the custom ID after every loader construction,
        /// whatever map is loading.
        /// </summary>
        private static void OnLevelLoaderCtor(On.Celeste.LevelLoader.orig_ctor orig, LevelLoader self, Session session, Vector2? startPosition = null) {
            orig(self, session, startPosition);
            // Vivs is also incapable of having its sprites be added to the LevelLoader's thing
            // To be honest I just hope this works
            PlayerSprite.CreateFramesMetadata("rotationcollab_theo_player_playback");
        }
    }



}
