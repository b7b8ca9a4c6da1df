// Stand-in for the loader's Harmony, which has UnpatchSelf; Lib.Harmony has only UnpatchAll.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes only the patches made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
