/*
 * Tests the Greed money quest and the reincarnation-page swap. The first test sets greed
 * multipliers, then enters and exits a money quest. It checks the required gold, the shrine's
 * credit and which monster card combat shrines pick while the quest runs. The second steps a
 * TrialController through its states and checks what a page droplet becomes for each player.
 */
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.Quests.TrialQuests;
using UnityEngine;
using Xunit;
using static RoR2.TrialController.TrialControllerState;

namespace RenneTo.Tests
{
    [Collection("game")]
    public class GreedAndPagesTests
    {
        /// <summary>
        /// A monster card whose spawn-card name gets the csc prefix, with the given credit cost.
        /// </summary>
        static DirectorCard Card(string name, int cost) =>
            new DirectorCard { spawnCard = new SpawnCard { name = "csc" + name, directorCreditCost = cost, prefab = new GameObject(name) } };

        [Fact]
        public void GreedScalesGoldAndRerollsShrinePicksUntilTheQuestEnds()
        {
            var stage = new GameObject("SceneInfo").AddComponent<ClassicStageInfo>();
            DirectorCard wisp = Card("Wisp", 10), golem = Card("Golem", 40), parent = Card("Parent", 100);
            foreach (var card in new[] { wisp, golem, parent }) stage.monsterSelection.AddChoice(card, 1f);
            var director = new GameObject("ShrineCombat").AddComponent<CombatDirector>();
            var shrine = director.gameObject.AddComponent<ShrineCombatBehavior>();
            shrine.baseMonsterCredit = 100f;
            Plugin.GreedGoldMultiplier.Value = 1.4f;
            Plugin.GreedCreditMultiplier.Value = 0.5f;
            Plugin.GreedShrineBigChance.Value = 1f;

            var quest = new TrialQuestSadismMoney { requiredMoneyScalingCoeff = 2f, baseRequiredMoney = 100 };
            quest.OnEnter();
            // 280 equals the base 100 × coefficient 2 × gold multiplier 1.4.
            Assert.Equal(280, quest.requiredMoney);
            // Re-rolled at 100 x 0.5: the dearest card that 50 affords, kept by the big chance.
            Assert.Same(golem, Traverse.Create(shrine).Field("chosenDirectorCard").GetValue());

            // Without the big chance a pick comes from the cards affordable GreedShrineSmallMinCount (5) times.
            Plugin.GreedShrineBigChance.Value = 0f;
            // At 50 credits only the wisp is affordable five times (10 × 5 = 50), so it is picked;
            // at 5 no card qualifies and null comes back. Activating with the parent card at 50
            // still ends on the wisp.
            Assert.Same(wisp, director.SelectMonsterCardForCombatShrine(50f));
            Assert.Null(director.SelectMonsterCardForCombatShrine(5f));
            director.CombatShrineActivation(null, 50f, parent);
            Assert.Same(wisp, director.currentMonsterCard);

            // Leaving the quest puts the shrine credit back to 100, and a pick at 100 then yields
            // the parent card.
            quest.OnExit();
            Assert.Equal(100f, Traverse.Create(shrine).Property("monsterCredit").GetValue<float>());
            Assert.Same(parent, director.SelectMonsterCardForCombatShrine(100f));
            // Set to 0.2 so later tests don't run with a zero big chance.
            Plugin.GreedShrineBigChance.Value = 0.2f;
            Host.Destroy(stage, director);
        }

        [Fact]
        public void PageDropletBecomesTheChosenPageFromTheSetTrialOncePerPlayer()
        {
            var run = new GameObject("Run").AddComponent<Run>();
            EngineLoop.Frame(0.02f);
            var trial = new GameObject("TrialController").AddComponent<TrialController>();
            foreach (var state in new[] { ShrineMenu, ShrineMenu, TrialActive, ShrineMenu }) trial.trialControllerState = state;
            CharacterBody near = Host.Body("Near", Vector3.zero, true), owner = Host.Body("Owner", new Vector3(100, 0, 0), true),
                third = Host.Body("Third", new Vector3(0, 0, 100), true);
            // The owner holds PageDieCooldown, so a page dropped at the owner stays as it is.
            owner.inventory.GiveItemPermanent(ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("PageDieCooldown")));
            Plugin.ReincarnationPageAfterTrials.Value = 3;
            // Spawns a droplet just above a body, takes the last droplet found, destroys its
            // object and returns the item its pickup became; the body it is dropped over decides
            // whose page it is.
            string Drop(string item, CharacterBody at)
            {
                PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(Host.Pickup(item)) },
                    at.corePosition + Vector3.up, Vector3.zero);
                var droplet = Object.FindObjectsOfType<PickupDropletController>().Last();
                Object.Destroy(droplet.gameObject);
                return ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(droplet.createPickupInfo.pickup.pickupIndex).itemIndex).name;
            }

            // Two trials done, still in the second's ShrineMenu: this drop belongs to trial 2.
            Assert.Equal("PageOther", Drop("PageOther", third));
            // Once the next trial is active, a page at the nearest player becomes PageDie, but
            // only once per player. The second drop at the same player stays PageOther, a non-page
            // item is left alone, and a setting of 0 turns the swap off.
            trial.trialControllerState = TrialActive;
            Assert.Equal("PageDie", Drop("PageOther", near));
            Assert.Equal("PageOther", Drop("PageOther", near));
            Assert.Equal("PageOther", Drop("PageOther", owner));
            Assert.Equal("Syringe", Drop("Syringe", third));
            Plugin.ReincarnationPageAfterTrials.Value = 0;
            Assert.Equal("PageOther", Drop("PageOther", third));
            Plugin.ReincarnationPageAfterTrials.Value = 3;
            Assert.Equal("PageDie", Drop("PageOther", third));
            Host.Destroy(run, trial, near, owner, third);
        }
    }
}
