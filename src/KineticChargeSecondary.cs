using BepInEx.Logging;
using System;
using EntityStates;
using EntityStates.Enforcer;
using HarmonyLib;
using RoR2;

namespace RenneTo
{
    // Match the Kinetic Charge (secondary) walk penalty to the normal hammer's,
    // and scale its duration limit and damage limit by the configured multipliers.
    //
    // The normal hammer's value is NOT hardcoded: it is read from a throwaway
    // ProtectAndServeActivate instance's walkSpeedPenalty at the moment the
    // charge starts, so it follows whatever the game ships.
    [HarmonyPatch(typeof(KineticCharge2Activate), "OnEnter")]
    internal static class Patch_Kinetic2_OnEnter
    {
        /// <summary>
        /// A value of -1 means the game's base value has not been captured yet; real limits are
        /// never negative.
        /// </summary>
        private static float originalDurationLimit = -1f;
        private static float originalDamageLimitFraction = -1f;

        // Re-read the normal hammer's penalty each charge, so any mod that changes
        // it is followed. Returns null if it cannot be read.
        internal static float? ReadNormalWalkPenalty()
        {
            // Instantiating a throwaway state can throw if the catalog is not ready, so failure is
            // logged and reported as null.
            try
            {
                var inst = EntityStateCatalog.InstantiateState(typeof(ProtectAndServeActivate)) as ProtectAndServeBaseState;
                if (inst != null) return inst.walkSpeedPenalty;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read the normal secondary walk penalty: " + e.Message);
            }
            return null;
        }

        private static void Prefix(KineticCharge2Activate __instance)
        {
            // The walk penalty lives on the base state, so it is written through the base type.
            ProtectAndServeBaseState baseState = __instance;

            try
            {
                if (Plugin.MatchKineticWalkPenaltyToNormal.Value)
                {
                    var normalPenalty = ReadNormalWalkPenalty();
                    // When the normal value cannot be read, the charge keeps its own penalty.
                    if (normalPenalty.HasValue)
                    {
                        Plugin.Log.LogInfo("[kinetic] walk penalty " + baseState.walkSpeedPenalty + " -> " + normalPenalty.Value);
                        baseState.walkSpeedPenalty = normalPenalty.Value;
                    }
                }

                // The base value is captured once and each charge scales from it; scaling the
                // static field directly would compound every charge, e.g. 2 × 2 × 2 after three
                // charges.
                if (originalDurationLimit < 0f)
                {
                    originalDurationLimit = KineticCharge2Activate.durationLimit;
                }
                // The static limits are shared by every charge, so a changed multiplier applies
                // from the next OnEnter on.
                KineticCharge2Activate.durationLimit = originalDurationLimit * Plugin.KineticDurationMultiplier.Value;

                if (originalDamageLimitFraction < 0f)
                {
                    originalDamageLimitFraction = KineticCharge2Activate.damageLimitFraction;
                }
                KineticCharge2Activate.damageLimitFraction = originalDamageLimitFraction * Plugin.KineticDamageLimitMultiplier.Value;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Kinetic Charge patch failed: " + e);
            }
        }
    }

    // Echo soft cooldown reset: every skill except Sacrifice is reset when a
    // BackpackActivate state is entered and / or left, each behind its own
    // toggle, and only on the side with authority over the body.
    [HarmonyPatch(typeof(EntityStates.Acolyte.Backpack.BackpackActivate), "OnEnter")]
    internal static class Patch_Echo_OnEnter
    {
        /// <summary>
        /// Runs after the state has entered, so it needs the owning body's object, only on the side
        /// with authority, to avoid resetting twice.
        /// </summary>
        private static void Postfix(EntityStates.Acolyte.Backpack.BackpackActivate __instance)
        {
            if (!Plugin.EchoResetCooldownsOnEnter.Value)
            {
                return;
            }
            // A null outer leaves go null, and nothing is reset.
            var go = __instance.outer ? __instance.outer.gameObject : null;
            if (go && Util.HasEffectiveAuthority(go))
            {
                Plugin.ResetAllExceptSacrifice(go);
            }
        }
    }

    [HarmonyPatch(typeof(EntityStates.Acolyte.Backpack.BackpackActivate), "OnExit")]
    internal static class Patch_Echo_OnExit
    {
        private static void Postfix(EntityStates.Acolyte.Backpack.BackpackActivate __instance)
        {
            if (!Plugin.EchoResetCooldownsOnExit.Value)
            {
                return;
            }
            var go = __instance.outer ? __instance.outer.gameObject : null;
            if (go && Util.HasEffectiveAuthority(go))
            {
                Plugin.ResetAllExceptSacrifice(go);
            }
        }
    }
}
