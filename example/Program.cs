// Plays Everest's part: loads the mod's dialog and sprites, registers the mods, enters a map, runs frames and prints what happened.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CollabLobbyUI;
using Celeste.Mod.CollabUtils2.UI;
using Monocle;
using MonoMod.Utils;
using VivHelper;

namespace RotationCollab.Example {
    public static class Program {
        public static void Main(string[] args) {
            Dialog.Language = Language.FromTxt("Dialog/English.txt");
            GFX.SpriteBank = new SpriteBank("Graphics/Sprites.xml");
            Everest.Register(new CollabLobbyUIModule());
            Everest.Register(new VivHelperModule());
            MainModule mod = new MainModule { Metadata = new EverestModuleMetadata { Name = "RotationCollab", Version = new Version(1, 0, 0) } };
            Everest.Register(mod);

            // Backslashes become slashes so that a Windows path still finds its Maps/ folder. The
            // SID is whatever follows Maps/, minus the last extension, so
            // "C:\Mod\Maps\Lobby\1.xml" gives "Lobby/1". A path without Maps/ gives just the file
            // name without its extension.
            string path = args[0].Replace('\\', '/');
            int maps = path.LastIndexOf("Maps/");
            string sid = maps >= 0 ? Path.ChangeExtension(path.Substring(maps + 5), null) : Path.GetFileNameWithoutExtension(path);
            Session session = new Session(new MapData(new AreaKey(sid), BinaryPacker.FromXml(File.ReadAllText(path))));
            // Any arguments after the map path are set as session flags before the level is
            // entered.
            foreach (string flag in args.Skip(1))
                session.SetFlag(flag);
            LevelEnter.Go(session, false);
            // LevelEnter.Go has already made the new Level the current scene, so this cast holds
            // right after the call.
            Level level = (Level) Engine.Scene;

            // Both buttons stay pressed for the whole run. A talk prompt therefore fires as soon
            // as the player stands in its bounds, and each textbox line is confirmed on the frame
            // after it is shown.
            Input.Talk.Pressed = Input.MenuConfirm.Pressed = true;
            float time = 0, idle = 0;
            // The run stops when the scene changes (for example to a LevelExit), after 180 s of
            // game time, or once no CutsceneEntity has been present for a full second. idle goes
            // back to 0 on every frame in which a cutscene exists.
            while (Engine.Scene == level && idle < 1 && time < 180) {
                Engine.Update();
                time += Engine.DeltaTime;
                idle = level.Entities.FindFirst<CutsceneEntity>() == null ? idle + Engine.DeltaTime : 0;
            }

            Console.WriteLine($"SID: {session.Area.SID}, room: {session.Level}, after {time:0.00} s");
            Console.WriteLine("Flags: " + string.Join(", ", session.Flags));
            Console.WriteLine("DoNotLoad: " + string.Join(", ", session.DoNotLoad.Select(id => $"{id.Level}:{id.ID}")));
            Console.WriteLine("Entities:");
            foreach (Entity e in level.Entities)
                Console.WriteLine($"  {e.GetType().Name} {e.SourceId.Level}:{e.SourceId.ID} at {e.Position.X},{e.Position.Y}"
                    + string.Concat(e.Components.OfType<Sprite>().Select(s => $", sprite {s.Id} playing {s.CurrentAnimationID}")));
            Console.WriteLine("Music: " + Audio.CurrentMusic);
            CollabLobbyUIModule lobby = CollabLobbyUIModule.Instance;
            // The triggers dictionary is private, so it is read by field name through DynamicData.
            Console.WriteLine("CollabLobbyUI triggers: " + string.Join(", ", DynamicData.For(lobby).Get<Dictionary<Trigger, string>>("triggers").Select(t => $"{t.Key.GetType().Name} {t.Key.SourceId.ID} -> {t.Value}")));
            Console.WriteLine("CollabLobbyUI lobby maps: " + string.Join(", ", lobby.LobbyMaps));
            foreach (SpeedBerryTimerDisplay timer in level.Entities.FindAll<SpeedBerryTimerDisplay>())
                Console.WriteLine($"Speed berry timer: {(timer.TimerRunning ? "running" : "stopped")}, {timer.Time:0.00} s");
            // If the map was left, the LevelExit mode tells whether it ended by save-and-quit or
            // by completion.
            Console.WriteLine("Final scene: " + Engine.Scene.GetType().Name + (Engine.Scene is LevelExit exit ? $" ({exit.mode})" : ""));

            // Unregistering calls the module's Unload, which removes its hooks.
            Everest.Unregister(mod);
        }
    }
}
