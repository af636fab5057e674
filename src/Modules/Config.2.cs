/*
 * Binds the mod's settings to a BepInEx config file and, when Risk Of Options is installed, also
 * shows each setting in that mod's in-game menu. myConfig must be assigned before any bind call,
 * since every helper binds through it. Init then sets the menu icon and description and binds the
 * two general toggles. Each bind helper first adjusts the description text, then binds the entry.
 * It reaches Risk Of Options types only after an installed check, through small non-inlined
 * methods that choose the widget kind.
 */
using BepInEx.Configuration;
using RoR2;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SolreFen.Modules
{
    internal static class Config
    {
        /// <summary>
        /// Shared config file used by every bind helper. It stays null until Plugin.Awake assigns
        /// it, and Awake does so before calling Init.
        /// </summary>
        public static ConfigFile myConfig;
        //general
        public static ConfigEntry<bool> enableAncientWispCompat;
        public static ConfigEntry<bool> enableStageOneAncientWispCompat;

        public static void Init()
        {
            // The sprite is loaded from the asset bundle even when Risk Of Options is absent, so
            // RobAssets must already be populated at this point.
            InitROO(RobAssets.mainAssetBundle.LoadAsset<Sprite>("texChipIcon"), "sup.");

            enableAncientWispCompat = BindAndOptions("01 - General", "Enable Ancient Wisp Compat", true, "If true, Legendary Spark will be boss tier and drop from Kestrel's Ancient Wisp if that mod is installed. Otherwise it will be a standard red item.", true);
            enableStageOneAncientWispCompat = BindAndOptions("01 - General", "Enable Stage One Ancient Wisp Compat", true, "If true, Legendary Spark will be nerfed to drop only two bolts if StageOneAncientWisp is installed.", true);

        }

        public static void InitROO(Sprite modSprite, string modDescription)
        {
            // The Risk Of Options calls live in a separate method, so they are reached only when
            // that mod is installed.
            if (Plugin.rooInstalled) _InitROO(modSprite, modDescription);
        }

        public static void _InitROO(Sprite modSprite, string modDescription)
        {
            RiskOfOptions.ModSettingsManager.SetModIcon(modSprite);
            RiskOfOptions.ModSettingsManager.SetModDescription(modDescription);
        }

        /// <summary>
        /// An empty description falls back to the setting name, and restart-required settings get a
        /// suffix. For example, name "Enabled" with no description and restartRequired true gives
        /// "Enabled (restart required)".
        /// </summary>
        public static ConfigEntry<T> BindAndOptions<T>(string section, string name, T defaultValue, string description = "", bool restartRequired = false)
        {
            if (string.IsNullOrEmpty(description))
            {
                description = name;
            }
            if (restartRequired)
            {
                description += " (restart required)";
            }
            var entry = myConfig.Bind(section, name, defaultValue, description);
            if (Plugin.rooInstalled)
            {
                TryRegisterOption(entry, restartRequired);
            }

            return entry;
        }

        /// <summary>
        /// Appends the default before the restart suffix: default 2.5 with a restart gives "X
        /// (Default: 2.5) (restart required)". min and max go only to the menu slider, not to the
        /// config binding, so values edited in the file are not limited by them.
        /// </summary>
        public static ConfigEntry<float> BindAndOptionsSlider(string section, string name, float defaultValue, string description = "", float min = 0f, float max = 20f, bool restartRequired = false)
        {
            if (string.IsNullOrEmpty(description))
            {
                description = name;
            }
            description += $" (Default: {defaultValue})";
            if (restartRequired)
            {
                description += " (restart required)";
            }
            var entry = myConfig.Bind(section, name, defaultValue, description);
            if (Plugin.rooInstalled)
            {
                TryRegisterOptionSlider(entry, min, max, restartRequired);
            }
            return entry;

        }

        /// <summary>
        /// Integer counterpart of the float slider binder, with the same description suffixes and
        /// the same handling of min and max.
        /// </summary>
        public static ConfigEntry<int> BindAndOptionsSlider(string section, string name, int defaultValue, string description = "", int min = 0, int max = 20, bool restartRequired = false)
        {
            if (string.IsNullOrEmpty(description))
            {
                description = name;
            }
            description += $" (Default: {defaultValue})";
            if (restartRequired)
            {
                description += " (restart required)";
            }
            var entry = myConfig.Bind(section, name, defaultValue, description);
            if (Plugin.rooInstalled)
            {
                TryRegisterOptionSlider(entry, min, max, restartRequired);
            }
            return entry;

        }
        /// <summary>
        /// Picks the menu widget from the entry's runtime type. Float entries get a fixed 0 to 20
        /// slider with two decimals, whatever range the caller has in mind. An entry matching none
        /// of the five checks adds no option. NoInlining keeps the Risk Of Options types inside
        /// this method body, so they are resolved only when the method actually runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void TryRegisterOption<T>(ConfigEntry<T> entry, bool restartRequired)
        {
            if (entry is ConfigEntry<float>)
            {
                ConfigEntry<float> floatEntry = entry as ConfigEntry<float>;
                RiskOfOptions.OptionConfigs.SliderConfig sliderConfig = new RiskOfOptions.OptionConfigs.SliderConfig()
                { min = 0.0f, max = 20.0f, formatString = "{0:0.00}", restartRequired = restartRequired };
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.SliderOption(floatEntry, sliderConfig));
            }
            if (entry is ConfigEntry<int>)
            {
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(entry as ConfigEntry<int>, restartRequired));
            }
            if (entry is ConfigEntry<bool>)
            {
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(entry as ConfigEntry<bool>, restartRequired));
            }
            if (entry is ConfigEntry<string>)
            {
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.StringInputFieldOption(entry as ConfigEntry<string>, restartRequired));
            }
            if (entry is ConfigEntry<KeyboardShortcut>)
            {
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.KeyBindOption(entry as ConfigEntry<KeyboardShortcut>, restartRequired));
            }

        }

        /// <summary>
        /// Uses the caller's min and max. The format string is the same two-decimal one used for
        /// float sliders.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void TryRegisterOptionSlider(ConfigEntry<int> entry, int min, int max, bool restartRequired)
        {
            ConfigEntry<int> floatEntry = entry;
            RiskOfOptions.OptionConfigs.IntSliderConfig sliderConfig = new RiskOfOptions.OptionConfigs.IntSliderConfig()
            { min = min, max = max, formatString = "{0:0.00}", restartRequired = restartRequired };
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(floatEntry, sliderConfig));
        }

        /// <summary>
        /// Float slider with the caller's range, unlike the fixed 0 to 20 range used by
        /// TryRegisterOption.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void TryRegisterOptionSlider(ConfigEntry<float> entry, float min, float max, bool restartRequired)
        {
            ConfigEntry<float> floatEntry = entry;
            RiskOfOptions.OptionConfigs.SliderConfig sliderConfig = new RiskOfOptions.OptionConfigs.SliderConfig()
            { min = min, max = max, formatString = "{0:0.00}", restartRequired = restartRequired };
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.SliderOption(floatEntry, sliderConfig));
        }

        /// <summary>
        /// Per-item on/off switch, bound under the section name the caller passes. Because it is
        /// restart-required, its description gets the restart suffix.
        /// </summary>
        internal static ConfigEntry<bool> ItemEnableConfig(string itemName) => BindAndOptions(itemName, "Enabled", true, "Set to false to disable this item and all its functionality", restartRequired: true);

    }
}
