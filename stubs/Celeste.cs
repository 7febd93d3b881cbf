// Stand-in for the game Celeste: maps read from XML, sessions, levels, the player, triggers, cutscenes, dialog.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public static class GFX {
        public static SpriteBank SpriteBank;
    }

    public static class Tags {
        public static BitTag Global = new BitTag(), TransitionUpdate = new BitTag(), FrozenUpdate = new BitTag();
    }

    public static class TagsExt {
        public static BitTag SubHUD = new BitTag();
    }

    public enum Facings { Right = 1, Left = -1 }

    public class EntityData {
        public int ID;
        public string Name;
        public LevelData Level;
        public Vector2 Position;
        public int Width, Height;
        public Vector2[] Nodes;
        public Dictionary<string, object> Values;

        public string Attr(string key, string defaultValue = "") =>
            Values != null && Values.TryGetValue(key, out object value) ? value.ToString() : defaultValue;
    }

    public record struct EntityID(string Level, int ID);

    public static class BinaryPacker {
        public class Element {
            public string Name;
            public Dictionary<string, object> Attributes;
            public List<Element> Children;

            public string Attr(string name, string defaultValue = "") =>
                Attributes.TryGetValue(name, out object value) ? value.ToString() : defaultValue;

            public float AttrFloat(string name) => float.Parse(Attr(name, "0"), CultureInfo.InvariantCulture);

            public Vector2 AttrVector() => new Vector2(AttrFloat("x"), AttrFloat("y"));
        }

        public static Element FromXml(string xml) => Read(XElement.Parse(xml));

        static Element Read(XElement x) => new Element {
            Name = XmlConvert.DecodeName(x.Name.LocalName),
            Attributes = x.Attributes().ToDictionary(a => a.Name.LocalName, a => (object) a.Value),
            Children = x.Elements().Select(Read).ToList()
        };
    }

    public record struct AreaKey(string SID);

    public class MapData {
        public AreaKey Area;
        public List<LevelData> Levels;

        public MapData(AreaKey area, BinaryPacker.Element map) {
            Area = area;
            foreach (Type processor in Everest.Processors.Keys)
                Process(map, ((EverestMapDataProcessor) Activator.CreateInstance(processor)).Init());
            Levels = map.Children.Where(c => c.Name == "levels").SelectMany(c => c.Children).Select(l => new LevelData(l)).ToList();
        }

        static void Process(BinaryPacker.Element element, Dictionary<string, Action<BinaryPacker.Element>> handlers) {
            if (handlers.TryGetValue(element.Name, out Action<BinaryPacker.Element> handler))
                handler(element);
            element.Children.ForEach(c => Process(c, handlers));
        }

        public LevelData Get(string name) => Levels.Find(l => l.Name == name);
    }

    public class LevelData {
        static readonly string[] placement = { "id", "x", "y", "width", "height" };
        public string Name;
        public Vector2 Position;
        public List<EntityData> Entities = new List<EntityData>(), Triggers = new List<EntityData>();
        public List<Vector2> Spawns = new List<Vector2>();

        public LevelData(BinaryPacker.Element level) {
            Name = level.Attr("name");
            Position = level.AttrVector();
            foreach (BinaryPacker.Element list in level.Children)
                foreach (BinaryPacker.Element e in list.Children)
                    if (e.Name == "player")
                        Spawns.Add(Position + e.AttrVector());
                    else if (list.Name == "entities")
                        Entities.Add(Read(e));
                    else if (list.Name == "triggers")
                        Triggers.Add(Read(e));
        }

        EntityData Read(BinaryPacker.Element e) => new EntityData {
            ID = (int) e.AttrFloat("id"), Name = e.Name, Level = this,
            Position = e.AttrVector(),
            Width = (int) e.AttrFloat("width"), Height = (int) e.AttrFloat("height"),
            Nodes = e.Children.Where(n => n.Name == "node").Select(n => n.AttrVector()).ToArray(),
            Values = e.Attributes.Where(a => !placement.Contains(a.Key)).ToDictionary(a => a.Key, a => a.Value)
        };
    }

    public class Session {
        public AreaKey Area;
        public MapData MapData;
        public string Level;
        public HashSet<string> Flags = new HashSet<string>();
        public HashSet<EntityID> DoNotLoad = new HashSet<EntityID>();

        public Session(MapData mapData) {
            MapData = mapData;
            Area = mapData.Area;
            Level = mapData.Levels[0].Name;
        }

        public LevelData LevelData => MapData.Get(Level);

        public bool GetFlag(string flag) => Flags.Contains(flag);

        public void SetFlag(string flag, bool setTo = true) {
            if (setTo)
                Flags.Add(flag);
            else
                Flags.Remove(flag);
        }
    }

    public static class LevelEnter {
        public static void Go(Session session, bool fromSaveData) {
            Everest.Events.Level.OnEnter?.Invoke(session, fromSaveData);
            new LevelLoader(session);
        }
    }

    public class LevelLoader {
        public Level Level;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LevelLoader(Session session, Vector2? startPosition = null) {
            Level = new Level { Session = session };
            Engine.Scene = Level;
            Level.LoadLevel(Player.IntroTypes.Respawn, true);
        }
    }

    public class Level : Scene {
        public static bool InCredits;
        public Session Session;
        public Camera Camera = new Camera();
        public bool TimerStopped, TimerHidden, SaveQuitDisabled, AllowHudHide = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) {
            LevelData room = Session.LevelData;
            foreach (EntityData data in room.Entities.Concat(room.Triggers)) {
                EntityID id = new EntityID(room.Name, data.ID);
                // Only names registered through a CustomEntity attribute are created and all
                // others are skipped, whereas the game also builds its own entities from their
                // names.
                if (!Session.DoNotLoad.Contains(id) && Everest.EntityTypes.TryGetValue(data.Name, out Type type)) {
                    Entity entity = (Entity) Activator.CreateInstance(type, data, room.Position);
                    entity.SourceId = id;
                    Add(entity);
                }
            }
            Player player = Tracker.GetEntity<Player>();
            if (player == null)
                Add(player = new Player());
            player.Position = room.Spawns.DefaultIfEmpty(room.Position).First();
        }

        public void TeleportTo(Player player, string nextLevel, Player.IntroTypes introType, Vector2? nearestSpawn = null) {
            foreach (Entity e in Entities)
                if (e != player && !e.TagCheck(Tags.Global))
                    e.RemoveSelf();
            Session.Level = nextLevel;
            LoadLevel(introType);
        }

        public void SkipCutscene() {
            CutsceneEntity cutscene = Entities.FindFirst<CutsceneEntity>();
            cutscene.EndCutscene(this);
        }
    }

    public class LevelExit : Scene {
        public enum Mode { SaveAndQuit, Completed }
        public Mode mode;

        public LevelExit(Mode mode, Session session, HiresSnow snow = null) {
            this.mode = mode;
            Everest.Events.Level.OnExit?.Invoke(Engine.Scene as Level, this, mode, session, snow);
        }
    }

    public class HiresSnow { }

    [Tracked]
    public class Player : Entity {
        public const int StNormal = 0, StDummy = 11;
        public enum IntroTypes { Respawn, None }
        public StateMachine StateMachine = new StateMachine();
        public Facings Facing = Facings.Right;

        public IEnumerator DummyWalkTo(float x, bool walkBackwards = false, float speedMultiplier = 1f, bool keepWalkingIntoWalls = false) {
            StateMachine.State = StDummy;
            while (Position.X != x) {
                float step = 64f * speedMultiplier * Engine.DeltaTime;
                Position.X += Math.Clamp(x - Position.X, -step, step);
                yield return null;
            }
        }
    }

    public class PlayerSprite : Sprite {
        public static Dictionary<string, string[]> FrameMetadata = new Dictionary<string, string[]>();

        public static void CreateFramesMetadata(string sprite) {
            XElement data = GFX.SpriteBank.SpriteData[sprite];
            FrameMetadata[sprite] = data.Elements().Select(a => (string) data.Attribute("path") + (string) a.Attribute("path")).ToArray();
        }
    }

    public class Trigger : Entity {
        public int Width, Height;
        bool inside;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) {
            Width = data.Width;
            Height = data.Height;
        }

        public virtual void OnEnter(Player player) { }

        public override void Update() {
            base.Update();
            Player player = Scene.Tracker.GetEntity<Player>();
            bool was = inside;
            inside = player != null && new Rectangle((int) Position.X, (int) Position.Y, Width, Height).Contains(player.Position);
            if (inside && !was)
                OnEnter(player);
        }
    }

    [Mod.Entities.CustomEntity("eventTrigger")]
    public class EventTrigger : Trigger {
        public string Event;
        bool triggered;

        public EventTrigger(EntityData data, Vector2 offset) : base(data, offset) => Event = data.Attr("event");

        public override void OnEnter(Player player) {
            if (triggered || !Everest.EventTypes.TryGetValue(Event, out Type type))
                return;
            triggered = true;
            ConstructorInfo ctor = type.GetConstructor(new[] { typeof(EventTrigger), typeof(Player), typeof(string) });
            Scene.Add((Entity) (ctor != null ? ctor.Invoke(new object[] { this, player, Event }) : Activator.CreateInstance(type)));
        }
    }

    public abstract class CutsceneEntity : Entity {
        public Level Level;

        /// <summary>
        /// Both arguments are ignored here, whereas the game keeps them for skipping and for
        /// chapter endings.
        /// </summary>
        public CutsceneEntity(bool fadeInOnSkip = true, bool endingChapterAfter = false) { }

        public override void Added(Scene scene) {
            base.Added(scene);
            Level = scene as Level;
            OnBegin(Level);
        }

        public abstract void OnBegin(Level level);
        public abstract void OnEnd(Level level);

        public void EndCutscene(Level level, bool removeSelf = true) {
            OnEnd(level);
            if (removeSelf)
                RemoveSelf();
        }

        public IEnumerator CameraTo(Vector2 target, float duration) {
            Vector2 from = Level.Camera.Position;
            for (float t = 0; t < 1; t += Engine.DeltaTime / duration) {
                Level.Camera.Position = Vector2.Lerp(from, target, t);
                yield return null;
            }
            Level.Camera.Position = target;
        }
    }

    public static class Textbox {
        /// <summary>
        /// Prints the cleaned text to the console and ends on the first frame MenuConfirm is
        /// pressed, instead of showing the game's textbox.
        /// </summary>
        public static IEnumerator Say(string dialog) {
            Console.WriteLine(Dialog.Clean(dialog));
            do
                yield return null;
            while (!Input.MenuConfirm.Pressed);
        }
    }

    public class Language {
        public Dictionary<string, string> Dialog = new Dictionary<string, string>();

        public static Language FromTxt(string path) {
            Language language = new Language();
            string key = null;
            foreach (string line in File.ReadLines(path).Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith("#"))) {
                Match m = Regex.Match(line, @"^(\w+)\s*=(.*)$");
                if (m.Success)
                    language.Dialog[key = m.Groups[1].Value] = m.Groups[2].Value.Trim();
                else if (key != null)
                    language.Dialog[key] += "{n}" + line;
            }
            return language;
        }
    }

    public static class Dialog {
        public static Language Language;

        public static bool Has(string name, Language language = null) => (language ?? Language).Dialog.ContainsKey(name);

        public static string Get(string name, Language language = null) =>
            (language ?? Language).Dialog.TryGetValue(name, out string text) ? text : "[" + name + "]";

        public static string Clean(string name, Language language = null) => Regex.Replace(Get(name, language), @"\{[^}]*\}", "");
    }

    public static class Audio {
        public static string CurrentMusic;

        public static void SetMusic(string path) => CurrentMusic = path;
        /// <summary>
        /// Only logs the path and position, whereas the game plays the sound.
        /// </summary>
        public static void Play(string path, Vector2 position) => Logger.Log(LogLevel.Verbose, "Audio", $"{path} at {position}");
    }

    public class SoundSource : Component {
        public string EventName;
        public bool Playing;

        public void Play(string path) {
            EventName = path;
            Playing = true;
        }

        public void Stop() => Playing = false;
    }

    public class TalkComponent : Component {
        public Rectangle Bounds;
        public Action<Player> OnTalk;
        public bool PlayerMustBeFacing = true, Enabled = true;

        public TalkComponent(Rectangle bounds, Vector2 drawAt, Action<Player> onTalk) {
            Bounds = bounds;
            OnTalk = onTalk;
        }

        public override void Update() {
            Player player = Scene.Tracker.GetEntity<Player>();
            Rectangle box = Bounds;
            box.Offset(Entity.Position);
            if (Enabled && player != null && Input.Talk.Pressed && box.Contains(player.Position)
                && (!PlayerMustBeFacing || Math.Sign(box.Center.X - player.Position.X) == (int) player.Facing))
                OnTalk(player);
        }
    }

    public class TransitionListener : Component {
        public Action OnInBegin, OnInEnd;
    }

    public static class FancyText {
        public const int CharWidth = 32, LineHeight = 64;

        public class Text {
            public List<string> Lines = new List<string>();
        }

        /// <summary>
        /// Wraps by a fixed CharWidth per character and ignores linesPerPage and startFade, whereas
        /// the game measures each glyph of its font.
        /// </summary>
        public static Text Parse(string text, int maxLineWidth, int linesPerPage, float startFade = 1f) {
            Text parsed = new Text();
            foreach (string paragraph in text.Split("{n}")) {
                string line = "";
                foreach (string word in Regex.Replace(paragraph, @"\{[^}]*\}", "").Split(' ', StringSplitOptions.RemoveEmptyEntries)) {
                    if (line != "" && (line.Length + 1 + word.Length) * CharWidth > maxLineWidth) {
                        parsed.Lines.Add(line);
                        line = "";
                    }
                    line += (line == "" ? "" : " ") + word;
                }
                parsed.Lines.Add(line);
            }
            return parsed;
        }
    }

    [Mod.Entities.CustomEntity("fallingBlock")]
    public class FallingBlock : Entity {
        public FallingBlock(EntityData data, Vector2 offset) : base(data.Position + offset) { }

        public void MoveV(float moveV) => Position.Y += moveV;
    }

    [Mod.Entities.CustomEntity("finalBoss")]
    public class FinalBoss : Entity {
        public Sprite Sprite = new Sprite();

        public FinalBoss(EntityData data, Vector2 offset) : base(data.Position + offset) => Add(Sprite);

        public Vector2 BeamOrigin => Position;
    }

    public class FinalBossBeam : Entity {
        public FinalBoss boss;
        public float angle;
        public Sprite beamSprite = new Sprite();
    }

    public static class Input {
        public static VirtualButton MenuConfirm = new VirtualButton(), Talk = new VirtualButton();
        public static bool Registered = true;

        public static void Initialize() => Registered = true;
        public static void Deregister() => Registered = false;
    }
}
