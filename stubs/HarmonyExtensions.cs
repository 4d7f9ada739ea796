// Stand-in for the loader's own Harmony build, which has Harmony.UnpatchSelf: Lib.Harmony lacks it, so it is
// supplied here as an extension that hands on to the real package.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
