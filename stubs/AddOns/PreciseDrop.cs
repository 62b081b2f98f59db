// Stands in for the optional PreciseDrop mod (not the real mod): a BepInEx plugin that puts the next
// dropped item on a spot named beforehand. Its DropApi has the methods the plugin's Drop binds by
// reflection; a Harmony postfix on the game's item drop moves the dropped item to the armed spot
// and disarms it, and Disarm clears the spot without a drop.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PreciseDrop
{
    [BepInPlugin("zenmeria.precisedrop", "PreciseDrop", "1.0.0")]
    internal class PreciseDropPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            DropApi.Disarm();
            new Harmony("zenmeria.precisedrop").CreateClassProcessor(typeof(DropPatch)).Patch();
        }
    }

    public static class DropApi
    {
        internal static Vector3? s_spot;

        // null when armed, else why not.
        public static string ArmAt(float x, float y, float z)
        {
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z))
                return "the drop spot must be a finite point";
            s_spot = new Vector3(x, y, z);
            return null;
        }

        public static void Disarm()
        {
            s_spot = null;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "DropItem")]
    internal static class DropPatch
    {
        private static void Postfix(ItemDrop __result)
        {
            if (__result == null || DropApi.s_spot == null) return;
            __result.transform.position = DropApi.s_spot.Value;
            DropApi.s_spot = null;
        }
    }
}
