/*
 * Loads the mod. Awake first points the config module at this plugin's config file, then populates
 * assets and binds the general settings, in that order, because binding needs the file and Init
 * needs the asset bundle. It finds every concrete ItemBase subclass in the assembly by reflection,
 * creates each one, and initializes only those its config enables. It then adds two crafting
 * recipes from base-game items, hooks printer pickup generation and void item pairing, raises
 * onFinishScanning, and registers the content pack provider.
 */
using SolreFen.Content;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace SolreFen
{
    /// <summary>
    /// Soft dependencies only affect load order when those mods are present. The installed
    /// properties below decide whether any integration code runs.
    /// </summary>
    [BepInEx.BepInDependency("com.rune580.riskofoptions", BepInEx.BepInDependency.DependencyFlags.SoftDependency)]
    [BepInEx.BepInDependency("com.Moffein.AncientWisp", BepInEx.BepInDependency.DependencyFlags.SoftDependency)]
    [BepInEx.BepInDependency("RiskOfBrainrot.StageOneAncientWisp", BepInEx.BepInDependency.DependencyFlags.SoftDependency)]
    [R2API.Utils.NetworkCompatibility(R2API.Utils.CompatibilityLevel.EveryoneMustHaveMod, R2API.Utils.VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInEx.BepInPlugin(MODUID, "SolreFen", "1.5.1")]
    [R2API.Utils.R2APISubmoduleDependency(nameof(R2API.PrefabAPI),
                                          nameof(R2API.LanguageAPI),
                                          nameof(R2API.SoundAPI),
                                          nameof(R2API.DirectorAPI),
                                          nameof(R2API.LoadoutAPI),
                                          nameof(R2API.UnlockableAPI),
                                          nameof(R2API.NetworkingAPI),
                                          nameof(R2API.RecalculateStatsAPI)
                                         )]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string MODUID = "com.ashgrove.SolreFen";

        /// <summary>
        /// Invoked in Awake after item setup, so only handlers subscribed before that point are
        /// called.
        /// </summary>
        public static System.Action onFinishScanning;

        /// <summary>
        /// Each access checks the loaded plugin list again, so the result reflects what the
        /// chainloader has recorded at that moment.
        /// </summary>
        public static bool           rooInstalled          => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions");
        public static bool           ancientWispInstalled  => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.Moffein.AncientWisp");
        public static bool           stageOneAncientWispInstalled => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("RiskOfBrainrot.StageOneAncientWisp");

        private void Awake()
        {
            Modules.Config.myConfig = Config;
            Modules.RobAssets.PopulateAssets();
            Modules.Config.Init();

            // Abstract classes are skipped. Each remaining subclass needs a parameterless
            // constructor for CreateInstance, and items are set up in the order GetTypes returns
            // them.
            var itemClasses = System.Reflection.Assembly.GetExecutingAssembly().GetTypes().Where(type => !type.IsAbstract && type.IsSubclassOf(typeof(SolreFen.Content.ItemBase)));
            foreach (var itemClass in itemClasses)
            {
                ItemBase item = (ItemBase)System.Activator.CreateInstance(itemClass);
                // ValidateItem binds the item's settings and records its status even for disabled
                // items, but only enabled items reach Init.
                if (ValidateItem(item, Items))
                {
                    item.Init(Config);
                }
            }

            // Each asset load blocks until it completes. If a def is missing, NewCraftableDef
            // returns null and that recipe is not added.
            Modules.Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/IncreaseHealing/IncreaseHealing.asset").WaitForCompletion(),
                                            Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/DeathMark/DeathMark.asset").WaitForCompletion(),
                                            Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/NovaOnHeal/NovaOnHeal.asset").WaitForCompletion(), 1);
            Modules.Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/NovaOnHeal/NovaOnHeal.asset").WaitForCompletion(),
                                            Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/TPHealingNova/TPHealingNova.asset").WaitForCompletion(),
                                            Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/IncreaseHealing/IncreaseHealing.asset").WaitForCompletion(), 1);

            // The handlers are static on ItemBase, so they are attached once here rather than once
            // per item.
            IL.RoR2.ShopTerminalBehavior.GenerateNewPickupServer_bool += ItemBase.BlacklistFromPrinter;
            On.RoR2.Items.ContagiousItemManager.Init += ItemBase.RegisterVoidPairings;

            onFinishScanning?.Invoke();

            new Modules.ContentPacks().Initialize();
        }

        /// <summary>
        /// Holds only the enabled items, as added by ValidateItem.
        /// </summary>
        public List<SolreFen.Content.ItemBase> Items = new();

        public static HashSet<RoR2.ItemDef> BlacklistedFromPrinter = new();

        /// <summary>
        /// Binds three settings under "Item: " plus the internal name, even for disabled items, so
        /// they still appear in the config. The AI and printer flags are applied only when the item
        /// is enabled. Dictionary.Add throws if the same item instance is validated twice.
        /// </summary>
        public bool ValidateItem(SolreFen.Content.ItemBase item, List<SolreFen.Content.ItemBase> itemList)
        {
            var enabled = Modules.Config.ItemEnableConfig($"Item: " + item.ItemInternalName).Value;
            var blacklistAI = Modules.Config.BindAndOptions($"Item: " + item.ItemInternalName, "Blacklist Item from AI Use?", false, "Should the AI not be able to obtain this item?").Value;
            var blacklistPrinter = Modules.Config.BindAndOptions($"Item: " + item.ItemInternalName, "Blacklist Item from Printers?", false, "Should the printers be able to print this item?").Value;
            ItemStatusDictionary.Add(item, enabled);

            if (enabled)
            {
                itemList.Add(item);
                if (blacklistAI)
                {
                    item.AIBlacklisted = true;
                }
                if (blacklistPrinter)
                {
                    item.PrinterBlacklisted = true;
                }
            }
            return enabled;
        }

        /// <summary>
        /// Created when the class is first used, but registered only when GenerateExpansionDef
        /// runs.
        /// </summary>
        public static RoR2.ExpansionManagement.ExpansionDef SolreFenExpansionDef = ScriptableObject.CreateInstance<RoR2.ExpansionManagement.ExpansionDef>();

        /// <summary>
        /// The tokens assigned to the definition must match the keys added to LanguageAPI. Both
        /// icons are left null.
        /// </summary>
        public void GenerateExpansionDef()
        {
            //These will pop up in game as the name and description of your expansion. 
            R2API.LanguageAPI.Add("SOLREFEN_EXPANSION_DEF_NAME", "SolreFen");
            R2API.LanguageAPI.Add("SOLREFEN_EXPANSION_DEF_DESCRIPTION", "A whole world of weird items, equipment, elites, and interactables await you.");

            //Pair up your information and icons here.
            SolreFenExpansionDef.descriptionToken = "SOLREFEN_EXPANSION_DEF_DESCRIPTION";
            SolreFenExpansionDef.nameToken = "SOLREFEN_EXPANSION_DEF_NAME";
            SolreFenExpansionDef.iconSprite = null;
            SolreFenExpansionDef.disabledIconSprite = null;

            //Finally, register your expansion with the game's content management!
            R2API.ContentAddition.AddExpansionDef(SolreFenExpansionDef);
        }

        /// <summary>
        /// Maps each validated item to whether its config had it enabled, including disabled items.
        /// </summary>
        public static Dictionary<SolreFen.Content.ItemBase, bool> ItemStatusDictionary = new();
    }
}
