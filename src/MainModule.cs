/*
 * Serves as the Everest module entry point. It keeps a static Instance and forwards Load,
 * LoadContent and Unload to Macros.DispatchAttr with the matching marker attribute.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace RotationCollab
{
    public class MainModule : EverestModule
    {
        public static MainModule Instance;

        public MainModule()
        {
            Instance = this;
        }

        public override void Load()
        {

            Macros.DispatchAttr(typeof(OnLoad));
        }

        public override void Initialize()
        {
        }

        public override void LoadContent(bool firstLoad)
        {
            // Dispatched with no arguments on every call, whatever firstLoad holds.
            Macros.DispatchAttr(typeof(OnLoadContent));
        }

        public override void Unload()
        {
            Macros.DispatchAttr(typeof(OnUnload));
        }
    }
}
