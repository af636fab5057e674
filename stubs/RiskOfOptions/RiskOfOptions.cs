// Stand-in for the options-menu plug-in: keeps the options it is given, with their kind, range and
// restart flag, and the mod's icon and description.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        /// <summary>Without the plug-in installed its assembly is missing, so the first use fails.</summary>
        static ModSettingsManager()
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions"))
                throw new System.IO.FileNotFoundException("Could not load the options plug-in: it is not installed");
        }
        public static readonly List<BaseOption> options = new();
        public static Sprite icon;
        public static string description;
        /// <summary>
        /// Only appends the option to this list, so no menu entry is built; the real plug-in shows
        /// each added option in its in-game settings menu.
        /// </summary>
        public static void AddOption(BaseOption option) => options.Add(option);
        public static void SetModIcon(Sprite sprite) => icon = sprite;
        public static void SetModDescription(string text) => description = text;
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig { public bool restartRequired; }
    public class SliderConfig : BaseOptionConfig { public float min = 0f, max = 100f; public string formatString = "{0:0}"; }
    public class IntSliderConfig : BaseOptionConfig { public int min = 0, max = 100; public string formatString = "{0}"; }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public ConfigEntryBase Entry { get; protected set; }
        public BaseOptionConfig Config { get; protected set; }
        public abstract string Kind { get; }
        public override string ToString()
        {
            string range = Config is SliderConfig s ? $" {s.min}..{s.max}" : Config is IntSliderConfig i ? $" {i.min}..{i.max}" : "";
            return $"{Kind}{range}: [{Entry.Definition.Section}] {Entry.Definition.Key}{(Config.restartRequired ? " (restart required)" : "")}";
        }
    }
    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> entry, bool restartRequired) { Entry = entry; Config = new BaseOptionConfig { restartRequired = restartRequired }; }
        public override string Kind => "checkbox";
    }
    public class SliderOption : BaseOption
    {
        public SliderOption(ConfigEntry<float> entry, SliderConfig config) { Entry = entry; Config = config; }
        public override string Kind => "slider";
    }
    public class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> entry, bool restartRequired) : this(entry, new IntSliderConfig { restartRequired = restartRequired }) { }
        public IntSliderOption(ConfigEntry<int> entry, IntSliderConfig config) { Entry = entry; Config = config; }
        public override string Kind => "int slider";
    }
    public class StringInputFieldOption : BaseOption
    {
        public StringInputFieldOption(ConfigEntry<string> entry, bool restartRequired) { Entry = entry; Config = new BaseOptionConfig { restartRequired = restartRequired }; }
        public override string Kind => "text";
    }
    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> entry, bool restartRequired) { Entry = entry; Config = new BaseOptionConfig { restartRequired = restartRequired }; }
        public override string Kind => "key bind";
    }
}
