/*
 * Changes how the optional CollabLobbyUI mod gathers chapter panels in one lobby map, all through
 * reflection because that mod is only a soft dependency. OnLoad resolves the module instance, its
 * private triggers dictionary and the private addChapterPanelTrigger method. It then hooks Trigger
 * construction, level enter/exit and the map data processor's Init. Level_OnEnter and Level_OnExit
 * keep sid current, so the constructor hook only acts in that lobby. There, CollabUtils2 panels
 * are dropped from the dictionary and FakeChapterPanel triggers are added. The Init hook makes the
 * map scan prefer FakeChapterPanel elements over regular panels.
 */
using System;
using Celeste;
using RotationCollab.Triggers;
using Celeste.Mod;
using Celeste.Mod.CollabUtils2.Triggers;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using System.Reflection;
using Mono.Cecil.Cil;
using Mono.Cecil;
using System.Collections.Generic;
using Monocle;
using System.Linq;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;



namespace RotationCollab.Hooks
{
    public class CollabUIHandler
    {
        /// <summary>
        /// True only when the dependency resolved; Unload uses it so it only detaches hooks that
        /// OnLoad attached.
        /// </summary>
        static bool collabLobbyUILoaded=false;

        static Type collabLobbyUIModuleType;
        static Type CollabMapDataProcessorType;

        /// <summary>
        /// Signature of the processor's Init, used as the orig parameter of modInit.
        /// </summary>
        delegate Dictionary<string, Action<BinaryPacker.Element>> Init(object self);


        /// <summary>
        /// Calls the processor's private addChapterPanelTrigger with one map element.
        /// </summary>
        static FastReflectionHelper.FastInvoker addChapterPanelTriggerInvoker;
        /// <summary>
        /// Indexer setter of Dictionary&lt;Trigger, string&gt;, invoked on the module's triggers
        /// object.
        /// </summary>
        static FastReflectionHelper.FastInvoker dictSetInvoker;
        static FastReflectionHelper.FastInvoker dictRemoveInvoker;
        static object collabLobbyUIModule;
        /// <summary>
        /// SID of the area currently entered, or null after leaving; read by modTrigger_ctor.
        /// </summary>
        static string sid;
        static Hook Hook_Init;
        static FieldInfo triggerInfo;
        static object reflect_field(Type t, string field, BindingFlags flags, object o)
        {
            return t.GetField(field, flags).GetValue(o);
        }
        /// <summary>
        /// Reads a property by reflection; pass null as o for a static property.
        /// </summary>
        static object get_prop(Type t, string prop, BindingFlags flags, object o)
        {
            return t.GetProperty(prop, flags).GetValue(o);
        }

