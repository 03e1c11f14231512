// Stand-in for MonoMod.RuntimeDetour's HookGen endpoint manager: hooks a method in place, handing the detour on to Harmony.
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
        static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        [ThreadStatic]
        static bool runOriginal;

        /// <summary>
        /// Only hooks on parameterless void methods work in this stub: orig takes just the
        /// instance, and the original is invoked with no arguments, whereas MonoMod passes
        /// arguments and return values through.
        /// </summary>
        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out var methodHooks))
            {
                hooks[method] = methodHooks = new List<Delegate>();
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            methodHooks.Add(hookDelegate);
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            if (hooks.TryGetValue(method, out var methodHooks) && methodHooks.Remove(hookDelegate) && methodHooks.Count == 0)
            {
                hooks.Remove(method);
                harmony.Unpatch(method, HarmonyPatchType.Prefix, harmony.Id);
            }
        }

        static bool Prefix(MethodBase __originalMethod, object __instance)
        {
            if (runOriginal)
            {
                runOriginal = false;
                return true;
            }
            Call(__originalMethod, hooks[__originalMethod].Count - 1, __instance);
            return false;
        }

        // The last hook added runs first; its orig runs the one before it, and the first one's orig runs the original.
        static void Call(MethodBase method, int index, object self)
        {
            if (index < 0)
            {
                runOriginal = true;
                method.Invoke(self, null);
                return;
            }
            var hook = hooks[method][index];
            Action<object> next = instance => Call(method, index - 1, instance);
            var orig = Delegate.CreateDelegate(hook.Method.GetParameters()[0].ParameterType, next, next.GetType().GetMethod(nameof(Action.Invoke)));
            hook.DynamicInvoke(orig, self);
        }
    }
}
