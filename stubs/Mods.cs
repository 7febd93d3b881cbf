// Stand-ins for the other Celeste mods this mod uses: CollabUtils2, MaxHelpingHand, Bitsbolts, VivHelper, CollabLobbyUI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Celeste.Mod.CollabUtils2.Triggers;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using Celeste.Mod;

namespace Celeste.Mod.CollabUtils2.Triggers {
    [CustomEntity("CollabUtils2/ChapterPanelTrigger")]
    public class ChapterPanelTrigger : Trigger {
        public ChapterPanelTrigger(EntityData data, Vector2 offset) : base(data, offset) { }
    }
}

namespace Celeste.Mod.CollabUtils2.Entities {
    [CustomEntity("CollabUtils2/SpeedBerry")]
    [Tracked]
    public class SpeedBerry : Entity {
        public SpeedBerry(EntityData data, Vector2 offset) : base(data.Position + offset) { }

        public override void Added(Scene scene) {
            base.Added(scene);
            scene.Add(new UI.SpeedBerryTimerDisplay());
        }
    }
}

namespace Celeste.Mod.CollabUtils2.UI {
    public class SpeedBerryTimerDisplay : Entity {
        public bool TimerRunning;
        public float Time;

        public void StartTimer() => TimerRunning = true;

        public override void Update() {
            base.Update();
            if (TimerRunning)
                Time += Engine.DeltaTime;
        }
    }

    public class LevelExitToLobby : LevelExit {
        public LevelExitToLobby(Mode exitMode, Session currentSession) : base(exitMode, currentSession) { }
    }
}

namespace Celeste.Mod.MaxHelpingHand.Entities {
    [CustomEntity("MaxHelpingHand/ReskinnableCrystalHeart")]
    public class ReskinnableCrystalHeart : Entity {
        public Sprite sprite;

        public ReskinnableCrystalHeart(EntityData data, Vector2 offset) : base(data.Position + offset) =>
            Add(sprite = GFX.SpriteBank.Create(data.Attr("sprite")));
    }
}

namespace Bitsbolts.Components {
    public class FancyTextComponent : Component {
        public FancyText.Text Text;

        public FancyTextComponent(FancyText.Text text, Vector2 position, Vector2 justify) => Text = text;

        public float Height => Text.Lines.Count * FancyText.LineHeight;
    }
}

namespace Bitsbolts.Entities {
    public class CreditsScroller : Entity {
        public float Width, Height, Scroll, AutoMaxSpeed, ManualMaxSpeed;
        public bool ManualScrolling = true;

        public CreditsScroller(Vector2 position, Vector2 size) : base(position) {
            Width = size.X;
            Height = size.Y;
            Tag = Tags.Global | TagsExt.SubHUD;
        }

        public float EndScroll => Math.Max(0, Components.OfType<Components.FancyTextComponent>().Sum(c => c.Height) - Height);

        public override void Update() {
            base.Update();
            if (!ManualScrolling)
                Scroll = Math.Min(EndScroll, Scroll + AutoMaxSpeed * Engine.DeltaTime);
        }
    }
}

namespace VivHelper {
    public class VivHelperModule : EverestModule {
        public VivHelperModule() => Metadata = new EverestModuleMetadata { Name = "VivHelper", Version = new Version(1, 11, 2) };
    }
}

namespace VivHelper.Entities {
    [CustomEntity("VivHelper/CustomPlayerPlayback")]
    public class CustomPlayerPlayback : Entity {
        public PlayerSprite Sprite = new PlayerSprite { Id = "player_playback" };

        public CustomPlayerPlayback(EntityData data, Vector2 offset) : base(data.Position + offset) => Add(Sprite);
    }
}

namespace Celeste.Mod.CollabLobbyUI {
    public class CollabLobbyUIModule : EverestModule {
        public static CollabLobbyUIModule Instance { get; private set; }
        Dictionary<Trigger, string> triggers = new Dictionary<Trigger, string>();
        public List<string> LobbyMaps = new List<string>();

        public CollabLobbyUIModule() {
            Instance = this;
            Metadata = new EverestModuleMetadata { Name = "CollabLobbyUI", Version = new Version(1, 0, 9) };
        }

        public override void Load() => On.Celeste.Trigger.ctor += Trigger_ctor;
        public override void Unload() => On.Celeste.Trigger.ctor -= Trigger_ctor;

        void Trigger_ctor(On.Celeste.Trigger.orig_ctor orig, Trigger self, EntityData data, Vector2 offset) {
            orig(self, data, offset);
            if (self is ChapterPanelTrigger)
                triggers[self] = data.Attr("map");
        }
    }

    public class CollabMapDataProcessor : EverestMapDataProcessor {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Dictionary<string, Action<BinaryPacker.Element>> Init() {
            CollabLobbyUIModule.Instance.LobbyMaps.Clear();
            return new Dictionary<string, Action<BinaryPacker.Element>> {
                ["triggers"] = triggers => triggers.Children.Where(t => t.Name == "CollabUtils2/ChapterPanelTrigger").ToList().ForEach(addChapterPanelTrigger)
            };
        }

        void addChapterPanelTrigger(BinaryPacker.Element trigger) => CollabLobbyUIModule.Instance.LobbyMaps.Add(trigger.Attr("map"));
    }
}
