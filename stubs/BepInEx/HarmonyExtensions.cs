// Stand-in for the one HarmonyX member the plugin calls, Harmony.UnpatchSelf: handed on to the
// real Lib.Harmony's UnpatchAll with the instance's own id, so only its patches are removed.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
