// Stand-in for MonoMod's HookGen endpoint manager: each hook is a real detour of the method through Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new("MonoMod.RuntimeDetour.HookGen");

        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = [];

        // Set while a hook's orig calls the original method, so that the prefix lets it run.
        [ThreadStatic]
        private static bool callingOriginal;

        public static void Add(MethodBase method, Delegate hook)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> list))
            {
                hooks[method] = list = [];
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager), nameof(Prefix)));
            }

            list.Add(hook);
        }

        public static void Remove(MethodBase method, Delegate hook) => hooks.GetValueOrDefault(method)?.Remove(hook);

        private static bool Prefix(object __instance, MethodBase __originalMethod)
        {
            List<Delegate> list = hooks[__originalMethod];

            if (callingOriginal || list.Count == 0)
            {
                callingOriginal = false;
                return true;
            }

            Call([.. list], list.Count - 1, __originalMethod, __instance);
            return false;
        }

        // Runs hook number index with, as its orig, the hook added before it and, last, the original method.
        private static void Call(Delegate[] chain, int index, MethodBase original, object self)
        {
            if (index < 0)
            {
                callingOriginal = true;
                original.Invoke(self, null);
                return;
            }

            Action<object> orig = next => Call(chain, index - 1, original, next);
            Type origType = chain[index].Method.GetParameters()[0].ParameterType;
            chain[index].DynamicInvoke(Delegate.CreateDelegate(origType, orig.Target, orig.Method), self);
        }
    }
}
