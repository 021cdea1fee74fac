// Stand-in for the two HarmonyX (BepInEx's Harmony fork) members the plug-in calls, done on Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();

    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
