// Replacement for MonoMod.RuntimeDetour and its HookGen: the two pieces the plugin calls, handing the detouring to Harmony.
// While a hook is on, a call of the method runs the hook with an orig delegate that runs the method as it was,
// then the instance and the arguments. Only void instance methods are hooked here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private readonly MethodBase from;
        private readonly Delegate to;

        public Hook(MethodBase from, Delegate to)
        {
            this.from = from;
            this.to = to;
        }

        public void Apply() => HookGen.HookEndpointManager.Add(from, to);
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        // The method that the next call runs as it was, without its hooks.
        [ThreadStatic] private static MethodBase runAsItWas;

        public static void Add(MethodBase method, Delegate hook)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> methodHooks))
            {
                hooks[method] = methodHooks = new List<Delegate>();
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            methodHooks.Add(hook);
        }

        public static void Remove(MethodBase method, Delegate hook)
        {
            if (hooks.TryGetValue(method, out List<Delegate> methodHooks)) methodHooks.Remove(hook);
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (runAsItWas == __originalMethod)
            {
                runAsItWas = null;
                return true;
            }
            List<Delegate> methodHooks = hooks[__originalMethod];
            if (methodHooks.Count == 0) return true;
            Run(__originalMethod, methodHooks.ToArray(), methodHooks.Count - 1, __instance, __args);
            return false;
        }

        // Runs hook i, whose orig runs hook i - 1, and so down to the method as it was; the last added hook runs first.
        private static void Run(MethodBase method, Delegate[] methodHooks, int i, object self, object[] args)
        {
            if (i < 0)
            {
                runAsItWas = method;
                method.Invoke(self, args);
                return;
            }
            Type origType = methodHooks[i].Method.GetParameters()[0].ParameterType;
            ParameterExpression[] origParameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Action<object[]> next = origArgs => Run(method, methodHooks, i - 1, origArgs[0], origArgs.Skip(1).ToArray());
            Delegate orig = Expression.Lambda(origType, Expression.Invoke(Expression.Constant(next),
                Expression.NewArrayInit(typeof(object), origParameters.Select(p => Expression.Convert(p, typeof(object))))), origParameters).Compile();
            methodHooks[i].DynamicInvoke(new[] { orig, self }.Concat(args).ToArray());
        }
    }
}
