// Stand-in for the mod loader's Harmony helper UnpatchSelf, which Lib.Harmony does not have:
// removes every patch made under this Harmony instance's id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
