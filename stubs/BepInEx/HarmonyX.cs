// Stand-in for the one member of HarmonyX (the Harmony that BepInEx ships) that the plug-ins call and
// Lib.Harmony lacks: Harmony.UnpatchSelf, which removes the patches of this Harmony id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
