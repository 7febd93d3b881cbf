/*
 * Defines marker attributes for public static methods, and a dispatcher that reflects over this
 * assembly and invokes every method carrying a given attribute. MainModule uses it to run the
 * load, content-load and unload routines spread across the mod.
 */
using System;
using System.Reflection;
using Celeste.Mod;
namespace RotationCollab
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class OnLoad : Attribute
    {
        public OnLoad() { }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class OnLoadContent : Attribute { public OnLoadContent() { } }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class OnUnload : Attribute { public OnUnload() { } }
    public static class Macros
    {
        /// <summary>
        /// Scans every public static method of every type GetTypesSafe returns and invokes each one
        /// marked with exactly dispatchAttr, passing args. Because AllowMultiple is false, each
        /// method runs at most once per call. Call order follows reflection order.
        /// </summary>
        public static void DispatchAttr(Type dispatchAttr, params object[] args)
    {
        foreach (Type type in Extensions.GetTypesSafe(typeof(Macros).Assembly))
        {
            foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                foreach (CustomAttributeData data in m.CustomAttributes)
                {
                    if (data.AttributeType == dispatchAttr)
                    {
                        // Static methods take a null target; args must match the parameters, or
                        // Invoke throws.
                        m.Invoke(null, args);
                    }
                }
            }
        }
    }
    }
}
