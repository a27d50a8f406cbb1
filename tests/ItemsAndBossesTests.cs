/*
 * xUnit tests that drive game components directly and flip Plugin settings to check the patched
 * behaviour of the Corpse Lily blight zone, Mithrix's karmic shell and item boosts, Basilica boss
 * rewards, and the Echo form's armour buff. The tests share the "game" collection, so each one
 * puts back every setting it changes and destroys the objects it creates with Host.Destroy before
 * it ends. Small local functions set one case up, run the patched method, and read back a single
 * value for the assertions.
 */
using System.Linq;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

namespace RenneTo.Tests
{
    [Collection("game")]
    public class ItemsAndBossesTests
    {
        [Fact]
        public void CorpseLilyReachesFullSizeEarlierAndIsDoubledFromEclipseTwo()
        {
            var holdout = new GameObject("Teleporter").AddComponent<HoldoutZoneController>();
            // Half charge gives the blight zone a parent holdout that is partway through its
            // charge.
            holdout.charge = 0.5f;
            var blight = Host.Child(holdout.gameObject, "BlightZone").AddComponent<BlightZoneController>();
            // Traverse reaches the private full-size fraction so each case can seed it and read
            // the patched result.
            var expected = Traverse.Create(blight).Field("expectedTimeOfMaxSizeNormalized");
            // Seeds the zone's own full-size fraction and the setting, then runs OnStartClient,
            // where the patch applies, and returns the stored fraction.
            float Started(float own, float setting)
            {
                expected.SetValue(own);
                Plugin.CorpseLilyFullSizeFraction.Value = setting;
                blight.OnStartClient();
                return expected.GetValue<float>();
            }
            // Own 1 with setting 0.33 gives 0.33, and own 0.2 stays 0.2, so the earlier of the two
            // wins; a setting of 0 leaves 1 untouched, which makes zero mean off.
            Assert.Equal(0.33f, Started(1f, 0.33f));
            Assert.Equal(0.2f, Started(0.2f, 0.33f));
            Assert.Equal(1f, Started(1f, 0f));
            Plugin.CorpseLilyFullSizeFraction.Value = 0.33f;

            // Puts the full-size point at 0.25, below the holdout's 0.5 charge, for the radius
            // checks.
            expected.SetValue(0.25f);
            var run = new GameObject("Run").AddComponent<Run>();
            // Each case sets difficulty, the holdout's ignore flag and the setting together, then
            // asks for the radius of a base 10.
            float Radius(DifficultyIndex difficulty, bool ignoreModifiers, bool setting)
            {
                run.selectedDifficulty = difficulty;
                holdout.ignoreRadiusModifiers = ignoreModifiers;
                Plugin.CorpseLilyIgnoreEclipseShrink.Value = setting;
                return blight.GetAdjustedRadius(10f);
            }
            // Only the Eclipse2 case comes out doubled (10 to 20); Eclipse1 stays 10, the
            // holdout's own ignore flag wins at Eclipse3, and turning the setting off leaves 10
            // even at Eclipse8.
            Assert.Equal(20f, Radius(DifficultyIndex.Eclipse2, false, true));
            Assert.Equal(10f, Radius(DifficultyIndex.Eclipse1, false, true));
            Assert.Equal(10f, Radius(DifficultyIndex.Eclipse3, true, true));
            Assert.Equal(10f, Radius(DifficultyIndex.Eclipse8, false, false));
            Plugin.CorpseLilyIgnoreEclipseShrink.Value = true;
            Host.Destroy(run, holdout);
        }

        [Fact]
        public void MithrixHasNoShellAndGetsArmorAndHealthOnceKarmaIsMet()
        {
            var brother = Host.Body("BrotherBody", Vector3.zero);
            var shell = brother.gameObject.AddComponent<BrotherSuperArmorController>();
            // With the shell removed, a damage report must not activate it, while the same report
            // with the setting off does, so the shell logic itself still works.
            shell.requiredKarma = 2;
            Plugin.RemoveKarmicShell.Value = true;
            shell.OnDamageDealtServer(new DamageReport { damageDealt = 10f });
            Assert.False(shell.shellActive);
            Plugin.RemoveKarmicShell.Value = false;
            shell.OnDamageDealtServer(new DamageReport { damageDealt = 10f });
            Assert.True(shell.shellActive);
            Plugin.RemoveKarmicShell.Value = true;

            // The karma manager supplies the karma count the item patch compares with the shell's
            // requiredKarma of 2.
            var karma = new GameObject("KarmaManager").AddComponent<KarmaManager>();
            var other = Host.Body("LemurianBody", Vector3.zero);
            var syringe = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("Syringe"));
            Plugin.MithrixBoostHpStacks.Value = 3;
            // Effective counts, so only items the patch actually placed in the inventory are
            // counted.
            int Armor(Inventory inventory) => inventory.GetItemCountEffective(RoR2Content.Items.AdaptiveArmor);
            int Hp(Inventory inventory) => inventory.GetItemCountEffective(RoR2Content.Items.BoostHp);

