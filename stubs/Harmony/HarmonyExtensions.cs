// Stand-in for the one member of the loader's Harmony fork that Lib.Harmony lacks: Harmony.CreateAndPatchAll(Type, string).
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
            {
                var harmony = new Harmony(harmonyInstanceId ?? "harmony-auto-" + Guid.NewGuid());
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}
