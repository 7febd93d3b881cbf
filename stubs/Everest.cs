// Stand-in for Everest, the mod loader of Celeste: module registry, custom entities and events, map data processors, events, logging.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste.Mod.Entities;

namespace Celeste.Mod {
    public class EverestModuleMetadata {
        public string Name;
        public Version Version;
    }

    public abstract class EverestModule {
        public EverestModuleMetadata Metadata;

        public virtual void Load() { }
        public virtual void Initialize() { }
        public virtual void LoadContent(bool firstLoad) { }
        public virtual void Unload() { }
    }

    public abstract class EverestMapDataProcessor {
        public abstract Dictionary<string, Action<BinaryPacker.Element>> Init();
    }

    public static class Everest {
        public static List<EverestModule> Modules = new List<EverestModule>();
        public static Dictionary<string, Type> EntityTypes = new Dictionary<string, Type>(), EventTypes = new Dictionary<string, Type>();
        public static Dictionary<Type, EverestModule> Processors = new Dictionary<Type, EverestModule>();

        static Everest() => Scan(typeof(Everest).Assembly, null);

        static void Scan(Assembly assembly, EverestModule module) {
            foreach (Type type in assembly.GetTypesSafe()) {
                foreach (string id in type.GetCustomAttributes<CustomEntityAttribute>().SelectMany(a => a.IDs))
                    EntityTypes[id] = type;
                foreach (string id in type.GetCustomAttributes<CustomEventAttribute>().SelectMany(a => a.IDs))
                    EventTypes[id] = type;
                // The stand-in mods share one assembly, so a module takes the processors of its own namespace.
                if (module != null && type.IsSubclassOf(typeof(EverestMapDataProcessor)) && type.Namespace.StartsWith(module.GetType().Namespace))
                    Processors.TryAdd(type, module);
            }
        }

        /// <summary>
        /// Scans the module's assembly, then calls Load, Initialize and LoadContent(true) at once
        /// in that order. Everest instead runs Initialize and content loading only once the game
        /// itself has been initialized.
        /// </summary>
        public static void Register(EverestModule module) {
            Modules.Add(module);
            Scan(module.GetType().Assembly, module);
            module.Load();
            module.Initialize();
            module.LoadContent(true);
        }

        public static void Unregister(EverestModule module) {
            module.Unload();
            Modules.Remove(module);
            foreach (Type processor in Processors.Where(p => p.Value == module).Select(p => p.Key).ToList())
                Processors.Remove(processor);
        }

        public static class Loader {
            public static bool TryGetDependency(EverestModuleMetadata dep, out EverestModule module) {
                module = Modules.FirstOrDefault(m => m.Metadata?.Name == dep.Name
                    && m.Metadata.Version.Major == dep.Version.Major && m.Metadata.Version >= dep.Version);
                return module != null;
            }
        }

        public static class Events {
            public static class Level {
                public static Action<Session, bool> OnEnter;
                public static Action<Celeste.Level, LevelExit, LevelExit.Mode, Session, HiresSnow> OnExit;
            }
        }
    }

    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    public static class Logger {
        public static void Log(LogLevel level, string tag, string str) => Console.WriteLine($"[{level}] [{tag}] {str}");
        public static void Log(string tag, string str) => Log(LogLevel.Verbose, tag, str);
        public static void Info(string tag, string str) => Log(LogLevel.Info, tag, str);
        public static void Verbose(string tag, string str) => Log(LogLevel.Verbose, tag, str);
    }

    public static class Extensions {
        public static IEnumerable<Type> GetTypesSafe(this Assembly assembly) {
            try {
                return assembly.GetTypes();
            } catch (ReflectionTypeLoadException e) {
                return e.Types.Where(t => t != null);
            }
        }

        public static string DialogCleanOrNull(this string key, Language language = null) =>
            Dialog.Has(key, language) ? Dialog.Clean(key, language) : null;
    }
}

namespace Celeste.Mod.Entities {
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute : Attribute {
        public string[] IDs;

        public CustomEntityAttribute(params string[] ids) => IDs = ids;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEventAttribute : Attribute {
        public string[] IDs;

        public CustomEventAttribute(params string[] ids) => IDs = ids;
    }
}
