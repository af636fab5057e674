/*
 * Binds BepInEx config entries and, when the Risk of Options mod is loaded, mirrors each one as an
 * in-game settings control. Plugin.Awake must set myConfig before any bind call, because every
 * helper binds through it. Each BindAndOptions variant fills an empty description with the name,
 * appends suffixes, binds the entry, then hands it to a registration method chosen by entry type.
 * Those registration methods use Risk of Options types and are reached only after a rooInstalled
 * check, so nothing from that optional mod is touched when it is absent.
 */
using BepInEx.Configuration;
using R2API;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SolreFen.Modules
{
    internal static class Config
    {
        //Ancient Wisp Compat
        public static ConfigEntry<bool> enableAncientWispCompat;
        public static ConfigEntry<bool> enableStageOneAncientWispCompat;

        //Define the config file because I can't be arsed to pass it between all the item classes
        public static BepInEx.Configuration.ConfigFile myConfig;
        /// <summary>
        /// Sets the settings icon and description, then binds the two general toggles. Both toggles
        /// are restart-required, so their stored descriptions end with " (restart required)".
        /// </summary>
        public static void Init()
        {
            // The icon is loaded from RobAssets.mainAssetBundle, so RobAssets.PopulateAssets must have
            // run first.
            InitROO(RobAssets.mainAssetBundle.LoadAsset<Sprite>("texChipIcon"), "sup.");
            //General
            enableAncientWispCompat = BindAndOptions("01 - General", "Enable Ancient Wisp Compat", true, "If true, Legendary Spark will be boss tier and drop from Moffein's Ancient Wisp if that mod is installed. Otherwise it will be a standard red item.", true);
            enableStageOneAncientWispCompat = BindAndOptions("01 - General", "Enable Stage One Ancient Wisp Compat", true, "If true, Legendary Spark will be nerfed to drop only two bolts if StageOneAncientWisp is installed.", true);
        }
        /// <summary>
        /// Both arguments are only used when Risk of Options is loaded; otherwise this call does
        /// nothing.
        /// </summary>
        public static void InitROO(Sprite modSprite, string modDescription)
        {
            // Because the Risk of Options dependency is soft, we can't use its methods if it's not there.
            // All the methods that call Risk of Options have to be in a separate method.
            if (Plugin.rooInstalled) _InitROO(modSprite, modDescription);
        }
        public static void _InitROO(Sprite modSprite, string modDescription)
        {

            // Set icon in Settings
            ModSettingsManager.SetModIcon(modSprite);

            // Add description
            ModSettingsManager.SetModDescription(modDescription);
        }

        // This is a small boilerplate method that can bind a config, optionally add it to Risk of Options.

        public static ConfigEntry<T> BindAndOptions<T>(string section, string name, T defaultValue, string description = "", bool restartRequired = false)
        {
            // A null or empty description falls back to the entry name, so name "Enabled" with no
            // description is described as "Enabled".
            if (string.IsNullOrEmpty(description))
            {
                description = name;
            }
            // With restartRequired the text becomes, for example, "Enabled (restart required)",
            // and the same flag is also given to the settings control.
            if (restartRequired) description += " (restart required)";
            
            // Once the config file holds a saved value for this section and key, that value is
            // used and defaultValue only applies to a fresh entry.
            var ret = myConfig.Bind<T>(section, name, defaultValue, description);
            // TryRegisterOption picks a control by the entry's type. Entries of any type other
            // than float, int, bool, string or KeyboardShortcut are still bound but get no
            // settings control.
            if (Plugin.rooInstalled) TryRegisterOption(ret, restartRequired);

            return ret;
        }
        // This one allows for non-nullable sliders

        public static ConfigEntry<float> BindAndOptionsSlider(string section, string name, float defaultValue, string description = "", float min = 0f, float max = 20f, bool restartRequired = false)
        {
            if (string.IsNullOrEmpty(description))
            {
                description = name;
            }
            // The default is written into the description text. For example, default 2.5 with
            // restartRequired gives "... (Default: 2.5) (restart required)".
            description += " (Default: " + defaultValue.ToString() + ")";
            if (restartRequired) description += " (restart required)";

            var ret = myConfig.Bind<float>(section, name, defaultValue, description);
            // Unlike the generic BindAndOptions path, which fixes float sliders to 0 to 20, this
            // passes the caller's min and max to the slider.
            if (Plugin.rooInstalled) TryRegisterOptionSlider(ret, min, max, restartRequired);

            return ret;
        }
        /// <summary>
        /// This follows the same steps as the float overload but produces an integer slider bounded
        /// by min and max, which default to 0 and 20.
        /// </summary>
        public static ConfigEntry<int> BindAndOptionsSlider(string section, string name, int defaultValue, string description = "", int min = 0, int max = 20, bool restartRequired = false)
        {
            if (string.IsNullOrEmpty(description))
            {
                description = name;
            }
            description += " (Default: " + defaultValue.ToString() + ")";
            if (restartRequired) description += " (restart required)";

            var ret = myConfig.Bind<int>(section, name, defaultValue, description);
            if (Plugin.rooInstalled) TryRegisterOptionSlider(ret, min, max, restartRequired);

            return ret;
        }
        /// <summary>
        /// NoInlining keeps the Risk of Options types inside this method's own body, so they are
        /// only loaded when it actually runs. Callers run it only after rooInstalled is true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static void TryRegisterOption<T>(ConfigEntry<T> entry, bool restartRequired)
        {
            // The type checks are independent ifs, but T is fixed for a given entry, so at most
            // one branch matches and at most one control is added per call.
            if (entry is ConfigEntry<float>)
            {
                var floatEntry = entry as ConfigEntry<float>;
                var sliderConfig = new SliderConfig()
                {
                    min = 0f,
                    max = 20f,
                    formatString = "{0:0.00}",
                    restartRequired = restartRequired
                };
                ModSettingsManager.AddOption(new SliderOption(floatEntry, sliderConfig));
            }
            if (entry is ConfigEntry<int>)
            {
                ModSettingsManager.AddOption(new IntSliderOption(entry as ConfigEntry<int>, restartRequired));
            }
            if (entry is ConfigEntry<bool>)
            {
                ModSettingsManager.AddOption(new CheckBoxOption(entry as ConfigEntry<bool>, restartRequired));
            }
            if (entry is ConfigEntry<string>)
            {
                ModSettingsManager.AddOption(new StringInputFieldOption(entry as ConfigEntry<string>, restartRequired));
            }
            if (entry is ConfigEntry<KeyboardShortcut>)
            {
                ModSettingsManager.AddOption(new KeyBindOption(entry as ConfigEntry<KeyboardShortcut>, restartRequired));
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static void TryRegisterOptionSlider(ConfigEntry<int> entry, int min, int max, bool restartRequired)
        {
            var sliderConfig = new IntSliderConfig()
            {
                min = min,
                max = max,
                formatString = "{0:0.00}",
                restartRequired = restartRequired
            };
            ModSettingsManager.AddOption(new IntSliderOption(entry, sliderConfig));
        }
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static void TryRegisterOptionSlider(ConfigEntry<float> entry, float min, float max, bool restartRequired)
        {
            var sliderConfig = new SliderConfig()
            {
                min = min,
                max = max,
                formatString = "{0:0.00}",
                restartRequired = restartRequired
            };
            ModSettingsManager.AddOption(new SliderOption(entry, sliderConfig));
        }
        /// <summary>
        /// Binds the per-item Enabled toggle, which defaults to true and needs a restart.
        /// ValidateItem passes "Item: &lt;internal name&gt;" as the section, so each item gets its
        /// own section.
        /// </summary>
        internal static ConfigEntry<bool> ItemEnableConfig(string itemName)
        {
            return BindAndOptions(itemName, "Enabled", true, "Set to false to disable this item and all its functionality", true);
        }
    }
}
