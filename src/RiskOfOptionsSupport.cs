/*
 * Registers every entry of the plugin's config file with the options mod whose GUID is Guid, and
 * can move the configured caverns scene into stage order 2. Everything on the options side goes
 * through reflection: TryRegister checks that the mod is loaded, Register finds its manager and
 * option types by name, and Create and SetMember build each option and its slider limits.
 * StageMover prepares the scene once, the destination postfix adds it to stage 1 choices and
 * strips it from stage 2 choices, and CavernsTuning plus the spawn prefix scale interactable
 * credits and keep matching access-node objects out while the moved scene is loaded.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace RenneTo {
  // Soft-depends on com.rune580.riskofoptions through reflection, so that mod
  // stays optional. If it is missing, nothing here runs.
  internal static class RiskOfOptionsSupport {
    /// <summary>
    /// The options mod's plugin GUID, used both to test whether it is loaded and to reach its
    /// assembly through the running plugin instance.
    /// </summary>
    private const string Guid = "com.rune580.riskofoptions";

    internal static void TryRegister(BaseUnityPlugin plugin) {
      // Returns before any reflection when the mod is absent, so none of its types are touched;
      // any exception thrown while registering is caught and only logged as a warning, so plugin
      // startup continues.
      if (!Chainloader.PluginInfos.ContainsKey(Guid)) return;
      try {
        Register(plugin);
      } catch (Exception ex) {
        Plugin.Log.LogWarning("[options] Risk of Options setup failed: " + ex);
      }
    }

    /// <summary>
    /// Slider limits {min, max} for float settings, looked up by config key; keys not listed get 0
    /// to max(1, default*3) in Register.
    /// </summary>
    private static readonly Dictionary<string, float[]> FloatRanges = new Dictionary<string, float[]> {
      { "KineticDurationMultiplier", new[] { 0.25f, 5f } },
      { "KineticDamageLimitMultiplier", new[] { 0.25f, 5f } },
      { "EchoCooldownReduction", new[] { 0f, 1f } },
      { "GreedGoldMultiplier2", new[] { 0.25f, 2f } },
      { "GreedCreditMultiplier3", new[] { 0.25f, 2f } },
      { "GreedShrineBigChance", new[] { 0f, 1f } },
      { "CorpseLilyFullSizeFraction", new[] { 0.05f, 1f } },
    };

    /// <summary>
    /// Slider limits {min, max} for int settings by config key; keys not listed get 0 to max(10,
    /// default*3) in Register.
    /// </summary>
    private static readonly Dictionary<string, int[]> IntRanges = new Dictionary<string, int[]> {
      { "GreedShrineSmallMinCount", new[] { 1, 10 } },
      { "ReincarnationPageAfterTrials", new[] { 0, 10 } },
      { "AdaptiveArmorStacks2", new[] { 0, 10 } },
      { "BoostHpStacks2", new[] { 0, 20 } },
    };

    /// <summary>
    /// Linear search of every type in the assembly by simple name, ignoring namespace; returns the
    /// first match or null.
    /// </summary>
    private static Type Find(Assembly asm, string name) {
      foreach (var t in asm.GetTypes()) if (t.Name == name) return t;
      return null;
    }

    /// <summary>
    /// Sets a field, or failing that a writable property, by name with case ignored, so "min"
    /// reaches a member spelled Min or MIN. If neither exists the value is dropped without error.
    /// </summary>
    private static void SetMember(object target, string name, object value) {
      var t = target.GetType();
      var f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
      if (f != null) { f.SetValue(target, value); return; }
      var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
      if (p != null && p.CanWrite) p.SetValue(target, value);
    }

    /// <summary>
    /// A constructor qualifies only if its first parameter can hold the entry's runtime type. In
    /// the fallback pass each later slot takes config when its type fits, else the parameter's
    /// declared default, else a zeroed value type or null; e.g. (entry, config, string name = "x")
    /// is called with entry, config, "x". Returns null when no constructor qualifies.
    /// </summary>
    private static object Create(Type optionType, ConfigEntryBase entry, object config) {
      // Prefer an exact (entry) or (entry, config) constructor; otherwise fill the rest with defaults.
      foreach (var ctor in optionType.GetConstructors()) {
        ParameterInfo[] pis = ctor.GetParameters();
        if (pis.Length == 0 || !pis[0].ParameterType.IsAssignableFrom(entry.GetType())) continue;
        if (config == null && pis.Length == 1) return ctor.Invoke(new object[] { entry });
        if (config != null && pis.Length == 2 && pis[1].ParameterType.IsAssignableFrom(config.GetType()))
          return ctor.Invoke(new object[] { entry, config });
      }
      foreach (var ctor in optionType.GetConstructors()) {
        ParameterInfo[] pis = ctor.GetParameters();
        if (pis.Length == 0 || !pis[0].ParameterType.IsAssignableFrom(entry.GetType())) continue;
        var args = new object[pis.Length];
        args[0] = entry;
        for (int i = 1; i < pis.Length; i++) {
          if (config != null && pis[i].ParameterType.IsAssignableFrom(config.GetType())) args[i] = config;
          else if (pis[i].HasDefaultValue) args[i] = pis[i].DefaultValue;
          else args[i] = pis[i].ParameterType.IsValueType ? Activator.CreateInstance(pis[i].ParameterType) : null;
        }
        return ctor.Invoke(args);
      }
      return null;
    }

    private static void Register(BaseUnityPlugin plugin) {
      // The options mod's assembly is reached through its running plugin instance rather than by
      // assembly name.
      Assembly asm = Chainloader.PluginInfos[Guid].Instance.GetType().Assembly;
      Type manager = Find(asm, "ModSettingsManager");
      MethodInfo addOption = null;
      // Takes the first public static AddOption with at least one parameter; each option is later
      // passed to it as the only argument.
      foreach (var m in manager.GetMethods(BindingFlags.Public | BindingFlags.Static))
        if (m.Name == "AddOption" && m.GetParameters().Length >= 1) { addOption = m; break; }
      if (addOption == null) { Plugin.Log.LogWarning("[options] AddOption not found"); return; }

      // Any of these option types may be missing; settings of the matching type then get no option
      // and are logged as such.
      Type checkBox = Find(asm, "CheckBoxOption");
      Type slider = Find(asm, "SliderOption");
      Type intSlider = Find(asm, "IntSliderOption");
      Type inputField = Find(asm, "StringInputFieldOption");
      Type sliderConfig = Find(asm, "SliderConfig");
      Type intSliderConfig = Find(asm, "IntSliderConfig");

      // The mod description is set only if a SetModDescription(string) overload exists, and a
      // failure there is ignored.
      MethodInfo setDesc = manager.GetMethod("SetModDescription", new[] { typeof(string) });
      if (setDesc != null) { try { setDesc.Invoke(null, new object[] { "Balance and quality of life changes for the Hallowed Concepts DLC." }); } catch { } }

      int added = 0;
      // Each config entry is handled in its own try block, so one failing setting does not stop
      // the rest, and added counts only options actually handed to AddOption.
      foreach (var kv in EnumerateEntries(plugin)) {
        ConfigEntryBase entry = kv.Value;
        string key = kv.Key.Key;
        try {
          object option = null;
          Type t = entry.SettingType;
          if (t == typeof(bool) && checkBox != null) {
            option = Create(checkBox, entry, null);
          } else if (t == typeof(float) && slider != null && sliderConfig != null) {
            // The unbox is valid because SettingType is float here. Unlisted keys scale with the
            // default: default 0.5 gives 0 to 1.5, while default 0.2 gives 0 to 1 because 0.6 is
            // below the floor of 1.
            float def = (float)entry.DefaultValue;
            float[] range;
            if (!FloatRanges.TryGetValue(key, out range)) range = new[] { 0f, Math.Max(1f, def * 3f) };
            object cfg = Activator.CreateInstance(sliderConfig);
            SetMember(cfg, "min", range[0]);
            SetMember(cfg, "max", range[1]);
            // Two-decimal display, so a value of 1 shows as 1.00.
            SetMember(cfg, "FormatString", "{0:0.00}");
            option = Create(slider, entry, cfg);
          } else if (t == typeof(int) && intSlider != null && intSliderConfig != null) {
            int def = (int)entry.DefaultValue;
            int[] range;
            // Unlisted int keys: default 2 gives 0 to 10 because 6 is under the floor, default 5
            // gives 0 to 15.
            if (!IntRanges.TryGetValue(key, out range)) range = new[] { 0, Math.Max(10, def * 3) };
            object cfg = Activator.CreateInstance(intSliderConfig);
            SetMember(cfg, "min", range[0]);
            SetMember(cfg, "max", range[1]);
            option = Create(intSlider, entry, cfg);
          } else if (t == typeof(string) && inputField != null) {
            option = Create(inputField, entry, null);
          }
          if (option != null) { addOption.Invoke(null, new[] { option }); added++; }
          else Plugin.Log.LogWarning("[options] no option created for " + key);
        } catch (Exception ex) {
          // Reflection Invoke wraps exceptions in TargetInvocationException, so the inner message
          // is logged when there is one.
          Plugin.Log.LogWarning("[options] failed for " + key + ": " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
        }
      }
      Plugin.Log.LogInfo("[options] registered " + added + " settings with Risk of Options");
    }

    private static IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>> EnumerateEntries(BaseUnityPlugin plugin) {
      // Pairs each key of the plugin's ConfigFile with its entry, lazily as Register iterates.
      foreach (ConfigDefinition key in plugin.Config.Keys) yield return new KeyValuePair<ConfigDefinition, ConfigEntryBase>(key, plugin.Config[key]);
    }
  }

  // Optionally moves the configured caverns scene to stage order 2, destinations copied from a regular stage 2 scene.
  internal static class StageMover {
    /// <summary>
    /// Set only after a successful move; stays null when the option is off, the scene or donor is
    /// missing, or setup threw, which makes every caverns patch do nothing.
    /// </summary>
    private static RoR2.SceneDef caverns;
    /// <summary>
    /// Marks that preparation has run, on success and on every failure path, so it is attempted
    /// once. It stays false while MoveDampCaverns is off, so turning that on later still prepares
    /// on the next call.
    /// </summary>
    private static bool prepared;

    /// <summary>
    /// Reading this property is what triggers preparation, so callers never get the scene before it
    /// has been moved.
    /// </summary>
    internal static RoR2.SceneDef Caverns {
      get { Prepare(); return caverns; }
    }

    internal static void Prepare() {
      if (prepared || !Plugin.MoveDampCaverns.Value) return;
      try {
        var scene = RoR2.SceneCatalog.FindSceneDef(Plugin.DampCavernsSceneName.Value);
        if (scene == null) { Plugin.Log.LogWarning("[caverns] no scene named '" + Plugin.DampCavernsSceneName.Value + "'."); prepared = true; return; }

        RoR2.SceneDef donor = null;
        // The donor is the first stage-order-2 scene in the catalog, other than the target, whose
        // destinations group exists and has entries.
        foreach (var sd in RoR2.SceneCatalog.allStageSceneDefs) {
          if (sd != null && sd != scene && sd.stageOrder == 2 && sd.destinationsGroup != null && sd.hasAnyDestinations) { donor = sd; break; }
        }
        if (donor == null) { Plugin.Log.LogWarning("[caverns] could not find a stage 2 scene to copy destinations from."); prepared = true; return; }

        Plugin.Log.LogInfo("[caverns] " + scene.cachedName + " stageOrder " + scene.stageOrder + " -> 2, destinations copied from " + donor.cachedName);
        // Changing stageOrder, both destination groups and the looping flag makes the moved scene
        // lead onward like the donor stage 2 scene.
        scene.stageOrder = 2;
        scene.destinationsGroup = donor.destinationsGroup;
        scene.loopedDestinationsGroup = donor.loopedDestinationsGroup;
        // The field is private, so Harmony's Traverse copies the donor's value across by name.
        HarmonyLib.Traverse.Create(scene).Field("shouldUpdateSceneCollectionAfterLooping")
          .SetValue(HarmonyLib.Traverse.Create(donor).Field("shouldUpdateSceneCollectionAfterLooping").GetValue());

        caverns = scene;
        prepared = true;
      } catch (Exception ex) {
        prepared = true;
        Plugin.Log.LogWarning("[caverns] setup failed: " + ex);
      }
    }
  }

  /// <summary>
  /// Runs after SceneDef.AddDestinationsToWeightedSelection fills the next-stage choices for a
  /// scene: stage 1 scenes gain the caverns, stage 2 scenes lose it. Skipped when the moved scene
  /// is null, when the source scene is the caverns itself, or for non-stage scenes.
  /// </summary>
  [HarmonyLib.HarmonyPatch(typeof(RoR2.SceneDef), "AddDestinationsToWeightedSelection")]
  internal static class Patch_Caverns_Destinations {
    /// <summary>
    /// Cached MethodInfo for WeightedSelection.RemoveChoice(int), looked up on the first stage 2
    /// call.
    /// </summary>
    static System.Reflection.MethodInfo removeChoice;

    static void Postfix(RoR2.SceneDef __instance, WeightedSelection<RoR2.SceneDef> dest) {
      try {
        if (!Plugin.MoveDampCaverns.Value || dest == null) return;
        var caverns = StageMover.Caverns;
        if (caverns == null || __instance == caverns || __instance.sceneType != RoR2.SceneType.Stage) return;

        // Compare against the known SceneDef rather than the name string.
        if (__instance.stageOrder == 1) {
          // Does nothing if the caverns is already a choice, so repeated calls don't add it twice.
          for (int i = 0; i < dest.Count; i++) if (dest.GetChoice(i).value == caverns) return;
          // Added only during a run whose rules allow picking the scene, with the configured
          // weight.
          if (RoR2.Run.instance && RoR2.Run.instance.CanPickStage(caverns)) {
            dest.AddChoice(caverns, Plugin.DampCavernsWeight.Value);
            Plugin.Log.LogInfo("[caverns] added to the destinations of " + __instance.cachedName);
          }
        } else if (__instance.stageOrder == 2) {
          if (removeChoice == null) removeChoice = HarmonyLib.AccessTools.Method(typeof(WeightedSelection<RoR2.SceneDef>), "RemoveChoice", new System.Type[] { typeof(int) });
          if (removeChoice == null) { Plugin.Log.LogWarning("[caverns] WeightedSelection.RemoveChoice not found."); return; }
          // Walks backwards so removing index i does not shift entries not yet checked; every copy
          // of the caverns is removed.
          for (int i = dest.Count - 1; i >= 0; i--)
            if (dest.GetChoice(i).value == caverns) {
              removeChoice.Invoke(dest, new object[] { i });
              Plugin.Log.LogInfo("[caverns] removed from the destinations of " + __instance.cachedName);
            }
        }
      } catch (Exception ex) {
        Plugin.Log.LogWarning("[caverns] destination patch failed: " + ex);
      }
    }
  }

  internal static class CavernsTuning {
    /// <summary>
    /// True only while the loaded scene has the configured name, case ignored, and stage order 2,
    /// which holds after StageMover has moved it.
    /// </summary>
    internal static bool IsCaverns() {
      var def = RoR2.SceneInfo.instance ? RoR2.SceneInfo.instance.sceneDef : null;
      return Plugin.MoveDampCaverns.Value && def != null && def.stageOrder == 2
        && string.Equals(def.cachedName, Plugin.DampCavernsSceneName.Value, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits list on commas, trims each token and returns true if any non-empty token occurs
    /// anywhere in name, ignoring case. E.g. list "accessnode, gate" matches
    /// "ShrineAccessNode(Clone)"; a blank list or empty name never matches.
    /// </summary>
    internal static bool Matches(string name, string list) {
      if (string.IsNullOrWhiteSpace(list) || string.IsNullOrEmpty(name)) return false;
      foreach (var part in list.Split(',')) {
        var token = part.Trim();
        if (token.Length > 0 && name.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
      }
      return false;
    }

    internal static void OnPrePopulate(SceneDirector director) {
      try {
        if (!Plugin.MoveDampCaverns.Value || !IsCaverns()) return;
        var info = RoR2.SceneInfo.instance.GetComponent<ClassicStageInfo>();
        int target = Plugin.DampCavernsInteractableCredits.Value;
        // Requires a positive target and base so the division below is defined; a zero target
        // leaves the credit unchanged.
        if (info && target > 0 && info.sceneDirectorInteractibleCredits > 0) {
          // Scale the director's credit by target / base, rounding up.
          int before = director.interactableCredit;
          // The tiny subtraction keeps an exact ratio from rounding up through float error. E.g.
          // 250 credits, target 300, base 220: 250*300/220 = 340.9 gives 341; 400 credits with
          // target 300 and base 400 gives exactly 300.
          director.interactableCredit = (int)System.Math.Ceiling((double)before * target / info.sceneDirectorInteractibleCredits - 0.000001);
          Plugin.Log.LogInfo("[caverns] interactable credits " + before + " -> " + director.interactableCredit
            + " (base " + info.sceneDirectorInteractibleCredits + " -> " + target + ")");
        }
      } catch (System.Exception ex) {
        Plugin.Log.LogWarning("[caverns] credit tuning failed: " + ex.Message);
      }
    }

    internal static void OnPostPopulate(SceneDirector director) {
      try {
        // Server only, since NetworkServer.Destroy works only on the server.
        if (!Plugin.MoveDampCaverns.Value || !Plugin.DampCavernsBlockAccessNode.Value || !IsCaverns() || !UnityEngine.Networking.NetworkServer.active) return;
        var match = Plugin.AccessNodeNameMatch.Value;
        foreach (var net in UnityEngine.Object.FindObjectsOfType<UnityEngine.Networking.NetworkIdentity>()) {
          if (!net) continue;
          var name = net.gameObject.name;
          // Networked objects whose names mention Node or Access are logged so the right names for
          // AccessNodeNameMatch can be found; only names matching that list are destroyed.
          if (name.IndexOf("Node", System.StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Access", System.StringComparison.OrdinalIgnoreCase) >= 0) {
            Plugin.Log.LogInfo("[caverns] node-like object: " + name);
          }
          if (Matches(name, match)) {
            Plugin.Log.LogInfo("[caverns] removing " + name);
            UnityEngine.Networking.NetworkServer.Destroy(net.gameObject);
          }
        }
      } catch (System.Exception ex) {
        Plugin.Log.LogWarning("[caverns] access node removal failed: " + ex.Message);
      }
    }
  }

  /// <summary>
  /// While in the moved caverns with blocking on, a spawn card whose name matches
  /// AccessNodeNameMatch is cancelled by returning false with a null result, so the original spawn
  /// never runs.
  /// </summary>
  [HarmonyLib.HarmonyPatch(typeof(DirectorCore), "TrySpawnObject")]
  internal static class Patch_Caverns_NoAccessNode {
    static bool Prefix(DirectorSpawnRequest directorSpawnRequest, ref UnityEngine.GameObject __result) {
      try {
        if (!Plugin.MoveDampCaverns.Value || !Plugin.DampCavernsBlockAccessNode.Value || directorSpawnRequest == null
            || directorSpawnRequest.spawnCard == null || !CavernsTuning.IsCaverns()) return true;
        var match = Plugin.AccessNodeNameMatch.Value;
        var card = directorSpawnRequest.spawnCard.name ?? "";
        // Cards mentioning Node or Access are logged whether or not they match, to help fill in
        // the match list.
        if (card.IndexOf("Node", System.StringComparison.OrdinalIgnoreCase) >= 0 || card.IndexOf("Access", System.StringComparison.OrdinalIgnoreCase) >= 0) {
          Plugin.Log.LogInfo("[caverns] spawn card seen: " + card);
        }
        if (CavernsTuning.Matches(card, match)) {
          Plugin.Log.LogInfo("[caverns] blocked spawn of " + card);
          __result = null;
          return false;
        }
      } catch (System.Exception) { }
      // Any non-matching card, disabled option or swallowed exception lets the original spawn run.
      return true;
    }
  }
}
