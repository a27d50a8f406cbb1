using BepInEx.Logging;
using EntityStates.Enforcer;
using HarmonyLib;
using RoR2;

namespace RenneTo
{
    // Keep the barrier through the detonation window.
    //
    // While KineticChargeExplode.FixedUpdate runs, calls to
    // HealthComponent.ClearAllExtraHealthAuthority are skipped, but only when
    // the toggle is on.
    [HarmonyPatch(typeof(KineticChargeExplode), "FixedUpdate")]
    internal static class Patch_KineticExplode_FixedUpdate
    {
        /// <summary>
        /// Set by the FixedUpdate prefix and cleared by its finalizer, so the barrier prefix can
        /// tell whether it runs inside a detonation tick.
        /// </summary>
        internal static bool InsideExplode;

        private static void Prefix() { InsideExplode = true; }

        /// <summary>
        /// A finalizer runs even when FixedUpdate throws, so the flag can never stay stuck on and
        /// block barrier clearing everywhere else.
        /// </summary>
        private static void Finalizer() { InsideExplode = false; }
    }

    [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.ClearAllExtraHealthAuthority))]
    internal static class Patch_ClearAllExtraHealth
    {
        private static bool Prefix()
        {
            if (Patch_KineticExplode_FixedUpdate.InsideExplode && Plugin.KeepBarrierOnKineticExplode.Value)
            {
                // Returning false skips the original clear, so the barrier stays for this call.
                return false;
            }
            return true;
        }
    }
}
