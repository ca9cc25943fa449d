// Stand-in for the Harmony extension the plug-in calls (namespace HarmonyLib): Lib.Harmony is the real package,
// this only adds UnpatchSelf, which hands on to UnpatchAll with the instance's own id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
