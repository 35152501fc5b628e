// Stand-in for the BepInEx plugin loader (not BepInEx): the loader ships a Harmony variant with
// Harmony.UnpatchSelf, which Lib.Harmony lacks; here it is an extension method.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes the patches made under this instance's id, and only those.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
