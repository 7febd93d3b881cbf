using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CollabLobbyUI;
using Monocle;
using VivHelper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RotationCollab.Tests {
    // Registers the mod, after the given stand-in mods, as Everest does, and unregisters them all on Dispose.
    public sealed class Loaded : IDisposable {
        public const string Gym = "RotationCollab/0-Gyms/1-Lobby", Lobby = "RotationCollab/0-Lobbies/1-Lobby";
        readonly List<EverestModule> modules = new List<EverestModule>();
        readonly TextWriter console = Console.Out;
        public readonly StringWriter Output = new StringWriter();

        [ModuleInitializer]
        internal static void LoadContent() {
            string root = Path.Combine(AppContext.BaseDirectory, "../../../..");
            Dialog.Language = Language.FromTxt(Path.Combine(root, "Dialog/English.txt"));
            GFX.SpriteBank = new SpriteBank(Path.Combine(root, "Graphics/Sprites.xml"));
        }

        public Loaded(bool lobbyUI = false, bool vivHelper = false) {
            Console.SetOut(Output);
            if (lobbyUI)
                Register(new CollabLobbyUIModule());
            if (vivHelper)
                Register(new VivHelperModule());
            Register(new MainModule());
        }

        void Register(EverestModule module) {
            Everest.Register(module);
            modules.Insert(0, module);
        }

        // Enters the first of the given rooms (level elements) of a map with that SID and runs one frame.
        public static Level Enter(string sid, string rooms, params string[] flags) {
            Session session = new Session(new MapData(new AreaKey(sid), BinaryPacker.FromXml($"<Map><levels>{rooms}</levels></Map>")));
            foreach (string flag in flags)
                session.SetFlag(flag);
            LevelEnter.Go(session, false);
            return Frames(1);
        }

        public static Level Frames(int count) {
            Level level = (Level) Engine.Scene;
            for (int i = 0; i < count && Engine.Scene == level; i++)
                Engine.Update();
            return level;
        }

        // The dialog lines said: what was printed that is not a log line.
        public string[] Said() => Output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Where(l => !l.StartsWith("[")).ToArray();

        // Enters the rooms with Talk and Confirm held, skips the cutscene after a frame if asked, and runs the frames.
        public static Level Play(string rooms, int frames, out string[] said, bool skip = false, params string[] flags) {
            using (Loaded mod = new Loaded()) {
                Input.Talk.Pressed = Input.MenuConfirm.Pressed = true;
                Level level = Enter("Other/Map", rooms, flags);
                if (skip)
                    Frames(1).SkipCutscene();
                Frames(frames);
                said = mod.Said();
                return level;
            }
        }

        public void Dispose() {
            modules.ForEach(Everest.Unregister);
            Console.SetOut(console);
            Input.Talk.Pressed = Input.MenuConfirm.Pressed = false;
        }
    }
}
