// Stand-in of the optional settings-menu mod com.rune580.riskofoptions: a plug-in under that GUID with the
// option types that RenneTo finds by name, and a ModSettingsManager keeping what is added.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.0")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin { }

    public static class ModSettingsManager
    {
        public static readonly List<BaseOption> options = new List<BaseOption>();
        public static string description;
        /// <summary>
        /// This stub only keeps the option in a list, while the real manager registers it under the
        /// calling mod and builds its menu entry.
        /// </summary>
        public static void AddOption(BaseOption option) { options.Add(option); }
        public static void SetModDescription(string description) { ModSettingsManager.description = description; }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class SliderConfig
    {
        public float min, max;
        public string FormatString = "{0}";
    }

    public class IntSliderConfig
    {
        public int min, max;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public ConfigEntryBase entry;
        protected BaseOption(ConfigEntryBase entry) { this.entry = entry; }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : base(configEntry) { }
    }

    public class SliderOption : BaseOption
    {
        public SliderConfig config;
        public SliderOption(ConfigEntry<float> configEntry, SliderConfig config) : base(configEntry) { this.config = config; }
    }

    public class IntSliderOption : BaseOption
    {
        public IntSliderConfig config;
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) : base(configEntry) { this.config = config; }
    }

    public class StringInputFieldOption : BaseOption
    {
        public StringInputFieldOption(ConfigEntry<string> configEntry) : base(configEntry) { }
    }
}
