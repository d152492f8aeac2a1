// Stand-in for the HarmonyX API that the plug-in calls. The patching itself is handed to Lib.Harmony.
extern alias LibHarmony;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Lib = LibHarmony::HarmonyLib;

namespace HarmonyLib;

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public class HarmonyPatch(Type declaringType, string methodName) : Attribute
{
    public Type declaringType { get; } = declaringType;
    public string methodName { get; } = methodName;
}

[AttributeUsage(AttributeTargets.Method)] public class HarmonyPrefix : Attribute { }
[AttributeUsage(AttributeTargets.Method)] public class HarmonyPostfix : Attribute { }

[AttributeUsage(AttributeTargets.Method)]
public class HarmonyPriority(int priority) : Attribute { public int priority { get; } = priority; }

public static class Priority
{
    public const int Last = 0;
    public const int Normal = 400;
}

public class Harmony(string id)
{
    private readonly Lib.Harmony harmony = new(id);

    // Applies every static method of the caller's assembly that has [HarmonyPatch] and [HarmonyPrefix] or [HarmonyPostfix].
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PatchAll()
    {
        const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        foreach (var type in Assembly.GetCallingAssembly().GetTypes())
            foreach (var method in type.GetMethods(all))
            {
                // Only [HarmonyPatch] on a method is read here, unlike HarmonyX, which also reads
                // it on classes and finds Prefix and Postfix methods by name.
                if (method.GetCustomAttribute<HarmonyPatch>() is not { } target) continue;
                var original = Lib.AccessTools.Method(target.declaringType, target.methodName);
                var patch = new Lib.HarmonyMethod(method) { priority = method.GetCustomAttribute<HarmonyPriority>()?.priority ?? Priority.Normal };
                harmony.Patch(original, prefix: method.IsDefined(typeof(HarmonyPrefix)) ? patch : null, postfix: method.IsDefined(typeof(HarmonyPostfix)) ? patch : null);
            }
    }

    public static void UnpatchID(string id) => new Lib.Harmony(id).UnpatchAll(id);
}
