/*
 * Drives the mod's console commands, its verbose-logging switch and its settings-menu
 * registration, reading results from the standard output captured by Host.Logged. The console test
 * builds its own prefab and purple objects and destroys them at the end. The other tests change a
 * setting or menu entries and set them back before returning, because every test shares one game
 * world.
 */
using System.Collections;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates.Enforcer;
using HarmonyLib;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RenneTo.Tests
{
    /// <summary>
    /// A second plugin with its own config, used to see how another mod's settings are put into the
    /// menu.
    /// </summary>
    [BepInPlugin("test.other", "Other", "1.0.0")]
    public class OtherPlugin : BaseUnityPlugin { }

    [Collection("game")]
    public class ConsoleAndMenuTests
    {
        [Fact]
        public void ConsoleCommandsDumpPrefabsAndStatesAndWatchPurple()
        {
            var console = new GameObject("Console").AddComponent<RoR2.Console>();
            var catalog = Traverse.Create(console).Field("concommandCatalog").GetValue<IDictionary>();
            Assert.True(catalog.Contains("taco_dump"));
            // Clearing the catalog and then raising onLoad checks that the load hook registers the
            // commands again; every submission below depends on that.
            catalog.Clear();
            RoR2Application.onLoad();
            // Returns only the text logged while that one command ran.
            string Submit(string line) => Host.Logged(() => console.SubmitCmd(line));

            var prefab = new GameObject("DumpMe");
            var glow = Host.Child(prefab, "Glow");
            glow.AddComponent<ParticleSystem>();
            glow.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { Host.RampMaterial("matGlow", Host.Purple) };
            // The command joins its space-separated arguments with '/', so 'RoR2 Test
            // DumpMe.prefab' finds this key and 'nothing here' is reported as 'nothing/here'.
            GameAssets.table["RoR2/Test/DumpMe.prefab"] = prefab;
            string dump = Submit("taco_dump RoR2 Test DumpMe.prefab");
            // The dump indents each depth by two more spaces and lists the components, the
            // particle start-colour mode, and each material with its shader, ramp size,
            // readability, format and tint.
            foreach (var line in new[] { "\n- DumpMe", "\n  - Glow", "      [UnityEngine.ParticleSystem]", "startColor mode=Color",
                "material=matGlow shader=Remap", "tex _RemapTex = matGlowRamp 8x1 readable=True fmt=RGBA32", "_TintColor = RGBA(0.600, 0.100, 0.900" })
                Assert.Contains(line, dump);
            Assert.Contains("nothing found for 'nothing/here'", Submit("taco_dump nothing here"));
            Assert.Contains("Usage: taco_dump", Submit("taco_dump"));

            KineticCharge2Activate.chargeEffectPrefab = prefab;
            // The type name is given in lower case, so lookup ignores case; a prefab field is
            // listed by the name of the object it points to. The static is cleared afterwards
            // because it outlives this test.
            string state = Submit("taco_dump_state entitystates.enforcer.kineticcharge2activate");
            Assert.Contains("# walkSpeedPenalty = 0.25", state);
            Assert.Contains("## field chargeEffectPrefab -> DumpMe", state);
            KineticCharge2Activate.chargeEffectPrefab = null;
            Assert.Contains("no type 'No.Such.State'", Submit("taco_dump_state No.Such.State"));

            var purpleLight = new GameObject("PurpleLamp").AddComponent<Light>();
            purpleLight.color = Host.Purple;
            var trail = new GameObject("PurpleTrail").AddComponent<TrailRenderer>();
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Host.Purple, 0f) }, new[] { new GradientAlphaKey(1f, 0f) });
            trail.colorGradient = gradient;
            new GameObject("WhiteLine").AddComponent<LineRenderer>();
            // Mode 1 must report each purple trail and light once over two frames, not once per
            // frame, and leave the white line out; mode 2 reports that line as well.
            string watched = Host.Logged(() => { console.SubmitCmd("taco_purple_watch 1"); EngineLoop.Frame(0.2f); EngineLoop.Frame(0.2f); });
            Assert.Single(watched.Split('\n'), l => l.Contains("PurpleTrail | TrailRenderer"));
            Assert.Single(watched.Split('\n'), l => l.Contains("PurpleLamp | Light"));
            Assert.DoesNotContain("WhiteLine", watched);
            Assert.Contains("WhiteLine | LineRenderer", Submit("taco_purple_watch 2"));
            Assert.Contains("mode 0 (off)", Submit("taco_purple_watch off"));
            // After 'off', a further frame must log nothing tagged [purple].
            Assert.DoesNotContain("[purple]", Host.Logged(() => EngineLoop.Frame(0.2f)));
            foreach (var o in new Object[] { console.gameObject, prefab, purpleLight.gameObject, trail.gameObject, GameObject.FindObjectsOfType<LineRenderer>().Last().gameObject })
                Object.Destroy(o);
        }

        [Fact]
        public void VerboseLoggingReportsScenesStagesAndRunValuesOnlyWhenOn()
        {
            string Events() => Host.Logged(() =>
            {
                SceneManager.LoadScene("golemplains");
                var stage = new GameObject("Stage").AddComponent<Stage>();
                var run = new GameObject("Run").AddComponent<Run>();
                EngineLoop.Frame(0.02f);
                Host.Destroy(stage, run);
            });
            Plugin.VerboseLogging.Value = true;
            string on = Events();
            // The flag is switched off before the asserts, so a failing assert cannot leave
            // verbose logging on for later tests.
            Plugin.VerboseLogging.Value = false;
            // With the flag on, loading a scene and starting a stage and a run log the scene name,
            // the stage's cached name and name token, and [recon] lines with entity-state values.
            Assert.Contains("[scene] golemplains", on);
            Assert.Contains("[scene] stage start: cachedName=golemplains nameToken=GOLEMPLAINS_NAME", on);
            Assert.Contains("[recon] ProtectAndServeActivate.walkSpeedPenalty = 0.5", on);
            Assert.Contains("[recon] DLC4TrialSelector.totalAllotedSecondsForTrials = 600", on);
            string off = Events();
            Assert.DoesNotContain("[scene]", off);
            Assert.DoesNotContain("[recon]", off);
        }

        [Fact]
        public void SettingsMenuGetsEverySettingOnceWithItsKindAndRange()
        {
            var config = Chainloader.PluginInfos[Plugin.PluginGuid].Instance.Config;
            var options = ModSettingsManager.options.ToList();
            // Every config entry of the mod appears exactly once and in binding order: bools as
            // checkboxes, floats as float sliders, anything else as int sliders.
            Assert.Equal(config.Keys.Count, options.Count);
            Assert.Equal(config.Keys.Select(k => config[k]), options.Select(o => o.entry));
            foreach (var option in options)
            {
                var type = option.entry.SettingType;
                Assert.IsType(type == typeof(bool) ? typeof(CheckBoxOption) : type == typeof(float) ? typeof(SliderOption) : typeof(IntSliderOption), option);
            }
            var duration = (SliderOption)options.Single(o => o.entry.Definition.Key == "KineticDurationMultiplier");
            Assert.Equal((0.25f, 5f), (duration.config.min, duration.config.max));
            Assert.Contains("Balance", ModSettingsManager.description);

            // Keys outside the range tables get 0 to three times the default, at least 1 or 10.
            var other = new GameObject("Other").AddComponent<OtherPlugin>();
            other.Config.Bind("A", "Small", 0.2f, "");
            other.Config.Bind("A", "Large", 0.8f, "");
            other.Config.Bind("A", "Count", 5, "");
            var info = Chainloader.PluginInfos["com.rune580.riskofoptions"];
            // With RiskOfOptions absent from the loaded plugins, TryRegister adds nothing; once it
            // is put back, the three entries are added in binding order.
            Chainloader.PluginInfos.Remove("com.rune580.riskofoptions");
            RiskOfOptionsSupport.TryRegister(other);
            Assert.Equal(options.Count, ModSettingsManager.options.Count);
            Chainloader.PluginInfos["com.rune580.riskofoptions"] = info;
            RiskOfOptionsSupport.TryRegister(other);
            var added = ModSettingsManager.options.Skip(options.Count).ToArray();
            // Small: 0.2 × 3 = 0.6 is raised to 1. Large: 0.8 × 3 = 2.4. Count: 5 × 3 = 15, which
            // is already at least 10.
            Assert.Equal((0f, 1f), (((SliderOption)added[0]).config.min, ((SliderOption)added[0]).config.max));
            Assert.Equal(2.4f, ((SliderOption)added[1]).config.max, 4);
            Assert.Equal((0, 15), (((IntSliderOption)added[2]).config.min, ((IntSliderOption)added[2]).config.max));
            // The added entries and the plugin are removed so the menu again holds only the mod's
            // entries.
            ModSettingsManager.options.RemoveRange(options.Count, added.Length);
            Object.Destroy(other.gameObject);
        }
    }
}
