using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace RenneTo
{
    [BepInPlugin(GUID, "RenneTo", "1.5.5")]
    [BepInDependency("com.Viliger.VanillaTweaks")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The Harmony ID and the config file both derive from this; changing it creates a new
        /// config and new patch owner.
        /// </summary>
        public const string GUID = "rime.tacoleansandmoreclassicitems.taco_changes";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> RemoveKarmicShell, BasilicaChestEnabled;
        internal static ConfigEntry<float> GreedGoldMultiplier, GreedCreditMultiplier,
            GreedShrineBigChance, CorpseLilyFullSizeFraction;
        internal static ConfigEntry<int> GreedShrineSmallMinCount, ReincarnationPageAfterTrials;
        internal static ConfigEntry<int> MithrixAdaptiveArmorStacks, MithrixBoostHpStacks;
        internal static ConfigEntry<bool> EchoArmorBoost, CorpseLilyIgnoreEclipseShrink;
        internal static ConfigEntry<string> ReincarnationPageItem, BasilicaChestAddress, BasilicaSceneMatch;
        internal static ConfigEntry<int> BasilicaChestCost;
        internal static ConfigEntry<bool> BasilicaChestPerPlayer;

        private const string PageConfigSection = "Reincarnation pages";

        void Awake()
        {
            Log = Logger;
            GreedGoldMultiplier = Config.Bind("Greed", "GoldMultiplier", 1.40f, "Greed gold scaling (1.4x).");
            GreedCreditMultiplier = Config.Bind("Greed", "ShrineCreditMultiplier", 1.20f, "Greed shrine credit scaling (1.2x).");
            GreedShrineBigChance = Config.Bind("Greed", "ShrineBigCreditChance", 0.15f,
                "Chance that a Greed shrine keeps its original card. The other shrines are re-rolled from a reasonable spawn list at the same credit.");
            GreedShrineSmallMinCount = Config.Bind("Greed", "ShrineSmallRollMinCount", 5,
                "Under Greed, the minimum spawn count used when a shrine is re-rolled from the reasonable spawn list.");
            // Compared against the trial number in Patch_PageDroplet, with "current >= value"
            // taking effect; 0 or below disables the swap.
            ReincarnationPageAfterTrials = Config.Bind(PageConfigSection, "Trial 3 onward", 3,
                "From this trial onward, a page drop is replaced with the chosen page. 0 = off.");
            // The value is looked up by item name through ItemCatalog; a name that isn't found
            // leaves drops unchanged.
            ReincarnationPageItem = Config.Bind(PageConfigSection, "Page choice", "Page001",
                new ConfigDescription("The page that drops once the player has reached the configured trial.",
                    new AcceptableValueList<string>("Page001", "Page002", "Page003")));
            MithrixAdaptiveArmorStacks = Config.Bind("Risk", "MithrixAdaptiveArmorStacks", 1, "Adaptive Armor stacks given to Mithrix once the karma requirement is met.");
            MithrixBoostHpStacks = Config.Bind("Risk", "MithrixBoostHpStacks", 3,
                "BoostHp stacks given once to Mithrix once the karma requirement is met.");
            RemoveKarmicShell = Config.Bind("Risk", "RemoveKarmicShell", true, "Disable Mithrix's Karmic Shell.");
            // Only values above 0 and below the game's own value have any effect; anything else
            // keeps vanilla timing.
            CorpseLilyFullSizeFraction = Config.Bind("Lily", "FullSizeAtChargeFraction", 0.33f, "Fraction of the charge time at which Corpsebloom reaches full size. 1 = vanilla.");
            CorpseLilyIgnoreEclipseShrink = Config.Bind("Lily", "IgnoreEclipseShrink", true, "Double, not shrink, Corpsebloom zones in Eclipse.");
            EchoArmorBoost = Config.Bind("Echo", "EchoFormArmorBoost", true,
                "Echo forms gain the Armor Boost buff while in echo form.");
            BasilicaChestEnabled = Config.Bind("Basilica", "ChestReward", true, "Replace the hand drop with chests on matching scenes; off restores the vanilla hand.");
            // An Addressables key, loaded each time the reward is replaced; if it fails to load,
            // the vanilla drop stays.
            BasilicaChestAddress = Config.Bind("Basilica", "ChestCardAddress", "RoR2/Base/CategoryChest2/iscVoidCategoryChest2.asset", "Chest spawn card asset the rewards spawn in place of the hand.");
            // Matched case-insensitively; blank or whitespace disables this match, but "sanctum"
            // scenes still count.
            BasilicaSceneMatch = Config.Bind("Basilica", "SceneNameMatch", "wispgraveyard", "Substring matched against the active scene name.");
            BasilicaChestCost = Config.Bind("Basilica", "ChestCost", 1, "Cost of each chest.");
            BasilicaChestPerPlayer = Config.Bind("Basilica", "ChestPerParticipatingPlayer", true, "Spawn one chest per participating player around the drop position.");

            // Every patch class in the assembly is applied here, so all of them are active
            // whatever their config values; each patch checks its own setting at run time.
            new Harmony(GUID).PatchAll();
            Log.LogInfo("RenneTo loaded.");
        }
    }
}
