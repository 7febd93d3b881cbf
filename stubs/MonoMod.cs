// Stand-in for MonoMod (RuntimeDetour hooks, the On.* hook events, Utils); the patching itself is done by Harmony.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Celeste;
using HarmonyLib;
using Microsoft.Xna.Framework;
using MonoMod.RuntimeDetour;

namespace MonoMod.RuntimeDetour {
    public class Hook : IDisposable {
        static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.Hook");
        /// <summary>
        /// The hooks on each patched method, oldest first. The newest runs first, and its orig
        /// delegate reaches the one before it through Next, down to the original body.
        /// </summary>
        static readonly Dictionary<MethodBase, List<Hook>> chains = new Dictionary<MethodBase, List<Hook>>();
        static object discarded;
        /// <summary>
        /// MonoMod detours the method itself, but here every call goes through a Harmony prefix.
        /// This marks the one call Run makes to the original body, so that the prefix lets it
        /// through instead of starting the chain again.
        /// </summary>
        [ThreadStatic] static MethodBase passing;
        readonly MethodBase from;
        readonly MethodInfo to;
        readonly object target;
        readonly Delegate orig;

        public Hook(MethodBase from, Delegate to) : this(from, to.Method, to.Target) { }

        public Hook(MethodBase from, MethodInfo to, object target = null) {
            this.from = from;
            this.to = to;
            this.target = target;
            Type origType = to.GetParameters()[0].ParameterType;
            MethodInfo invoke = origType.GetMethod("Invoke");
            ParameterExpression[] args = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Expression call = Expression.Call(Expression.Constant(this), typeof(Hook).GetMethod(nameof(Next), BindingFlags.NonPublic | BindingFlags.Instance),
                Expression.NewArrayInit(typeof(object), args.Select(a => Expression.Convert(a, typeof(object)))));
            orig = Expression.Lambda(origType, invoke.ReturnType == typeof(void) ? call : Expression.Convert(call, invoke.ReturnType), args).Compile();
            if (!chains.TryGetValue(from, out List<Hook> chain)) {
                chains[from] = chain = new List<Hook>();
                string prefix = from is MethodInfo m && m.ReturnType != typeof(void) ? nameof(PrefixResult) : nameof(Prefix);
                harmony.Patch(from, new HarmonyMethod(typeof(Hook).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static)));
            }
            chain.Add(this);
        }

        object Next(object[] args) => Run(from, chains[from].IndexOf(this) - 1, args);

        static object Run(MethodBase method, int index, object[] args) {
            if (index >= 0) {
                Hook hook = chains[method][index];
                return hook.to.Invoke(hook.target, BindingFlags.DoNotWrapExceptions, null, args.Prepend(hook.orig).ToArray(), null);
            }
            passing = method;
            if (method is MethodInfo m && !m.IsStatic) {
                Type type = Expression.GetDelegateType(m.GetParameters().Select(p => p.ParameterType).Append(m.ReturnType).ToArray());
                return ((Delegate) Activator.CreateInstance(type, args[0], m.MethodHandle.GetFunctionPointer())).DynamicInvoke(args[1..]);
            }
            return method.Invoke(method.IsStatic ? null : args[0], BindingFlags.DoNotWrapExceptions, null, method.IsStatic ? args : args[1..], null);
        }

        static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod) =>
            PrefixResult(__instance, __args, __originalMethod, ref discarded);

        static bool PrefixResult(object __instance, object[] __args, MethodBase __originalMethod, ref object __result) {
            if (passing == __originalMethod) {
                passing = null;
                return true;
            }
            try {
                __result = Run(__originalMethod, chains[__originalMethod].Count - 1, __originalMethod.IsStatic ? __args : __args.Prepend(__instance).ToArray());
            } catch (TargetInvocationException e) {
                ExceptionDispatchInfo.Throw(e.InnerException);
            }
            return false;
        }

        public void Dispose() {
            List<Hook> chain = chains[from];
            chain.Remove(this);
            if (chain.Count == 0) {
                chains.Remove(from);
                harmony.Unpatch(from, HarmonyPatchType.Prefix, harmony.Id);
            }
        }
    }

    public static class HookEndpointManager {
        static readonly Dictionary<(MethodBase, Delegate), Hook> hooks = new Dictionary<(MethodBase, Delegate), Hook>();

        public static void Add(MethodBase method, Delegate hookDelegate) => hooks.Add((method, hookDelegate), new Hook(method, hookDelegate));

        public static void Remove(MethodBase method, Delegate hookDelegate) {
            if (hooks.Remove((method, hookDelegate), out Hook hook))
                hook.Dispose();
        }
    }
}

namespace MonoMod.Utils {
    public class DynamicData {
        readonly object target;

        DynamicData(object target) => this.target = target;

        public static DynamicData For(object obj) => new DynamicData(obj);

        public T Get<T>(string name) {
            // Reads fields only, whereas MonoMod's DynamicData also reaches properties and
            // methods.
            return (T) target.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }
    }

    public static class FastReflectionHelper {
        public delegate object FastInvoker(object target, params object[] args);

        public static FastInvoker GetFastInvoker(this MethodInfo method) =>
            (target, args) => method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
    }
}

namespace On.Monocle {
    using Self = global::Monocle.Entity;
    using Scene = global::Monocle.Scene;

    public static class Entity {
        public delegate void orig_Added(Self self, Scene scene);
        public delegate void hook_Added(orig_Added orig, Self self, Scene scene);
        public delegate void orig_Awake(Self self, Scene scene);
        public delegate void hook_Awake(orig_Awake orig, Self self, Scene scene);

        public static event hook_Added Added {
            add => HookEndpointManager.Add(typeof(Self).GetMethod("Added"), value);
            remove => HookEndpointManager.Remove(typeof(Self).GetMethod("Added"), value);
        }

        public static event hook_Awake Awake {
            add => HookEndpointManager.Add(typeof(Self).GetMethod("Awake"), value);
            remove => HookEndpointManager.Remove(typeof(Self).GetMethod("Awake"), value);
        }
    }
}

namespace On.Celeste {
    public static class Trigger {
        public delegate void orig_ctor(global::Celeste.Trigger self, EntityData data, Vector2 offset);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.Trigger self, EntityData data, Vector2 offset);

        public static event hook_ctor ctor {
            add => HookEndpointManager.Add(typeof(global::Celeste.Trigger).GetConstructors()[0], value);
            remove => HookEndpointManager.Remove(typeof(global::Celeste.Trigger).GetConstructors()[0], value);
        }
    }

    public static class Level {
        public delegate void orig_LoadLevel(global::Celeste.Level self, Player.IntroTypes playerIntro, bool isFromLoader);
        public delegate void hook_LoadLevel(orig_LoadLevel orig, global::Celeste.Level self, Player.IntroTypes playerIntro, bool isFromLoader);

        public static event hook_LoadLevel LoadLevel {
            add => HookEndpointManager.Add(typeof(global::Celeste.Level).GetMethod("LoadLevel"), value);
            remove => HookEndpointManager.Remove(typeof(global::Celeste.Level).GetMethod("LoadLevel"), value);
        }
    }

    public static class LevelLoader {
        public delegate void orig_ctor(global::Celeste.LevelLoader self, Session session, Vector2? startPosition);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.LevelLoader self, Session session, Vector2? startPosition);

        public static event hook_ctor ctor {
            add => HookEndpointManager.Add(typeof(global::Celeste.LevelLoader).GetConstructors()[0], value);
            remove => HookEndpointManager.Remove(typeof(global::Celeste.LevelLoader).GetConstructors()[0], value);
        }
    }
}
