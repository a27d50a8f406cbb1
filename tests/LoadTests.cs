/*
 * Checks after the real plugin load that all 22 config entries are bound, that the file written to
 * disk holds each default, and that 23 methods carry the plugin's Harmony patches.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace RenneTo.Tests
{
    [Collection("game")]
    public class LoadTests
    {
        [Fact]
        public void LoadBindsEverySettingInTheFileAndAppliesThePatches()
        {
            var config = Chainloader.PluginInfos[Plugin.PluginGuid].Instance.Config;
            // Parses each "key = value" line of the config file into a map by key.
            var saved = File.ReadAllLines(Host.ConfigFile).Where(l => l.Contains(" = "))
                .ToDictionary(l => l.Substring(0, l.IndexOf(" = ")), l => l.Substring(l.IndexOf(" = ") + 3));
            Assert.Equal(22, config.Keys.Count);
            // Skipped because the file sets it to 2, checked below.
            foreach (var key in config.Keys.Where(k => k.Key != "KineticDurationMultiplier"))
            {
                var entry = config[key];
                Assert.Equal(entry.DefaultValue, Convert.ChangeType(saved[key.Key], entry.SettingType, CultureInfo.InvariantCulture));
            }
            Assert.Equal(2f, Plugin.KineticDurationMultiplier.Value);

            // Only methods patched under the plugin's own GUID are counted.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid))
                .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            Assert.Equal(23, patched.Count);
            Assert.Contains("HealthComponent.ClearAllExtraHealthAuthority", patched);
            Assert.Contains("RenneTo 1.0.1 loaded.", Host.Output.ToString());
        }
    }
}
