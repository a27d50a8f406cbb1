/*
 * Harmony patches that change several game rules, each switched or tuned by a setting on Plugin.
 * During the Sadism money trial a static flag turns on three shrine patches. The flag is set when
 * the trial is entered and cleared when it is exited. While it is on, the shrine credit getter is
 * scaled, each card pick may be swapped for a cheaper enemy, and shrines pick again both when the
 * trial starts and when they are activated. A per-run count of finished trials goes up when a
 * TrialController first enters ShrineMenu, and it decides when a page droplet is swapped for the
 * configured page, at most once per player. Other patches adjust Corpse Lily zones, Mithrix's
 * shell and items, boss rewards on sanctum scenes, and the Armor Boost buff in Echo form.
 */
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RenneTo
{
    // ---------------------------------------------------------------
    // Greed: scales the required gold and the shrine credits. Rerolls every
    // shrine with the boosted credit.
    // ---------------------------------------------------------------

    [HarmonyPatch(typeof(RoR2.Quests.TrialQuests.TrialQuestSadismMoney), "OnEnter")]
    static class Patch_Greed_OnEnter
    {
        /// <summary>
        /// Shared switch read by the credit getter, card pick and activation patches. Only this
        /// class's Prefix and Patch_Greed_OnExit write it, and it is set on every peer because the
        /// assignment comes before the server check.
        /// </summary>
        internal static bool GreedActive;
        // The gold scaling must be set BEFORE the original OnEnter, which reads it to size the requirement.
        static void Prefix(RoR2.Quests.TrialQuests.TrialQuestSadismMoney __instance)
        {
            GreedActive = true;
            if (!NetworkServer.active) return;
            // The coefficient is multiplied in place on the instance: a coefficient of 1 with
            // GreedGoldMultiplier 0.75 becomes 0.75 before OnEnter sizes the gold requirement from
            // it.
            __instance.requiredMoneyScalingCoeff *= Plugin.GreedGoldMultiplier.Value;
            Plugin.Log.LogInfo("[greed] requiredMoneyScalingCoeff now " + __instance.requiredMoneyScalingCoeff);
        }
        /// <summary>
        /// Runs after OnEnter, so GreedActive is already true. Reading monsterCredit below goes
        /// through the getter postfix, and SelectMonsterCardForCombatShrine goes through
        /// Patch_Greed_ShrineCard, so each re-roll uses the scaled credit and can also be swapped
        /// for a cheaper card.
        /// </summary>
        static void Postfix(RoR2.Quests.TrialQuests.TrialQuestSadismMoney __instance)
        {
            if (!NetworkServer.active) return;
            // Re-roll every shrine's chosen card now, with the boosted credit, before any player opens it.
            try
            {
                foreach (RoR2.ShrineCombatBehavior shrine in UnityEngine.Object.FindObjectsOfType<RoR2.ShrineCombatBehavior>())
                {
                    RoR2.CombatDirector director = shrine.GetComponent<RoR2.CombatDirector>();
                    if (!director) continue;
                    // Traverse invokes the property getter, so the value already carries the
                    // Patch_Greed_ShrineCredit scaling: a base credit of 100 with
                    // GreedCreditMultiplier 0.5 reads as 50.
                    float credit = Traverse.Create(shrine).Property("monsterCredit").GetValue<float>();
                    RoR2.DirectorCard fresh = director.SelectMonsterCardForCombatShrine(credit);
                    // A null pick leaves the shrine's existing card in place; only a real card
                    // overwrites chosenDirectorCard.
                    if (fresh != null) Traverse.Create(shrine).Field("chosenDirectorCard").SetValue(fresh);
                    Plugin.Log.LogInfo("[greed] shrine at " + shrine.transform.position + " credit=" + credit
                        + " card=" + Patch_Greed_ShrineCard.CardName(fresh));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[greed] could not re-roll shrines: " + e); }
        }
    }

    // Greed ends when the Sadism quest ends.
    [HarmonyPatch(typeof(RoR2.Quests.TrialQuests.TrialQuestSadismMoney), "OnExit")]
    static class Patch_Greed_OnExit
    {
        /// <summary>
        /// Clears the flag after the original OnExit; from then on the credit, pick and activation
        /// patches pass values through unchanged.
        /// </summary>
        static void Postfix() { Patch_Greed_OnEnter.GreedActive = false; }
    }

    // Scales the credit used to spawn any shrine while greed is active
    [HarmonyPatch(typeof(RoR2.ShrineCombatBehavior), "monsterCredit", MethodType.Getter)]
    static class Patch_Greed_ShrineCredit
    {
        static void Postfix(ref float __result)
        {
            // The scaling is applied on every read and is never stored on the shrine, so ending
            // greed restores the unscaled value at once. Example: 200 credit with multiplier 0.75
            // reads as 150.
            if (Patch_Greed_OnEnter.GreedActive) __result *= Plugin.GreedCreditMultiplier.Value;
        }
    }

    // While greed is active, a pick keeps its original card only with GreedShrineBigChance;
    // otherwise it is re-rolled from a reasonable spawn list at the same credit.
    [HarmonyPatch(typeof(RoR2.CombatDirector), "SelectMonsterCardForCombatShrine")]
    static class Patch_Greed_ShrineCard
    {
        /// <summary>
        /// Re-entry guard. While a postfix call is in progress, a nested call into
        /// SelectMonsterCardForCombatShrine keeps its own result untouched. It is cleared in
        /// finally, so an exception cannot leave it set.
        /// </summary>
        static bool busy;

        /// <summary>
        /// Names a card by its spawn card's prefab, for logging. It returns "none" for a null card
        /// and "unknown" when the spawn card or its prefab is missing.
        /// </summary>
        internal static string CardName(RoR2.DirectorCard card)
        {
            if (card == null) return "none";
            RoR2.SpawnCard spawn = card.GetSpawnCard();
            return spawn != null && spawn.prefab ? spawn.prefab.name : "unknown";
        }

        static void Postfix(RoR2.CombatDirector __instance, float monsterCredit, ref RoR2.DirectorCard __result)
        {
            // Outside greed, or when the original found no card, the result passes through. A null
            // result is never replaced, so the caller's no-card handling still applies.
            if (busy || !Patch_Greed_OnEnter.GreedActive || __result == null) return;
            busy = true;
            try
            {
                // Keeps the original card only when the roll is below GreedShrineBigChance. With
                // the default 0.20, a roll of 0.13 keeps it and 0.57 takes the small pick, so
                // about four picks in five are re-rolled.
                if (UnityEngine.Random.value >= Plugin.GreedShrineBigChance.Value)
                {
                    try
                    {
                        // Called through reflection with the credit, the director's
                        // maximumNumberToSpawnBeforeSkipping and GreedShrineSmallMinCount as the
                        // minimum count; the setting's description states the credit must afford
                        // at least that many of the chosen enemy.
                        var method = AccessTools.Method(typeof(RoR2.Util), "CreateReasonableDirectorCardSpawnList");
                        var list = method.Invoke(null, new object[] { monsterCredit,
                            __instance.maximumNumberToSpawnBeforeSkipping, Plugin.GreedShrineSmallMinCount.Value });
                        var weighted = list as WeightedSelection<RoR2.DirectorCard>;
                        // The list is used only if it is a non-empty WeightedSelection of cards;
                        // otherwise, and on any exception, the original pick stands. Evaluate maps
                        // a uniform random value onto the weights, so heavier cards come up more
                        // often.
                        if (weighted != null && weighted.Count > 0) __result = weighted.Evaluate(UnityEngine.Random.value);
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[greed] small pick failed: " + e.Message); }
                }
            }
            finally { busy = false; }
        }
    }

    // Per-run counting of finished trials: every completed trial enters ShrineMenu.
    static class TrialPages
    {
        /// <summary>
        /// Trials finished in the current run. OnRunStart, called from Plugin's run-start handler,
        /// resets it; the TrialController state patch increments it on the server.
        /// </summary>
        internal static int completedTrials;
        // Masters whose page has already been replaced.
        internal static readonly HashSet<string> forced = new HashSet<string>();

        /// <summary>
        /// The count and the set are cleared together, so a new run starts with no trials counted
        /// and every player eligible for a swapped page again.
        /// </summary>
        internal static void OnRunStart()
        {
            completedTrials = 0;
            forced.Clear();
        }

        internal static void OnTrialCompleted()
        {
            completedTrials++;
            Plugin.Log.LogInfo("[pages] trial completed. count=" + completedTrials + " needed=" + Plugin.ReincarnationPageAfterTrials.Value);
        }

        /// <summary>
        /// Looks an item up by its internal name and returns null when the catalog has no such
        /// name, so an unknown setting value makes callers do nothing.
        /// </summary>
        internal static ItemDef FindItem(string name)
        {
            ItemIndex index = ItemCatalog.FindItemIndex(name);
            return index != ItemIndex.None ? ItemCatalog.GetItemDef(index) : null;
        }

        // A finished quest marks its page Cooldown or Consumed; either one means the player
        // already has this page.
        internal static bool HasPage(Inventory inventory, string baseName)
        {
            // For "PageDie" this checks "PageDie", "PageDieConsumed" and "PageDieCooldown"; names
            // missing from the catalog are skipped rather than treated as owned.
            foreach (string variant in new[] { baseName, baseName + "Consumed", baseName + "Cooldown" })
            {
                ItemDef item = FindItem(variant);
                if (item != null && inventory.GetItemCountEffective(item) > 0) return true;
            }
            return false;
        }
    }

    // Swap the page a trial droplet carries for the configured page once enough trials are done.
    [HarmonyPatch(typeof(RoR2.PickupDropletController), "CreatePickupDroplet",
        new[] { typeof(GenericPickupController.CreatePickupInfo), typeof(Vector3), typeof(Vector3) })]
    static class Patch_PageDroplet
    {
        // Runs before the droplet is created and rewrites pickupInfo through ref, so the droplet
        // is spawned already carrying the replacement page.
        static void Prefix(ref GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position)
        {
            try
            {
                int needed = Plugin.ReincarnationPageAfterTrials.Value;
                // A threshold of zero or less turns the swap off, and clients never swap.
                if (needed <= 0 || !NetworkServer.active) return;
                PickupDef droppedPickup = PickupCatalog.GetPickupDef(pickupInfo.pickup.pickupIndex);
                // Only item pickups qualify; pickups without an item index are left alone.
                if (droppedPickup == null || droppedPickup.itemIndex == ItemIndex.None) return;
                ItemDef dropped = ItemCatalog.GetItemDef(droppedPickup.itemIndex);
                // Only a plain page item qualifies: its name starts with "Page" and does not end
                // in Consumed or Cooldown.
                if (dropped == null || !dropped.name.StartsWith("Page")
                    || dropped.name.EndsWith("Consumed") || dropped.name.EndsWith("Cooldown")) return;

                // Without a TrialController in the scene the drop cannot be placed in the trial
                // count, so nothing is swapped.
                TrialController controller = UnityEngine.Object.FindObjectOfType<TrialController>();
                if (!controller) return;
                // OnTrialCompleted ran on entering ShrineMenu, so a controller still IN that
                // state already counted this trial; anywhere else it is counting one still running.
                bool inShrineMenu = controller.trialControllerState == TrialController.TrialControllerState.ShrineMenu;
                // With two earlier trials counted, a page dropped while the third trial runs gives
                // 2 + 1. Once ShrineMenu is entered the count is already 3, and the same drop
                // gives 3 + 0. Both are 3, so with needed 3 the third trial's page qualifies
                // either way.
                int current = TrialPages.completedTrials + (inShrineMenu ? 0 : 1);
                Plugin.Log.LogInfo("[pages] page droplet " + dropped.name + " during trial #" + current + " (state " + controller.trialControllerState + ")");
                if (current < needed) return;

                string choiceName = Plugin.ReincarnationPageItem.Value;
                var choice = TrialPages.FindItem(choiceName);
                // Skips when the configured page name is not in the catalog or the droplet already
                // carries that page.
                if (choice == null || dropped == choice) return;

                // The drop is credited to the player-controlled body with an inventory that is
                // nearest the spawn position, compared by squared distance. With no such body,
                // player stays null and the method returns.
                CharacterBody player = null;
                float best = float.MaxValue;
                foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                {
                    if (!body.isPlayerControlled || !body.inventory) continue;
                    float d = (body.corePosition - position).sqrMagnitude;
                    if (d < best) { best = d; player = body; }
                }
                if (!player || !player.master) return;

                // Replace at most one page per player, and never with a page they already own.
                string pid = player.master.GetInstanceID().ToString();
                if (TrialPages.forced.Contains(pid) || TrialPages.HasPage(player.inventory, choiceName)) return;
                // The player is recorded before the pickup is rebuilt, so if the swap below
                // throws, this player is still not considered again this run.
                TrialPages.forced.Add(pid);

                // Only the pickup changes; the other fields of pickupInfo stay as the caller set
                // them.
                pickupInfo.pickup = new UniquePickup(PickupCatalog.FindPickupIndex(choice.itemIndex));
                Plugin.Log.LogInfo("[pages] replaced " + dropped.name + " with " + choice.name + " for " + player.GetUserName());
            }
            catch (Exception e) { Plugin.Log.LogWarning("[pages] droplet patch failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(RoR2.TrialController), nameof(RoR2.TrialController.trialControllerState), MethodType.Setter)]
    static class Patch_TrialController_State
    {
        /// <summary>
        /// In a prefix on the setter, __instance.trialControllerState still holds the old state and
        /// value holds the new one. Counting only a change into ShrineMenu from another state means
        /// setting ShrineMenu again while already there does not count the same trial twice.
        /// </summary>
        static void Prefix(RoR2.TrialController __instance, RoR2.TrialController.TrialControllerState value)
        {
            if (!NetworkServer.active) return;
            if (value == RoR2.TrialController.TrialControllerState.ShrineMenu
                && __instance.trialControllerState != RoR2.TrialController.TrialControllerState.ShrineMenu)
                TrialPages.OnTrialCompleted();
        }
    }

    // ---------------------------------------------------------------
    // Corpsebloom: reach full size faster and keep full size in Eclipse
    // ---------------------------------------------------------------
    // Lowering expectedTimeOfMaxSizeNormalized makes full size arrive earlier in the charge.
    [HarmonyPatch(typeof(RoR2.BlightZoneController), "OnStartClient")]
    static class Patch_Blight_Start
    {
        static void Postfix(RoR2.BlightZoneController __instance)
        {
            float desired = Plugin.CorpseLilyFullSizeFraction.Value;
            var expected = Traverse.Create(__instance).Field("expectedTimeOfMaxSizeNormalized");
            float current = expected.GetValue<float>();
            // Only moves full size earlier. A desired value of zero or less, or one not below the
            // current value, is ignored. Example: current 1 and desired 0.33 gives 0.33; desired
            // 1.2 is ignored.
            if (desired > 0f && desired < current)
            {
                expected.SetValue(desired);
                Plugin.Log.LogInfo("[lily] full size at charge " + desired + " (was " + current + ")");
            }
        }
    }

    [HarmonyPatch(typeof(RoR2.BlightZoneController), "GetAdjustedRadius")]
    static class Patch_Blight_Radius
    {
        /// <summary>
        /// Changes the radius argument before GetAdjustedRadius uses it, so the method's own
        /// scaling works from the doubled value: a current radius of 30 is passed in as 60.
        /// </summary>
        static void Prefix(RoR2.BlightZoneController __instance, ref float holdoutZoneCurrentRadius)
        {
            if (!Plugin.CorpseLilyIgnoreEclipseShrink.Value) return;
            var run = RoR2.Run.instance;
            // This relies on DifficultyIndex order. Without a run, or on difficulties below
            // Eclipse2, the radius is left as is.
            if (!run || run.selectedDifficulty < RoR2.DifficultyIndex.Eclipse2) return;
            var holdout = Traverse.Create(__instance).Field("_holdoutZoneController")
                .GetValue<RoR2.HoldoutZoneController>();
            if (holdout != null && holdout.ignoreRadiusModifiers) return; // purple lily unaffected
            // Eclipse 2 and above halve holdout zones; doubling the radius undoes that.
            holdoutZoneCurrentRadius *= 2f;
        }
    }

    // ---------------------------------------------------------------
    // Mithrix: remove Karmic Shell, give Adaptive Armor + Boost HP once the karma requirement is met
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(RoR2.BrotherSuperArmorController), "OnDamageDealtServer")]
    static class Patch_KarmicShell
    {
        /// <summary>
        /// Returning false tells Harmony to skip the original OnDamageDealtServer, so while
        /// RemoveKarmicShell is on that method's body never runs.
        /// </summary>
        static bool Prefix() => !Plugin.RemoveKarmicShell.Value;
    }

    // OnInventoryChanged fires whenever ANY body's inventory changes, hence the brother guard.
    // Adaptive Armor is topped up to the configured count; the marker makes the Boost HP add
    // happen once per master.
    [HarmonyPatch(typeof(RoR2.CharacterBody), "OnInventoryChanged")]
    static class Patch_Mithrix_Items
    {
        static void Postfix(RoR2.CharacterBody __instance)
        {
            if (!NetworkServer.active) return;
            // Only bodies that the game's brother checks recognise, in the strict or the hurt
            // form, are changed; every other inventory change returns here.
            if (!RoR2.BrotherKarmaUtils.IsBrotherStrict(__instance) && !RoR2.BrotherKarmaUtils.IsBrotherHurt(__instance)) return;
            var inventory = __instance.inventory;
            if (!inventory) return;
            var shell = __instance.GetComponent<RoR2.BrotherSuperArmorController>();
            // Without the shell component the required karma is taken as 1. Without a KarmaManager
            // the effective karma is 0, so nothing is given in that case. Example: requiredKarma 3
            // and effective karma 2 returns; at 3 it proceeds.
            int karma = shell ? shell.requiredKarma : 1;
            int effectiveKarma = RoR2.KarmaManager.instance ? RoR2.KarmaManager.instance.GetEffectiveKarma() : 0;
            if (effectiveKarma < karma) return;

            int armorStacks = Plugin.MithrixAdaptiveArmorStacks.Value;
            int haveArmor = inventory.GetItemCountEffective(RoR2.RoR2Content.Items.AdaptiveArmor);
            // Tops up rather than adds: a target of 2 with 0 owned gives 2, with 2 owned gives
            // nothing, and a target of 0 or less never gives.
            if (armorStacks > haveArmor)
            {
                inventory.GiveItemPermanent(RoR2.RoR2Content.Items.AdaptiveArmor, armorStacks - haveArmor);
                Plugin.Log.LogInfo("[mithrix] gave " + (armorStacks - haveArmor) + " Adaptive Armor to " + __instance.name);
            }

            int hpStacks = Plugin.MithrixBoostHpStacks.Value;
            var master = __instance.master;
            // The marker goes on the master before the stacks are given. If giving BoostHp raises
            // another inventory change and re-enters this postfix, the marker is already there and
            // the stacks are not given twice. A later body of the same master does not get them
            // again either.
            if (hpStacks > 0 && master && !master.GetComponent<TacoMithrixHpMarker>())
            {
                master.gameObject.AddComponent<TacoMithrixHpMarker>();
                inventory.GiveItemPermanent(RoR2.RoR2Content.Items.BoostHp, hpStacks);
                Plugin.Log.LogInfo("[mithrix] gave " + hpStacks + " BoostHp stacks to " + __instance.name + ". maxHealth=" + __instance.maxHealth);
            }
        }
    }
    /// <summary>
    /// Empty component whose presence on a master is the only state the BoostHp step checks.
    /// </summary>
    internal class TacoMithrixHpMarker : UnityEngine.MonoBehaviour { }

    // ---------------------------------------------------------------
    // Combat shrine: re-roll through the shrine's own director on activation while greed is active.
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(RoR2.CombatDirector), "CombatShrineActivation")]
    static class Patch_Greed_ShrineActivationReroll
    {
        /// <summary>
        /// Rewrites the chosenDirectorCard argument before activation spawns anything. The fresh
        /// pick uses this director and the given credit and passes through Patch_Greed_ShrineCard,
        /// so the big-or-small roll is made again at activation; a null pick keeps the card passed
        /// in.
        /// </summary>
        static void Prefix(RoR2.CombatDirector __instance, float monsterCredit, ref RoR2.DirectorCard chosenDirectorCard)
        {
            if (!Patch_Greed_OnEnter.GreedActive) return;
            try
            {
                var fresh = __instance.SelectMonsterCardForCombatShrine(monsterCredit);
                if (fresh != null) chosenDirectorCard = fresh;
                Plugin.Log.LogInfo("[greed] shrine activation credit=" + monsterCredit + " card=" + Patch_Greed_ShrineCard.CardName(chosenDirectorCard));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[greed] reroll failed: " + e.Message); }
        }
    }

    // ---------------------------------------------------------------
    // Boss group reward: on matching scenes the hand drop of a non-teleporter boss group is
    // replaced with chests around the drop position. Everywhere else the vanilla drop stays.
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(RoR2.BossGroup), "DropRewards")]
    static class Patch_ScavDeath_Basilica
    {
        /// <summary>
        /// Builds a slash-separated path from the root down: a child "Drop" under "Boss" under
        /// "Scene" gives "Scene/Boss/Drop", and a null transform gives "(null)". Used for logs and
        /// for the Sanctum path test.
        /// </summary>
        static string PathOf(Transform transform)
        {
            string path = transform ? transform.name : "(null)";
            while (transform && transform.parent)
            {
                transform = transform.parent;
                path = transform.name + "/" + path;
            }
            return path;
        }

        /// <summary>
        /// Returning false skips the vanilla DropRewards. Clients, unsupported groups and
        /// exceptions all return true, so the game's drop goes ahead.
        /// </summary>
        static bool Prefix(RoR2.BossGroup __instance)
        {
            try
            {
                if (!NetworkServer.active) return true;

                string sceneName = SceneManager.GetActiveScene().name;
                // A group counts as the teleporter's if it sits under a TeleporterInteraction, or
                // if it is the BossGroup on the current teleporter instance; such groups keep the
                // vanilla drop.
                bool teleporterGroup = __instance.GetComponentInParent<RoR2.TeleporterInteraction>() != null
                    || (RoR2.TeleporterInteraction.instance && RoR2.TeleporterInteraction.instance.GetComponent<RoR2.BossGroup>() == __instance);
                Plugin.Log.LogInfo("[basilica] BossGroup.DropRewards enabled=" + Plugin.BasilicaChestEnabled.Value
                    + " scene=" + sceneName + " group=" + PathOf(__instance.transform)
                    + " dropPosition=" + PathOf(__instance.dropPosition)
                    + " teleporterGroup=" + teleporterGroup);

                // Supported: a "sanctum" scene, the configured scene substring, or a group path containing "Sanctum".
                string configuredScene = Plugin.BasilicaSceneMatch.Value;
                // The configured value is tested only when it is not blank, because IndexOf with
                // an empty string returns 0 and would match every scene.
                bool sceneSupported = sceneName.IndexOf("sanctum", StringComparison.OrdinalIgnoreCase) >= 0
                    || (!string.IsNullOrWhiteSpace(configuredScene)
                        && sceneName.IndexOf(configuredScene, StringComparison.OrdinalIgnoreCase) >= 0)
                    || PathOf(__instance.transform).IndexOf("Sanctum", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!Plugin.BasilicaChestEnabled.Value || !sceneSupported || teleporterGroup
                    || !__instance.dropPosition) return true;

                bool replaced = SpawnChests(__instance.dropPosition.position);
                if (replaced) Plugin.Log.LogInfo("[basilica] replaced the hand drop with a chest.");
                // If no chest spawned, replaced is false and true is returned, so the vanilla drop
                // still happens instead of the reward being lost.
                return !replaced;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[basilica] patch failed: " + e); return true; }
        }

        static bool SpawnChests(Vector3 center)
        {
            // Both a run and a DirectorCore are needed; without either nothing spawns, and the
            // caller keeps the vanilla drop.
            if (!RoR2.Run.instance || !RoR2.DirectorCore.instance) return false;

            // WaitForCompletion blocks until the spawn card at the configured address has loaded.
            var card = Addressables.LoadAssetAsync<RoR2.SpawnCard>(
                Plugin.BasilicaChestAddress.Value).WaitForCompletion();
            if (card == null) {
                Plugin.Log.LogWarning("[basilica] could not load chest card '" + Plugin.BasilicaChestAddress.Value + "'.");
                return false;
            }

            // With the per-player setting there is one chest per participating player, never fewer
            // than one; otherwise a single chest.
            int copies = Plugin.BasilicaChestPerPlayer.Value
                ? Math.Max(1, RoR2.Run.instance.participatingPlayerCount) : 1;
            int cost = Plugin.BasilicaChestCost.Value;
            int spawned = 0;
            for (int copy = 0; copy < copies; copy++)
            {
                // Several chests are spread evenly on a circle of radius 4 around the drop point;
                // with 3 copies the angles are 0, 120 and 240 degrees. A single chest goes on the
                // drop point itself.
                Vector3 offset = copies > 1
                    ? Quaternion.AngleAxis(360f / copies * copy, Vector3.up) * (Vector3.forward * 4f)
                    : Vector3.zero;
                var placement = new RoR2.DirectorPlacementRule {
                    placementMode = RoR2.DirectorPlacementRule.PlacementMode.Direct,
                    position = center + offset, rotation = Quaternion.identity
                };
                var request = new RoR2.DirectorSpawnRequest(card, placement, RoR2.Run.instance.runRNG);
                // The price is set in the server spawn callback, through Networkcost on the
                // spawned PurchaseInteraction. Failed spawns and objects without a
                // PurchaseInteraction are left as spawned.
                request.onSpawnedServer += result => {
                    if (!result.success || !result.spawnedInstance) return;
                    var purchase = result.spawnedInstance.GetComponent<RoR2.PurchaseInteraction>();
                    if (purchase) purchase.Networkcost = cost;
                };
                // Only copies that TrySpawnObject reports as placed are counted toward the result.
                if (RoR2.DirectorCore.instance.TrySpawnObject(request)) spawned++;
            }
            Plugin.Log.LogInfo("[basilica] spawned " + spawned + " chest(s) at " + center);
            return spawned > 0;
        }
    }

    // ---------------------------------------------------------------
    // Echo form: keep the Armor Boost buff on while the body is in echo form.
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(RoR2.CharacterBody), "FixedUpdate")]
    static class Patch_Echo_ArmorBoost
    {
        static void Postfix(RoR2.CharacterBody __instance)
        {
            if (!NetworkServer.active || !Plugin.EchoArmorBoost.Value) return;
            // Runs each physics step on the server for every body. It returns at once when the
            // setting is off or the body has no AcolyteFormController.
            if (!__instance.TryGetComponent<RoR2.AcolyteFormController>(out var form)) return;
            RoR2.BuffDef buff = RoR2.RoR2Content.Buffs.ArmorBoost;
            bool echo = form.isEchoForm;
            bool hasBuff = __instance.HasBuff(buff);
            // The buff is added only when missing and removed only when present, so a body that
            // stays in one form sees no repeated changes. The return stops one step from doing
            // both.
            if (echo && !hasBuff) { __instance.AddBuff(buff); return; }
            if (!echo && hasBuff) __instance.RemoveBuff(buff);
        }
    }

    /// <summary>
    /// Holds one value in a public field that is read through .Value, the same way as the
    /// ConfigEntry settings on Plugin, so code reading either kind of setting looks the same.
    /// </summary>
    internal sealed class Locked<T>
    {
        public T Value;
        public Locked(T value) { Value = value; }
    }

}