            // Karma 1 is below the required 2, so a pickup adds neither armour nor BoostHp.
            karma.karma = 1;
            brother.inventory.GiveItemPermanent(syringe);
            Assert.Equal(0, Armor(brother.inventory) + Hp(brother.inventory));
            karma.karma = 2;
            // Karma is met here, but a non-Mithrix body gets nothing from the same pickup.
            other.inventory.GiveItemPermanent(syringe);
            Assert.Equal(0, Armor(other.inventory) + Hp(other.inventory));
            brother.inventory.GiveItemPermanent(syringe);
            brother.inventory.GiveItemPermanent(syringe);
            // The hurt phase's body on the same master tops the armour up but gets no second BoostHp.
            var hurt = new GameObject("BrotherHurtBody").AddComponent<CharacterBody>();
            // The hurt body shares Mithrix's master and therefore the same inventory, so its
            // pickup lands in the inventory checked below.
            hurt.master = brother.master;
            hurt.inventory.GiveItemPermanent(syringe);
            Assert.Equal(Plugin.MithrixAdaptiveArmorStacks.Value, Armor(brother.inventory));
            // Despite several pickups across two bodies, BoostHp stays at the configured 3 and is
            // given only once.
            Assert.Equal(3, Hp(brother.inventory));
            Assert.Equal(130f, brother.maxHealth);
            Plugin.MithrixBoostHpStacks.Value = 0;
            Host.Destroy(brother, other, karma, hurt);
        }

        [Fact]
        public void BasilicaBossGroupDropsChestsAroundTheDropPointInsteadOfItsReward()
        {
            var run = new GameObject("Run").AddComponent<Run>();
            run.participatingPlayerCount = 2;
            var core = new GameObject("DirectorCore").AddComponent<DirectorCore>();
            var group = new GameObject("BossGroup").AddComponent<BossGroup>();
            group.dropPosition = Host.Child(group.gameObject, "DropPosition").transform;
            group.dropPosition.position = new Vector3(10f, 0f, 10f);
            group.bossDrop = Host.Pickup("Syringe");
            Plugin.BasilicaChestCost.Value = 3;
            (int droplets, PurchaseInteraction[] chests) Drop(string scene)
            {
                SceneManager.LoadScene(scene);
                PurchaseInteraction[] chests = null;
                var droplets = Host.Created<PickupDropletController>(() => chests = Host.Created<PurchaseInteraction>(group.DropRewards));
                foreach (var o in droplets.Cast<Component>().Concat(chests)) Object.Destroy(o.gameObject);
                return (droplets.Length, chests);
            }

            // In sanctum with two participating players the reward becomes two chests and no
            // droplets.
            var (vanilla, chests) = Drop("sanctum");
            Assert.Equal(0, vanilla);
            Assert.Equal(2, chests.Length);
            foreach (var chest in chests)
            {
                Assert.Equal(3, chest.cost);
                // Each chest sits 4 units from the drop point, and the two positions summing to
                // twice the drop point puts them on opposite sides of it.
                Assert.Equal(4f, (chest.transform.position - group.dropPosition.position).magnitude, 3);
            }
            Assert.Equal(0f, (chests[0].transform.position + chests[1].transform.position - group.dropPosition.position * 2f).magnitude, 3);

            // Elsewhere, with a teleporter on the group, with the feature off, or with an address
            // that loads nothing, the vanilla single droplet drops instead.
            var elsewhere = Drop("golemplains");
            Assert.Equal((1, 0), (elsewhere.droplets, elsewhere.chests.Length));
            var teleporter = group.gameObject.AddComponent<TeleporterInteraction>();
            Assert.Equal(1, Drop("sanctum").droplets);
            Object.Destroy(teleporter);
            Plugin.BasilicaChestEnabled.Value = false;
            Assert.Equal(1, Drop("sanctum").droplets);
            Plugin.BasilicaChestEnabled.Value = true;
            string address = Plugin.BasilicaChestAddress.Value;
            Plugin.BasilicaChestAddress.Value = "RoR2/Base/Missing/iscMissing.asset";
            Assert.Equal(1, Drop("sanctum").droplets);
            Plugin.BasilicaChestAddress.Value = address;
            Plugin.BasilicaChestCost.Value = 0;
            Host.Destroy(run, core, group);
        }

        [Fact]
        public void EchoFormHoldsArmorBoostOnTheServerOnly()
        {
            var body = Host.Body("AcolyteBody", Vector3.zero);
            var form = body.gameObject.AddComponent<AcolyteFormController>();
            // Applies one case for a single 0.02 s frame, then restores server mode and the
            // setting before reading the buff, so a failed case cannot leak state.
            bool Boosted(bool echo, bool server = true, bool setting = true)
            {
                form.isEchoForm = echo;
                NetworkServer.active = server;
                Plugin.EchoArmorBoost.Value = setting;
                EngineLoop.Frame(0.02f);
                NetworkServer.active = true;
                Plugin.EchoArmorBoost.Value = true;
                return body.HasBuff(RoR2Content.Buffs.ArmorBoost);
            }
            // The buff appears only in Echo form, on the server, with the setting on.
            Assert.True(Boosted(true));
            Assert.False(Boosted(false));
            Assert.False(Boosted(true, server: false));
            Assert.False(Boosted(true, setting: false));
            Host.Destroy(body);
        }
    }
}
