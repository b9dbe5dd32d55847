// Stand-in for HarmonyX's Harmony.CreateAndPatchAll(Assembly), which Lib.Harmony lacks. It hands on
// to Lib.Harmony's PatchAll.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Assembly assembly)
            {
                var harmony = new Harmony(Guid.NewGuid().ToString());
                harmony.PatchAll(assembly);
                return harmony;
            }
        }
    }
}
