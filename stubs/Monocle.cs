// Stand-in for Monocle, the engine inside Celeste: scenes, entities, components, coroutines, sprites.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Celeste;
using Microsoft.Xna.Framework;

namespace Monocle {
    public static class Engine {
        public const int Width = 1920, Height = 1080;
        public static float DeltaTime = 1f / 60f;
        public static Pooler Pooler = new Pooler();
        static Scene scene, next;
        static bool updating;

        public static Scene Scene {
            get => scene;
            // Outside an update this stub switches scenes at once, whereas Monocle switches only
            // inside Engine.Update; set during an update, the scene waits for the update to end in
            // both.
            set { next = value; if (!updating) scene = value; }
        }

        public static void Update() {
            updating = true;
            try { scene?.Update(); } finally { updating = false; scene = next; }
        }
    }

    public class Pooler {
        /// <summary>
        /// This stub always constructs a new entity, whereas Monocle's Pooler reuses instances of
        /// types marked for pooling.
        /// </summary>
        public T Create<T>() where T : Entity, new() => new T();
    }

    public class Scene {
        public EntityList Entities;
        public Tracker Tracker;

        public Scene() {
            Entities = new EntityList(this);
            Tracker = new Tracker(Entities);
        }

        public void Add(Entity entity) => Entities.Add(entity);
        public void Remove(Entity entity) => Entities.Remove(entity);

        public virtual void Update() {
            Entities.UpdateLists();
            foreach (Entity e in Entities)
                if (e.Active && e.Scene == this)
                    e.Update();
        }
    }

    public class EntityList : IEnumerable<Entity> {
        readonly Scene scene;
        readonly List<Entity> entities = new List<Entity>(), adding = new List<Entity>(), removing = new List<Entity>();

        public EntityList(Scene scene) => this.scene = scene;

        public void Add(Entity entity) {
            if (!adding.Contains(entity) && !entities.Contains(entity))
                adding.Add(entity);
        }

        public void Remove(Entity entity) {
            if (!removing.Contains(entity))
                removing.Add(entity);
        }

        public void UpdateLists() {
            while (adding.Count + removing.Count > 0) {
                List<Entity> added = adding.ToList(), removed = removing.ToList();
                adding.Clear();
                removing.Clear();
                entities.AddRange(added);
                added.ForEach(e => e.Added(scene));
                added.ForEach(e => e.Awake(scene));
                foreach (Entity e in removed)
                    if (entities.Remove(e))
                        e.Removed(scene);
            }
        }

        public List<T> FindAll<T>() where T : Entity => entities.OfType<T>().ToList();
        public T FindFirst<T>() where T : Entity => entities.OfType<T>().FirstOrDefault();
        public IEnumerator<Entity> GetEnumerator() => entities.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Tracker {
        readonly EntityList entities;

        public Tracker(EntityList entities) => this.entities = entities;

        /// <summary>
        /// This stub scans every entity whatever its attributes, whereas Monocle's Tracker answers
        /// only for types registered as tracked.
        /// </summary>
        public T GetEntity<T>() where T : Entity => entities.FindFirst<T>();
        public int CountEntities<T>() where T : Entity => entities.FindAll<T>().Count;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackedAttribute : Attribute {
        public bool Inherited;

        public TrackedAttribute(bool inherited = false) => Inherited = inherited;
    }

    public class Entity {
        public Vector2 Position;
        public Scene Scene;
        public EntityID SourceId;
        public bool Active = true, Visible = true, Collidable = true;
        public int Tag;
        public List<Component> Components = new List<Component>();

        public Entity() { }

        public Entity(Vector2 position) => Position = position;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Added(Scene scene) => Scene = scene;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Awake(Scene scene) { }

        public virtual void Removed(Scene scene) => Scene = null;

        public virtual void Update() {
            foreach (Component c in Components.ToList())
                if (c.Active && c.Entity == this)
                    c.Update();
        }

        public void Add(Component component) {
            Components.Add(component);
            component.Entity = this;
        }

        public void Remove(Component component) {
            Components.Remove(component);
            component.Entity = null;
        }

        public void RemoveSelf() => Scene?.Remove(this);
        public void AddTag(int tag) => Tag |= tag;
        public bool TagCheck(int tag) => (Tag & tag) != 0;
    }

    public class Component {
        public Entity Entity;
        public bool Active = true;

        public Scene Scene => Entity?.Scene;

        public virtual void Update() { }
        public void RemoveSelf() => Entity?.Remove(this);
    }

    public class Coroutine : Component {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        float wait;

        public Coroutine(IEnumerator functionCall) => stack.Push(functionCall);

        public override void Update() {
            if ((wait -= Engine.DeltaTime) > 0)
                return;
            while (stack.Count > 0) {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                    stack.Pop();
                else if (top.Current is IEnumerator inner)
                    stack.Push(inner);
                else {
                    wait = top.Current is float seconds ? seconds : 0;
                    return;
                }
            }
            RemoveSelf();
        }

        public void Cancel() {
            stack.Clear();
            Active = false;
        }
    }

    public class BitTag {
        static int count;
        public readonly int Value = 1 << count++;

        public static implicit operator int(BitTag tag) => tag.Value;
    }

    public class StateMachine : Component {
        public int state;
        public bool Locked;

        public int State {
            get => state;
            set { if (!Locked) state = value; }
        }
    }

    public class Sprite : Component {
        public string Id, CurrentAnimationID;
        public bool FlipX;

        /// <summary>
        /// This stub only records the id, ignoring restart and randomizeFrame, whereas Monocle's
        /// Sprite.Play honours both and throws on an animation id that is not defined.
        /// </summary>
        public void Play(string id, bool restart = false, bool randomizeFrame = false) => CurrentAnimationID = id;
    }

    public class SpriteBank {
        public Dictionary<string, XElement> SpriteData;

        public SpriteBank(string xmlPath) =>
            SpriteData = XDocument.Load(xmlPath).Root.Elements().ToDictionary(e => e.Name.LocalName);

        public Sprite Create(string id) => CreateOn(new Sprite(), id);

        public Sprite CreateOn(Sprite sprite, string id) {
            if (!SpriteData.TryGetValue(id, out XElement data))
                throw new KeyNotFoundException("No sprite with id " + id);
            sprite.Id = id;
            sprite.Play((string) data.Attribute("start"));
            return sprite;
        }
    }

    public static class Calc {
        public static float Angle(Vector2 from, Vector2 to) => MathF.Atan2(to.Y - from.Y, to.X - from.X);
    }

    public class Camera {
        public Vector2 Position;
    }

    public static class MInput {
        public static bool Disabled;
    }

    public class VirtualButton {
        bool pressed;

        public bool Pressed {
            get => pressed && !MInput.Disabled;
            set => pressed = value;
        }
    }
}
