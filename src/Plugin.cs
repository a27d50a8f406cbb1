/*
 * Entry point of the plugin. Awake binds the settings, applies every Harmony patch in the
 * assembly, and hooks run, scene, stage and scene-population events to the feature helpers. Run
 * start resets the trial page records and calls the other helpers, then logs diagnostic values
 * when VerboseLogging is on. Three console commands are put straight into the game console's
 * private command table through reflection: they dump a prefab hierarchy, dump an entity state's
 * fields, and switch the effect watcher. Registration is tried from several startup hooks, and a
 * guard keeps later calls from adding anything once the commands exist. The file also holds
 * helpers that reset a body's skills while leaving a Sacrifice skill alone.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Enforcer;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace RenneTo
{
    /// <summary>
    /// The soft dependency lets the plugin load whether or not the listed options plugin is
    /// present; PluginGuid also names the Harmony instance that applies the feature patches.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.taco.renneto";
        public const string PluginName = "RenneTo";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// Assigned first in Awake. Patches and helpers log through it, so it must be set before
        /// PatchAll runs.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// ConfigEntry fields stay null until Awake binds them; every patch that reads one relies
        /// on Awake having finished binding before patching.
        /// </summary>
        internal static ConfigEntry<bool> KeepBarrierOnKineticExplode;
        internal static ConfigEntry<bool> MatchKineticWalkPenaltyToNormal;
        internal static ConfigEntry<float> KineticDurationMultiplier;
        internal static ConfigEntry<float> KineticDamageLimitMultiplier;

        internal static ConfigEntry<bool> EchoResetCooldownsOnEnter;
        internal static ConfigEntry<bool> EchoResetCooldownsOnExit;
        internal static ConfigEntry<float> EchoCooldownReduction;

        internal static ConfigEntry<bool> MoveDampCaverns;
        /// <summary>
        /// Locked values are fixed in code and never bound to the config file, so changing one
        /// means changing the initializer here.
        /// </summary>
        internal static Locked<string> DampCavernsSceneName = new Locked<string>("fungal");

        internal static Locked<float> DampCavernsWeight = new Locked<float>(1f);
        internal static Locked<int> DampCavernsInteractableCredits = new Locked<int>(280);
        internal static Locked<bool> DampCavernsBlockAccessNode = new Locked<bool>(true);
        internal static Locked<string> AccessNodeNameMatch = new Locked<string>("AccessNodeFights,Access Codes Node");
        internal static Locked<bool> ReaperGreenExecute = new Locked<bool>(true);
        internal static Locked<bool> ReaperGreenProjectiles = new Locked<bool>(true);
        internal static Locked<string> ReaperExecuteNumbers = new Locked<string>("6,66,666,6666,66000,666000");
        internal static ConfigEntry<bool> EchoArmorBoost;

        internal static ConfigEntry<float> GreedGoldMultiplier;
        internal static ConfigEntry<float> GreedCreditMultiplier;
        internal static ConfigEntry<float> GreedShrineBigChance;
        internal static ConfigEntry<int> GreedShrineSmallMinCount;

        internal static ConfigEntry<int> ReincarnationPageAfterTrials;
        /// <summary>
        /// Internal item name of the page that Patch_PageDroplet puts on a droplet; HasPage also
        /// checks its Consumed and Cooldown variants.
        /// </summary>
        internal static Locked<string> ReincarnationPageItem = new Locked<string>("PageDie");

        internal static ConfigEntry<float> CorpseLilyFullSizeFraction;
        internal static ConfigEntry<bool> CorpseLilyIgnoreEclipseShrink;

        internal static ConfigEntry<bool> RemoveKarmicShell;
        internal static ConfigEntry<int> MithrixAdaptiveArmorStacks;
        internal static ConfigEntry<int> MithrixBoostHpStacks;

        internal static ConfigEntry<bool> BasilicaChestEnabled;
        internal static Locked<string> BasilicaSceneMatch = new Locked<string>("sanctum");
        /// <summary>
        /// Addressable key of the spawn card that is loaded when a boss reward is replaced with
        /// chests.
        /// </summary>
        internal static Locked<string> BasilicaChestAddress = new Locked<string>("RoR2/Base/GoldChest/iscGoldChest.asset");
        /// <summary>
        /// Price written to each spawned chest through its PurchaseInteraction; 0 makes them free.
        /// </summary>
        internal static Locked<int> BasilicaChestCost = new Locked<int>(0);
        internal static ConfigEntry<bool> BasilicaChestPerPlayer;

        internal static ConfigEntry<bool> VerboseLogging;

        /// <summary>
        /// Order matters: the logger and all settings exist before PatchAll, because patched
        /// methods can run as soon as patches apply and they read these fields.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            KeepBarrierOnKineticExplode = Config.Bind("Enforcer", "KeepBarrierOnKineticExplode", true,
                "If true, Kinetic Charge keeps its barrier damage scaling but no longer wipes all your barrier when it ends.");

            MatchKineticWalkPenaltyToNormal = Config.Bind("Enforcer", "MatchKineticWalkPenaltyToNormal", true,
                "If true, Kinetic Charge uses the same walk speed penalty as the normal secondary " +
                "(Protect and Serve).");
            KineticDurationMultiplier = Config.Bind("Enforcer", "KineticDurationMultiplier", 1f,
                "Multiplier on how long Kinetic Charge can be held before it fires automatically. " +
                "1 = vanilla, 2 = twice as long.");
            KineticDamageLimitMultiplier = Config.Bind("Enforcer", "KineticDamageLimitMultiplier", 1f,
                "Multiplier on how much damage Kinetic Charge can absorb (as a fraction of max health) " +
                "before it fires, for the damage-limited variant. 1 = vanilla.");

            EchoResetCooldownsOnEnter = Config.Bind("Acolyte", "EchoResetCooldownsOnEnter", true,
                "If true, entering Echo form resets all skill cooldowns except Sacrifice.");
            EchoResetCooldownsOnExit = Config.Bind("Acolyte", "EchoResetCooldownsOnExit", false,
                "If true, leaving Echo form resets all skill cooldowns except Sacrifice.");
            EchoCooldownReduction = Config.Bind("Acolyte", "EchoCooldownReduction", 0.5f,
                "Fraction of skill cooldown removed while in Echo form (Sacrifice excluded). " +
                "0.5 = 50% shorter cooldowns, 0 = off.");

            MoveDampCaverns = Config.Bind("Stages", "MoveDampCaverns", true,
                "If true, Damp Caverns moves from the stage 3 pool to the stage 2 pool.");
            EchoArmorBoost = Config.Bind("Acolyte", "EchoArmorBoost", true,
                "If true, Echo form gives the Armor Boost buff (+200 armor, about 67% less damage) " +
                "for as long as you are transformed.");
            // The key written to the config file is "GreedGoldMultiplier2", not the field name, so
            // a value saved under another key is not read here.
            GreedGoldMultiplier = Config.Bind("Trials", "GreedGoldMultiplier2", 1f,
                "Multiplier on the gold required to finish the Trial of Infernal Greed. " +
                "0.75 = 25% less gold, 1 = vanilla.");
            GreedCreditMultiplier = Config.Bind("Trials", "GreedCreditMultiplier3", 1f,
                "Multiplier on the monster credits used by combat shrines during the Trial of Infernal " +
                "Greed. Lower = weaker waves. 1 = vanilla.");
            // Compared in Patch_Greed_ShrineCard against a uniform random roll; 0 re-rolls every
            // pick, and higher values keep more of the normal picks.
            GreedShrineBigChance = Config.Bind("Trials", "GreedShrineBigChance", 0.20f,
                "Chance a combat shrine uses the normal pick (can be the most expensive enemy, e.g. " +
                "Greater Wisp or Parent). Otherwise it must pick an enemy cheap enough to spawn several.");
            GreedShrineSmallMinCount = Config.Bind("Trials", "GreedShrineSmallMinCount", 5,
                "In the non-big case, the shrine's credits must afford at least this many of the chosen " +
                "enemy.");


            // Patch_PageDroplet compares this with the per-run trial count and, once the count
            // reaches it, swaps a dropped page for the nearest player.
            ReincarnationPageAfterTrials = Config.Bind("Trials", "ReincarnationPageAfterTrials", 3,
                "After this many trials are completed in one run, every player who has no Reincarnation " +
                "page is given one. 0 = off.");
            // Only values above 0 and below the zone's current full-size point take effect; other
            // values leave the zone unchanged.
            CorpseLilyFullSizeFraction = Config.Bind("Items", "CorpseLilyFullSizeFraction", 0.33f,
                "Corpse Lily reaches full size once the teleporter charge reaches this fraction. " +
                "1 = vanilla (full charge), 0.33 = a third of the event.");
            CorpseLilyIgnoreEclipseShrink = Config.Bind("Items", "CorpseLilyIgnoreEclipseShrink", true,
                "If true, Corpse Lily is no longer capped by the Eclipse 2 teleporter radius reduction.");

            RemoveKarmicShell = Config.Bind("Mithrix", "RemoveKarmicShell", true,
                "If true, Mithrix never gains the Karmic Shell (the 1 damage window every 10% health).");
            // Stored under "AdaptiveArmorStacks2" in the config file; the Mithrix patch tops
            // Adaptive Armor up to this count rather than adding it each time.
            MithrixAdaptiveArmorStacks = Config.Bind("Mithrix", "AdaptiveArmorStacks2", 2,
                "Stacks of Adaptive Armor given to Mithrix whenever the Karmic Shell would have been " +
                "active. More stacks = armor builds faster (the cap is fixed). 0 = none.");
            MithrixBoostHpStacks = Config.Bind("Mithrix", "BoostHpStacks2", 0,
                "Extra max health stacks for Mithrix (each stack is about +10% max health). 0 = none (default).");
            BasilicaChestEnabled = Config.Bind("Stages", "BasilicaChestEnabled", true,
                "If true, Lurid Basilica spawns a free legendary chest instead of dropping its boss reward item.");
            BasilicaChestPerPlayer = Config.Bind("Stages", "BasilicaChestPerPlayer", true,
                "If true, one chest spawns per player.");

            VerboseLogging = Config.Bind("Debug", "VerboseLogging", false,
                "Log extra information to the BepInEx log. Useful while we tune things.");

            // Applies every class in this assembly that carries a HarmonyPatch attribute, under
            // PluginGuid.
            new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);
            RiskOfOptionsSupport.TryRegister(this);

            Run.onRunStartGlobal += OnRunStart;
            SceneManager.activeSceneChanged += OnSceneChanged;
            Stage.onStageStartGlobal += OnStageStart;
            RoR2.SceneDirector.onPrePopulateSceneServer += CavernsTuning.OnPrePopulate;
            RoR2.SceneDirector.onPostPopulateSceneServer += CavernsTuning.OnPostPopulate;

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        

            // Registration is tried at game load and again after the console's InitConVars or
            // Awake, whichever of them exists. RegisterDumpCommand returns early once the commands
            // are in the catalog, so repeated calls add nothing.
            RoR2.RoR2Application.onLoad += RegisterDumpCommand;
            try
            {
                foreach (string methodName in new[] { "InitConVars", "Awake" })
                {
                    MethodInfo m = AccessTools.Method(typeof(RoR2.Console), methodName);
                    if (m != null)
                    {
                        // A separate Harmony ID keeps these console hooks apart from the feature
                        // patches applied under PluginGuid.
                        new Harmony("com.taco.renneto.con").Patch(m, postfix: new HarmonyMethod(typeof(Plugin), nameof(ConsoleHook)));
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("[dump] console hook failed: " + e.Message); }

        }

        /// <summary>
        /// Logs each active scene change, but only when VerboseLogging is on.
        /// </summary>
        private static void OnSceneChanged(Scene oldScene, Scene newScene)
        {
            if (VerboseLogging.Value)
                Log.LogInfo("[scene] " + newScene.name);
        }


        private static void OnStageStart(Stage stage)
        {
            // The materials are applied on every stage start whatever VerboseLogging says; only
            // the scene logging below is gated.
            GreenRecolor.ApplyReaperMaterials();
            if (!VerboseLogging.Value)
                return;
            SceneDef sd = SceneCatalog.GetSceneDefForCurrentScene();
            if (sd != null)
                Log.LogInfo("[scene] stage start: cachedName=" + sd.cachedName + " nameToken=" + sd.nameToken);
        }

        private static void OnRunStart(Run run)
        {
            // Trial count and page records are reset first, so nothing from the previous run
            // carries into the helpers that follow.
            TrialPages.OnRunStart();
            StageMover.Prepare();
            GreenRecolor.ApplyExecuteEffect();
            TacoTicker.Ensure();
            GreenRecolor.ApplyReaperMaterials();

            // Everything below only logs values for diagnosis. Exceptions are caught, so a failed
            // read cannot stop the rest of run start.
            if (!VerboseLogging.Value)
                return;

            try
            {
                Log.LogInfo("[recon] KineticCharge2Activate.durationLimit = " + KineticCharge2Activate.durationLimit);
                Log.LogInfo("[recon] KineticCharge2Activate.damageLimitFraction = " + KineticCharge2Activate.damageLimitFraction);
                Log.LogInfo("[recon] KineticChargeShieldActive.duration = " + KineticChargeShieldActive.duration);

                // Null when the value could not be read; it is logged as "unreadable".
                var normalPenalty = Patch_Kinetic2_OnEnter.ReadNormalWalkPenalty();
                Log.LogInfo("[recon] ProtectAndServeActivate.walkSpeedPenalty = " + (normalPenalty.HasValue ? normalPenalty.Value.ToString() : "unreadable"));

                // A state instance is created because walkSpeedPenalty is an instance field,
                // unlike the static limits logged above; a null result skips the line.
                var activate = EntityStateCatalog.InstantiateState(typeof(KineticCharge2Activate)) as KineticCharge2Activate;
                if (activate != null)
                    Log.LogInfo("[recon] KineticCharge2Activate.walkSpeedPenalty = " + activate.walkSpeedPenalty);

                Log.LogInfo("[recon] DLC4TrialSelector.totalAllotedSecondsForTrials = " + DLC4TrialSelector.totalAllotedSecondsForTrials);
            }
            catch (Exception e)
            {
                Log.LogWarning("[recon] failed: " + e);
            }
        }

        [ConCommand(commandName = "taco_dump", flags = ConVarFlags.None,
            helpText = "taco_dump <addressable key or Resources path>: dump a prefab to the BepInEx log.")]
        private static void ConsoleHook()
        {
            // Harmony postfix for the console methods patched in Awake; it only forwards to
            // RegisterDumpCommand.
            RegisterDumpCommand();
        }

        private static void RegisterDumpCommand()
        {
            try
            {
                // Returns quietly while the console does not exist yet, so a later hook can try
                // again.
                RoR2.Console con = RoR2.Console.instance;
                if (con == null) return;
                BindingFlags FB = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
                // concommandCatalog is reached through reflection because it is not public; if it
                // cannot be found, no commands are added.
                FieldInfo catF = typeof(RoR2.Console).GetField("concommandCatalog", FB);
                if (catF == null) { Log.LogWarning("[dump] concommandCatalog not found"); return; }
                System.Collections.IDictionary catalog = catF.GetValue(con) as System.Collections.IDictionary;
                // taco_purple_watch is the last command added, so its presence means an earlier
                // call finished all three. A call that fails midway leaves it absent, and the next
                // call redoes the work.
                if (catalog == null || catalog.Contains("taco_purple_watch")) return;
                Type ccType = typeof(RoR2.Console).GetNestedType("ConCommand", FB);
                Type ccDelType = typeof(RoR2.Console).GetNestedType("ConCommandDelegate", FB);
                object dumpCommand = Activator.CreateInstance(ccType);
                // flags and helpText are set only if those fields exist; the action field is
                // required, and its absence throws into the catch.
                ccType.GetField("flags", FB)?.SetValue(dumpCommand, ConVarFlags.None);
                ccType.GetField("helpText", FB)?.SetValue(dumpCommand, "taco_dump <key>: dump a prefab to the BepInEx log.");
                // GetMethod without binding flags finds only public methods, so CCTacoDump,
                // CCTacoDumpState and CCPurpleWatch must stay public static, taking
                // ConCommandArgs. Otherwise CreateDelegate throws and the failure is logged.
                Delegate d = Delegate.CreateDelegate(ccDelType, typeof(Plugin).GetMethod(nameof(CCTacoDump)));
                ccType.GetField("action", FB).SetValue(dumpCommand, d);
                // Assigning through the dictionary indexer replaces any entry with the same key
                // instead of throwing.
                catalog["taco_dump"] = dumpCommand;

                object dumpStateCommand = Activator.CreateInstance(ccType);
                ccType.GetField("flags", FB)?.SetValue(dumpStateCommand, ConVarFlags.None);
                ccType.GetField("helpText", FB)?.SetValue(dumpStateCommand, "taco_dump_state <EntityStates type>");
                ccType.GetField("action", FB).SetValue(dumpStateCommand, Delegate.CreateDelegate(ccDelType, typeof(Plugin).GetMethod(nameof(CCTacoDumpState))));
                catalog["taco_dump_state"] = dumpStateCommand;

                object purpleWatchCommand = Activator.CreateInstance(ccType);
                ccType.GetField("flags", FB)?.SetValue(purpleWatchCommand, ConVarFlags.None);
                ccType.GetField("helpText", FB)?.SetValue(purpleWatchCommand, "taco_purple_watch 1/0");
                ccType.GetField("action", FB).SetValue(purpleWatchCommand, Delegate.CreateDelegate(ccDelType, typeof(Plugin).GetMethod(nameof(CCPurpleWatch))));
                catalog["taco_purple_watch"] = purpleWatchCommand;
                Log.LogInfo("[dump] registered taco_dump");
            }
            catch (Exception e) { Log.LogWarning("[dump] register failed: " + e); }
        }

        public static void CCTacoDump(ConCommandArgs args)
        {
            // Any exception from loading or dumping is logged as an error instead of escaping into
            // the console.
            try { CCTacoDumpInner(args); }
            catch (Exception e) { Log.LogError("[dump] failed: " + e); }
        }

        private static void CCTacoDumpInner(ConCommandArgs args)
        {
            Log.LogInfo("[dump] command received, argc=" + args.Count);
            if (args.Count < 1)
            {
                Debug.Log("Usage: taco_dump <addressable key or Resources path>");
                return;
            }

            var parts = new string[args.Count];
            for (int i = 0; i < args.Count; i++)
                parts[i] = args.GetArgString(i);
            // Arguments are rejoined with "/", so "taco_dump a b" looks up "a/b".
            string joined = string.Join("/", parts);

            GameObject go = null;
            // The legacy Resources path is tried first and its errors are ignored; a miss falls
            // through to an Addressables key lookup.
            try { go = LegacyResourcesAPI.Load<GameObject>(joined); } catch (Exception) { }

            if (!go)
            {
                // WaitForCompletion blocks until the load ends; an exception here is logged and
                // ends the command.
                try { go = Addressables.LoadAssetAsync<GameObject>(joined).WaitForCompletion(); }
                catch (Exception e)
                {
                    Log.LogWarning("[dump] could not load '" + joined + "': " + e.Message);
                    return;
                }
            }

            if (!go)
            {
                Log.LogWarning("[dump] nothing found for '" + joined + "'.");
                return;
            }

            // The whole hierarchy goes into one StringBuilder and is logged as a single entry, so
            // it stays together in the log.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("[dump] ===== " + joined + " =====");
            DumpTransform(go.transform, 0, sb);
            Log.LogInfo(sb.ToString());
            Debug.Log("Dumped '" + joined + "' to the BepInEx log.");
        }

        

        [ConCommand(commandName = "taco_purple_watch", flags = ConVarFlags.None,
            helpText = "taco_purple_watch 0/1/2: 1 logs live purple effects, 2 logs every live effect, 0 stops. Also scans once immediately.")]
        public static void CCPurpleWatch(ConCommandArgs args)
        {
            try
            {
                int mode = 1;
                // With no argument the mode stays 1. If parsing fails, TryParse sets mode to 0, so
                // bad text turns the watch off rather than leaving it as it was.
                if (args.Count >= 1) int.TryParse(args.GetArgString(0), out mode);
                TacoWatcher.SetMode(mode);
            }
            catch (Exception e) { Log.LogError("[purple] command failed: " + e); }
        }

        static string GradStr(ParticleSystem.MinMaxGradient g)
        {
            try
            {
                // Color keys are listed only for the Gradient and RandomColor modes, each as time
                // to two decimals and color, as " (0.50:color)". Other modes print just the mode,
                // and any exception gives "gradient=?".
                if (g.mode == ParticleSystemGradientMode.Gradient || g.mode == ParticleSystemGradientMode.RandomColor)
                {
                    Gradient g2 = g.gradient;
                    if (g2 == null) return "gradient=null";
                    string s = "gradient colors:";
                    foreach (GradientColorKey k in g2.colorKeys)
                    {
                        s += " (" + k.time.ToString("0.00") + ":" + k.color + ")";
                    }
                    return s;
                }
                return "mode=" + g.mode;
            }
            catch (Exception) { return "gradient=?"; }
        }

        [ConCommand(commandName = "taco_dump_state", flags = ConVarFlags.None,
            helpText = "taco_dump_state <EntityStates type>: dump prefabs referenced by that state.")]
        public static void CCTacoDumpState(ConCommandArgs args)
        {
            try
            {
                var parts = new string[args.Count];
                for (int i = 0; i < args.Count; i++) parts[i] = args.GetArgString(i);
                // Arguments are joined with spaces and trimmed, so a type name split by the
                // console is put back together.
                string query = string.Join(" ", parts).Trim();
                // AccessTools.TypeByName is tried first. The loop below falls back to a
                // case-insensitive match on the full name, searching only the assembly that
                // defines EntityState.
                Type type = AccessTools.TypeByName(query);
                if (type == null)
                {
                    // allow lookup by full name
                    foreach (Type t in typeof(EntityStates.EntityState).Assembly.GetTypes())
                    {
                        if (string.Equals(t.FullName, query, StringComparison.OrdinalIgnoreCase))
                        {
                            type = t;
                            break;
                        }
                    }
                }
                if (type == null)
                {
                    Log.LogWarning("[dumpstate] no type '" + query + "'");
                    return;
                }
                object state = null;
                // If the state cannot be created, state stays null. Static fields are still read,
                // while reading an instance field throws and the continue below skips that field.
                try { state = EntityStateCatalog.InstantiateState(type); } catch (Exception) { }
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("[dumpstate] ===== " + type.FullName + " =====");
                // FlattenHierarchy adds the public and protected static fields of base types to
                // the ones declared on the type itself.
                const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
                foreach (FieldInfo f in type.GetFields(F))
                {
                    object val = null;
                    try { val = f.GetValue(f.IsStatic ? null : state); } catch (Exception) { continue; }
                    GameObject go = val as GameObject;
                    // An EntityStateGameObject value becomes a GameObject through the type's own
                    // implicit conversion, found by reflection as an op_Implicit that takes that
                    // type and returns GameObject.
                    if (go == null && (val != null) && f.FieldType.Name == "EntityStateGameObject")
                    {
                        // EntityStateGameObject implicit operator
                        Type fType = f.FieldType;
                        foreach (MethodInfo m in fType.GetMethods(BindingFlags.Public | BindingFlags.Static))
                        {
                            if (m.Name == "op_Implicit" && m.ReturnType == typeof(GameObject) && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == fType)
                            {
                                go = m.Invoke(null, new object[] { val }) as GameObject;
                                break;
                            }
                        }
                    }
                    // GameObject fields get their full hierarchy dumped, primitive and string
                    // fields print their value, and every other field type is left out.
                    if (go != null)
                    {
                        sb.AppendLine("## field " + f.Name + " -> " + go.name);
                        DumpTransform(go.transform, 0, sb);
                    }
                    else if (f.FieldType.IsPrimitive || f.FieldType == typeof(string))
                    {
                        sb.AppendLine("# " + f.Name + " = " + (val != null ? val.ToString() : null));
                    }
                }
                Log.LogInfo(sb.ToString());
                Debug.Log("Dumped state '" + type.FullName + "' to the BepInEx log.");
            }
            catch (Exception e) { Log.LogError("[dumpstate] failed: " + e); }
        }

        private static void DumpTransform(Transform t, int depth, System.Text.StringBuilder sb)
        {
            // Depth-first: each level indents two more spaces, components are listed under their
            // object and children follow, so the log reads as a tree.
            string indent = new string(' ', depth * 2);
            sb.AppendLine(indent + "- " + t.name);

            foreach (Component component in t.GetComponents<Component>())
            {
                // Null entries, which Unity gives for components whose script cannot be loaded,
                // are skipped, and so is the Transform itself.
                if (component == null || component is Transform)
                    continue;
                sb.AppendLine(indent + "    [" + component.GetType().FullName + "]");

                // Particle systems.
                ParticleSystem ps = component as ParticleSystem;
                if (ps != null)
                {
                    // main, emission and the other particle modules are struct views onto the
                    // system; reading them here leaves the system unchanged.
                    var m = ps.main;
                    ParticleSystem.MinMaxGradient sc = m.startColor;
                    sb.AppendLine(indent + "        startColor mode=" + sc.mode.ToString() + " color=" + sc.color.ToString() + " colorMin=" + sc.colorMin.ToString() + " colorMax=" + sc.colorMax.ToString());
                    sb.AppendLine(indent + "        customData enabled=" + ps.customData.enabled.ToString() + " startLifetime=" + m.startLifetime.constant.ToString() + " maxParticles=" + m.maxParticles.ToString());
                    ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                    sb.AppendLine(indent + "        colorOverLifetime enabled=" + col.enabled.ToString() + " " + GradStr(col.color));
                    sb.AppendLine(indent + "        startSize=" + m.startSize.constantMin.ToString() + ".." + m.startSize.constantMax.ToString()
                        + " startSpeed=" + m.startSpeed.constantMin.ToString() + ".." + m.startSpeed.constantMax.ToString()
                        + " scalingMode=" + m.scalingMode.ToString());
                    ParticleSystem.EmissionModule em = ps.emission;
                    sb.AppendLine(indent + "        emission enabled=" + em.enabled.ToString() + " rate=" + em.rateOverTime.constant.ToString() + " bursts=" + em.burstCount.ToString());
                    for (int bi = 0; bi < em.burstCount; bi++)
                    {
                        ParticleSystem.Burst b = em.GetBurst(bi);
                        sb.AppendLine(indent + "          burst t=" + b.time.ToString() + " count=" + b.count.constantMin.ToString() + ".." + b.count.constantMax.ToString());
                    }
                    ParticleSystem.CustomDataModule cd = ps.customData;
                    if (cd.enabled)
                    {
                        foreach (ParticleSystemCustomData which in new[] { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 })
                        {
                            ParticleSystemCustomDataMode mode = cd.GetMode(which);
                            sb.AppendLine(indent + "        customData " + which.ToString() + " mode=" + mode.ToString() + " components=" + cd.GetVectorComponentCount(which));
                            if (mode == ParticleSystemCustomDataMode.Vector)
                            {
                                // One line per custom vector component, up to the count that the
                                // module reports for that stream.
                                for (int vi = 0; vi < cd.GetVectorComponentCount(which); vi++)
                                {
                                    ParticleSystem.MinMaxCurve vc = cd.GetVector(which, vi);
                                    sb.AppendLine(indent + "          [" + vi.ToString() + "] curveMode=" + vc.mode.ToString() + " const=" + vc.constant.ToString() + " min=" + vc.constantMin.ToString() + " max=" + vc.constantMax.ToString() + " mult=" + vc.curveMultiplier.ToString());
                                }
                            }
                            else if (mode == ParticleSystemCustomDataMode.Color)
                            {
                                sb.AppendLine(indent + "          color " + cd.GetColor(which).mode.ToString() + " " + GradStr(cd.GetColor(which)));
                            }
                        }
                    }
                    ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
                    // Lists the active vertex streams, which decide the per-particle data the
                    // material's shader receives.
                    if (psr)
                    {
                        var streams = new System.Collections.Generic.List<ParticleSystemVertexStream>();
                        psr.GetActiveVertexStreams(streams);
                        sb.AppendLine(indent + "        vertexStreams=" + string.Join(",", streams.ConvertAll(s => s.ToString()).ToArray()));
                    }
                }

                // Renderers and materials.
                Renderer rend = component as Renderer;
                if (rend != null)
                {
                    // sharedMaterials is read instead of materials, so dumping does not create
                    // per-renderer material copies.
                    foreach (Material mat in rend.sharedMaterials)
                    {
                        if (mat == null) continue;
                        sb.AppendLine(indent + "        material=" + mat.name + " shader=" + (mat.shader ? mat.shader.name : "null"));

                        foreach (string propName in mat.GetTexturePropertyNames())
                        {
                            Texture tex = mat.GetTexture(propName);
                            if (!tex) continue;
                            Texture2D tex2D = tex as Texture2D;
                            sb.AppendLine(indent + "            tex " + propName + " = " + tex.name + " " + tex.width + "x" + tex.height + (tex2D ? (" readable=" + tex2D.isReadable + " fmt=" + tex2D.format) : ""));
                        }

                        if (mat.shader)
                        {
                            // Every texture property that holds a texture is listed above; here
                            // only color-typed shader properties are printed, with their value on
                            // this material.
                            int count = mat.shader.GetPropertyCount();
                            for (int p = 0; p < count; p++)
                            {
                                UnityEngine.Rendering.ShaderPropertyType pt = mat.shader.GetPropertyType(p);
                                if (pt == UnityEngine.Rendering.ShaderPropertyType.Color)
                                {
                                    string pn = mat.shader.GetPropertyName(p);
                                    sb.AppendLine(indent + "            " + pn + " = " + mat.GetColor(pn));
                                }
                            }
                        }
                    }
                }
            }

            // Children are visited in index order, one level deeper each, after all of this
            // object's components.
            for (int i = 0; i < t.childCount; i++)
                DumpTransform(t.GetChild(i), depth + 1, sb);
        }



        internal static bool IsSacrificeSkill(GenericSkill skill)
        {
            if (!skill)
                return false;
            SkillDef def = skill.skillDef;
            if (def == null)
                return false;
            // A skill counts as Sacrifice when its activation state's type name contains
            // "Sacrifice" in any letter case. A missing skill, skill def or state type counts as
            // not Sacrifice.
            Type stateType = def.activationState.stateType;
            if (stateType == null)
                return false;
            return stateType.Name.IndexOf("Sacrifice", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static void ResetAllExceptSacrifice(GameObject bodyObject)
        {
            if (!bodyObject)
                return;
            SkillLocator skillLocator = bodyObject.GetComponent<SkillLocator>();
            if (!skillLocator)
                return;
            GenericSkill[] skills = skillLocator.AllSkills;
            if (skills == null)
                return;
            // Reset is called on every other skill in AllSkills. A missing body, SkillLocator or
            // skill array does nothing, and null slots are skipped.
            foreach (GenericSkill skill in skills)
            {
                if (!skill || IsSacrificeSkill(skill))
                    continue;
                skill.Reset();
            }
        }
    }
}