        [OnLoad]
        public static void OnLoad()
        {
            // Succeeds only if CollabLobbyUI is loaded at a version satisfying this metadata;
            // otherwise nothing below is set up.
            collabLobbyUILoaded = Everest.Loader.TryGetDependency(new EverestModuleMetadata
            {
                Name = "CollabLobbyUI",
                Version = new Version(1, 0, 9)
            }, out EverestModule m);
            if (collabLobbyUILoaded)
            {
                Logger.Info(nameof(RotationCollab), "Hooking CollabLobbyUI");
                var collabLobbyUIAssembly = m.GetType().Assembly;
                collabLobbyUIModuleType = collabLobbyUIAssembly.GetType("Celeste.Mod.CollabLobbyUI.CollabLobbyUIModule");
                // Instance is a static property, so no target object is passed.
                collabLobbyUIModule = get_prop(collabLobbyUIModuleType,"Instance", BindingFlags.Public | BindingFlags.Static, null);

                CollabMapDataProcessorType = collabLobbyUIAssembly.GetType("Celeste.Mod.CollabLobbyUI.CollabMapDataProcessor");

                addChapterPanelTriggerInvoker = CollabMapDataProcessorType.GetMethod("addChapterPanelTrigger", BindingFlags.Instance | BindingFlags.NonPublic).GetFastInvoker();
                triggerInfo = collabLobbyUIModuleType.GetField("triggers", BindingFlags.NonPublic | BindingFlags.Instance);

                dictSetInvoker = typeof(Dictionary<Trigger, string>).GetProperty("Item").GetSetMethod().GetFastInvoker();
                // The one-parameter Remove overload is picked so it takes just the trigger key.
                dictRemoveInvoker = typeof(Dictionary<Trigger, string>).GetMethods().First(minf => minf.Name == "Remove" && minf.GetParameters().Length == 1).GetFastInvoker();
                On.Celeste.Trigger.ctor += modTrigger_ctor;
                Everest.Events.Level.OnEnter += Level_OnEnter;
                Everest.Events.Level.OnExit += Level_OnExit;

                // Detours the first method named Init on the processor to modInit, which receives
                // the original as a delegate.
                Hook_Init = new Hook(CollabMapDataProcessorType.GetMethods().First(m => m.Name == "Init"), new Func<Init, object, Dictionary<string, Action<BinaryPacker.Element>>>(modInit).Method);


            }
        }
        [OnUnload]
        public static void Unload()
        {
            if (collabLobbyUILoaded)
            {
                On.Celeste.Trigger.ctor -= modTrigger_ctor;
                Everest.Events.Level.OnEnter -= Level_OnEnter;
                Everest.Events.Level.OnExit -= Level_OnExit;
                Hook_Init?.Dispose();
                Hook_Init = null;
            }
        }
        static void Level_OnEnter(Session session, bool fromSaveData)
        {
            sid = session.Area.SID;

        }
        static void Level_OnExit(Level level, LevelExit exit, LevelExit.Mode mode, Session session, HiresSnow snow)
        {
            // Clearing sid keeps the constructor hook inert in every other map.
            sid = null;

        }
        static void checkCollab(object triggers, Trigger self, EntityData data)
        {
        }

        /// <summary>
        /// Lets the trigger construct first, then edits the CollabLobbyUI dictionary. In the lobby,
        /// a CollabUtils2 panel is removed and a FakeChapterPanel is stored with its map attribute,
        /// so the lobby UI lists the fake panels in place of the real ones.
        /// </summary>
        static void modTrigger_ctor(On.Celeste.Trigger.orig_ctor orig, Trigger self, EntityData data, Vector2 offset)
        {
            orig(self, data, offset);
            if (sid == "RotationCollab/0-Lobbies/1-Lobby")
            {
                // Fetched on each trigger because the field belongs to the module instance
                // resolved at load.
                var triggers = triggerInfo.GetValue(collabLobbyUIModule);
                if (self is ChapterPanelTrigger)
                {
                    dictRemoveInvoker(triggers, self);
                }
                if (self is FakeChapterPanel)
                {
                    // Falls back to an empty string when the trigger has no map attribute.
                    string mapid = data.Attr("map", "");
                    dictSetInvoker(triggers, self, mapid);
                    Logger.Log(LogLevel.Verbose, $"{nameof(RotationCollab)}/FakePanelHook", $"Constructored trigger for {mapid}.");
                }
            }

        }

        /// <summary>
        /// Keeps the original handler table but replaces the triggers entry.
        /// </summary>
        static Dictionary<string, Action<BinaryPacker.Element>> modInit(Init orig, object self)
        {
            Dictionary<string, Action<BinaryPacker.Element>> ret = orig(self);
            ret["triggers"] = (BinaryPacker.Element triggerList) =>
            {
                // If any FakeChapterPanel element is present, only those elements are registered.
                // Otherwise only CollabUtils2/ChapterPanelTrigger elements are, so in a map with
                // both, the regular panels are ignored.
                if (triggerList.Children.Any(t => t.Name == "RotationCollab/FakeChapterPanel"))
                {
                    Logger.Verbose($"{nameof(RotationCollab)}/FakePanelHook", "Searching for RotationCOllab/FakeChapterPanel");
                    foreach (BinaryPacker.Element e in triggerList.Children)
                        if (e.Name == "RotationCollab/FakeChapterPanel")
                            addChapterPanelTriggerInvoker(self, e);
                }
                else
                {
                    foreach (BinaryPacker.Element e in triggerList.Children)
                        if (e.Name == "CollabUtils2/ChapterPanelTrigger")
                            addChapterPanelTriggerInvoker(self, e);
                }
            };
            return ret;
        }
    }

}
