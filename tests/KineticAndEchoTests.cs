/*
 * Tests for the patched Enforcer kinetic-charge states and the Acolyte Echo backpack state, run by
 * entering real states on an EntityStateMachine and stepping frames. They cover barrier keeping
 * during detonation, walk-speed and limit scaling on charge, and which skills get their stock
 * refilled when Echo starts or ends. Settings changed here are put back at the end of each test
 * for the shared "game" collection.
 */
using System;
using EntityStates;
using EntityStates.Acolyte.Backpack;
using EntityStates.Enforcer;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace RenneTo.Tests
{
    /// <summary>
    /// An empty state whose type serves as the sacrifice skill's activation state, the skill the
    /// Echo reset must leave alone.
    /// </summary>
    class AcolyteSacrifice : EntityState { }

    [Collection("game")]
    public class KineticAndEchoTests
    {
        [Fact]
        public void DetonationKeepsTheBarrierOnlyWhileTheSettingIsOn()
        {
            var body = new GameObject("EnforcerBody");
            var health = body.AddComponent<HealthComponent>();
            var machine = body.AddComponent<EntityStateMachine>();
            machine.SetState(new KineticChargeExplode());

            // With the setting on, a detonation frame leaves 50 barrier intact; with it off the
            // same frame clears it.
            Plugin.KeepBarrierOnKineticExplode.Value = true;
            health.barrier = 50f;
            EngineLoop.Frame(0.02f);
            Assert.Equal(50f, health.barrier);

            Plugin.KeepBarrierOnKineticExplode.Value = false;
            EngineLoop.Frame(0.02f);
            Assert.Equal(0f, health.barrier);

            // A detonation tick that throws must not leave clears blocked elsewhere.
            Plugin.KeepBarrierOnKineticExplode.Value = true;
            // Destroying the body makes a detonation tick throw; a later clear must still zero the
            // barrier, so any block taken during the tick is released on failure.
            Object.Destroy(body);
            Assert.ThrowsAny<Exception>(() => new KineticChargeExplode().FixedUpdate());
            health.barrier = 50f;
            health.ClearAllExtraHealthAuthority();
            Assert.Equal(0f, health.barrier);
        }

        [Fact]
        public void KineticChargeTakesTheNormalWalkPenaltyAndScaledLimitsWithoutCompounding()
        {
            var machine = new GameObject("EnforcerBody").AddComponent<EntityStateMachine>();
            // With matching off, entering the state leaves its own walk penalty as it was.
            Plugin.MatchKineticWalkPenaltyToNormal.Value = false;
            var own = new KineticCharge2Activate();
            float ownPenalty = own.walkSpeedPenalty;
            machine.SetState(own);
            Assert.Equal(ownPenalty, own.walkSpeedPenalty);

            Plugin.MatchKineticWalkPenaltyToNormal.Value = true;
            Plugin.KineticDamageLimitMultiplier.Value = 1.5f;
            // Entering twice checks that the scaled statics are set from their base values rather
            // than multiplied again: 0.3 times 1.5 stays 0.45 on both passes.
            for (int i = 0; i < 2; i++)
            {
                var charge = new KineticCharge2Activate();
                machine.SetState(charge);
                Assert.Equal(new ProtectAndServeActivate().walkSpeedPenalty, charge.walkSpeedPenalty);
                Assert.Equal(3f * Plugin.KineticDurationMultiplier.Value, KineticCharge2Activate.durationLimit, 4);
                Assert.Equal(0.3f * 1.5f, KineticCharge2Activate.damageLimitFraction, 4);
            }
            Plugin.KineticDamageLimitMultiplier.Value = 1f;
            Object.Destroy(machine.gameObject);
        }

        [Fact]
        public void EchoResetsEverySkillButSacrificeWithAuthorityOnly()
        {
            var body = new GameObject("AcolyteBody");
            var identity = body.AddComponent<NetworkIdentity>();
            body.AddComponent<SkillLocator>();
            var machine = body.AddComponent<EntityStateMachine>();
            // Each skill can hold 2 stocks, so a refill reads as stock 2.
            GenericSkill Skill(Type state)
            {
                var skill = body.AddComponent<GenericSkill>();
                skill.maxStock = 2;
                skill.skillDef = new SkillDef { activationState = new SerializableEntityStateType(state) };
                return skill;
            }
            var primary = Skill(typeof(KineticChargeExplode));
            var sacrifice = Skill(typeof(AcolyteSacrifice));
            // Empties both skills, sets authority and the two settings, enters the Echo backpack
            // state, and reports whether the primary skill was refilled; sacrifice must stay at 0
            // in every case.
            bool Enter(bool authority, bool onEnter, bool onExit)
            {
                primary.stock = sacrifice.stock = 0;
                identity.hasAuthority = authority;
                Plugin.EchoResetCooldownsOnEnter.Value = onEnter;
                Plugin.EchoResetCooldownsOnExit.Value = onExit;
                machine.SetState(new BackpackActivate());
                Assert.Equal(0, sacrifice.stock);
                return primary.stock == 2;
            }

            // A refill happens with authority and the on-enter setting; without authority or with
            // both settings off, nothing is refilled.
            Assert.True(Enter(true, true, false));
            Assert.False(Enter(false, true, false));
            Assert.False(Enter(true, false, false));
            // Leaving the previous Echo state resets too when that setting is on.
            Assert.True(Enter(true, false, true));
            Plugin.EchoResetCooldownsOnEnter.Value = true;
            Plugin.EchoResetCooldownsOnExit.Value = false;
            Object.Destroy(body);
        }
    }
}
