/*
 * Serves as the BepInEx plugin entry point. Awake stores the config file, loads assets and binds
 * the general settings. It then finds every concrete ItemBase subclass by reflection, binds each
 * item's enable and blacklist settings, and initializes only the enabled items. Next it registers
 * crafting recipes, several of which need two mod items enabled, hooks printer pickup generation
 * and void item pairing, fires onFinishScanning, and starts the content pack provider.
 * ItemStatusDictionary records each item's enabled state before that item's Init runs.
 */
using BepInEx;
using R2API.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Items;
using RoR2.ExpansionManagement;
using R2API;
using R2API.Networking;
using SolreFen.Content;

namespace SolreFen
{
    /// <summary>
    /// Soft dependencies let the plugin load without these mods, while BepInEx loads them first
    /// when present. The rooInstalled, ancientWispInstalled and stageOneAncientWispInstalled checks
    /// rely on that.
    /// </summary>
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.Moffein.AncientWisp", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("RiskOfBrainrot.StageOneAncientWisp", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(MODUID, modName, version)]
    [R2APISubmoduleDependency(nameof(PrefabAPI), nameof(LanguageAPI), nameof(SoundAPI), nameof(DirectorAPI), nameof(LoadoutAPI), nameof(UnlockableAPI), nameof(NetworkingAPI), nameof(RecalculateStatsAPI))]
    public class Plugin : BaseUnityPlugin
    {
        public const string MODUID = "com.rob.SolreFen";
        public const string modName = "SolreFen";
        public const string version = "1.7.3";
        public static Plugin instance;
        public static Action onFinishScanning;
        /// <summary>
        /// These are evaluated on each access against the chainloader's table of loaded plugins,
        /// not cached once.
        /// </summary>
        public static bool rooInstalled => Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions");
        public static bool ancientWispInstalled => Chainloader.PluginInfos.ContainsKey("com.Moffein.AncientWisp");
        public static bool stageOneAncientWispInstalled => Chainloader.PluginInfos.ContainsKey("RiskOfBrainrot.StageOneAncientWisp");

        /// <summary>
        /// Only items that pass ValidateItem are added, so this list holds enabled items only, in
        /// the order reflection returned their types.
        /// </summary>
        public List<ItemBase> Items = new List<ItemBase>();
        // Our mod's list of the item defs that should not be taken by ScrapperBlacklisted printers
        public static HashSet<ItemDef> BlacklistedFromPrinter = new HashSet<ItemDef>();

        /// <summary>
        /// Created when the class is first initialized. It only gets its name, description and
        /// registration inside GenerateExpansionDef.
        /// </summary>
        public static ExpansionDef SolreFenExpansionDef = UnityEngine.ScriptableObject.CreateInstance<ExpansionDef>();

        /// <summary>
        /// Keyed by item instance and filled for every discovered item, including disabled ones,
        /// with that item's Enabled setting.
        /// </summary>
        public static Dictionary<ItemBase, bool> ItemStatusDictionary = new Dictionary<ItemBase, bool>();

        private void Awake()
        {
            // Set first so that code reached later in Awake can reach the plugin through the
            // static field.
            instance = this;

            // Config needs to be done first. That out of the way, we can assign our actual config variable
            Modules.Config.myConfig = Config;

            // This must run before Config.Init, which loads the settings icon from
            // RobAssets.mainAssetBundle.
            Modules.RobAssets.PopulateAssets();
            // Depends on myConfig and on the asset bundle loaded just above.
            Modules.Config.Init();

            // Fill the List of ItemBase stuff
            IEnumerable<Type> itemTypes = Assembly.GetExecutingAssembly().GetTypes().Where(type => !type.IsAbstract && type.IsSubclassOf(typeof(ItemBase)));

            // For each type, Activator creates an instance through its parameterless constructor
            // and throws if the type has none. ValidateItem then binds its settings, and Init runs
            // only when the item is enabled. Disabled items still get their config entries, so a
            // user can turn them back on in the file.
            foreach (Type itemType in itemTypes)
            {
                ItemBase item = (ItemBase)Activator.CreateInstance(itemType);
                //ALL THE CONFIGS ARE BOUND AT THIS STEP
                if (ValidateItem(item, this.Items))
                {
                    // base.Config is the same ConfigFile stored in myConfig, so item settings land
                    // in the same file as the general ones.
                    item.Init(base.Config);
                }
            }

            // Vanilla-only recipes load their ItemDefs through Addressables with
            // WaitForCompletion, which blocks Awake until each asset is ready. Each call hands
            // three defs and a number to Helpers.NewCraftableDef in this fixed order.
            Modules.Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/IncreaseHealing/IncreaseHealing.asset").WaitForCompletion(),
                                  Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/DeathMark/DeathMark.asset").WaitForCompletion(),
                                  Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/NovaOnHeal/NovaOnHeal.asset").WaitForCompletion(),
                                  1);
            Modules.Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/NovaOnHeal/NovaOnHeal.asset").WaitForCompletion(),
                                  Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/TPHealingNova/TPHealingNova.asset").WaitForCompletion(),
                                  Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/IncreaseHealing/IncreaseHealing.asset").WaitForCompletion(),
                                  1);

            // Recipes that use mod items are registered only when every mod item involved is
            // enabled, because disabled items skipped Init in the loop above.
            if (Content.GoldenApple.enabled && Content.PerfectApple.enabled)
            {
                Modules.Helpers.NewCraftableDef(Content.PerfectApple.instance.ItemDef,
                                            Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/TitanGoldDuringTP/TitanGoldDuringTP.asset").WaitForCompletion(),
                                            Content.GoldenApple.instance.ItemDef,
                                            1);
            }
            if (Content.GoldenApple.enabled && Content.DragonGem.enabled) // golden gem
            {
                Modules.Helpers.NewCraftableDef(Content.DragonGem.instance.ItemDef,
                                            Content.GoldenApple.instance.ItemDef,
                                            Addressables.LoadAssetAsync<EquipmentDef>("RoR2/DLC2/Elites/EliteAurelionite/EliteAurelioniteEquipment.asset").WaitForCompletion(),
                                            1);
            }
            if (Content.TNTBundle.enabled && Content.DragonGem.enabled) // draconic bomb
            {
                Modules.Helpers.NewCraftableDef(Content.DragonGem.instance.ItemDef,
                                            Content.TNTBundle.instance.ItemDef,
                                            Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteFire/EliteFireEquipment.asset").WaitForCompletion(),
                                            1);
            }
            if (Content.Trident.enabled && Content.DragonGem.enabled) // Draconic Zap
            {
                Modules.Helpers.NewCraftableDef(Content.DragonGem.instance.ItemDef,
                                            Content.Trident.instance.ItemDef,
                                            Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteLightning/EliteLightningEquipment.asset").WaitForCompletion(),
                                            1);
            }
            if (Content.WispFlask.enabled && Content.DragonGem.enabled) // Wisp Armor
            {
                Modules.Helpers.NewCraftableDef(Content.DragonGem.instance.ItemDef,
                                            Content.WispFlask.instance.ItemDef,
                                            Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteLightning/EliteLightningEquipment.asset").WaitForCompletion(),
                                            1);
            }
            // This also requires FreezeTome's redTier setting, so the recipe exists only when that
            // item is configured as red tier.
            if (Content.FreezeTome.enabled && Content.DragonGem.enabled && Content.FreezeTome.redTier.Value) // Eternal Icicle
            {
                Modules.Helpers.NewCraftableDef(Content.DragonGem.instance.ItemDef,
                                            Content.FreezeTome.instance.ItemDef,
                                            Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteIce/EliteIceEquipment.asset").WaitForCompletion(),
                                            1);
            }
            // First Aid Sprays
            if (Content.GreenHerb.enabled && Content.FirstAidSpray.enabled)
            {
                // Each herb gets two recipes with First Aid Spray, one using the Armor Plate def
                // and one using the Medkit def.
                Modules.Helpers.NewCraftableDef(Content.GreenHerb.instance.ItemDef,
                                        Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ArmorPlate/ArmorPlate.asset").WaitForCompletion(),
                                        Content.FirstAidSpray.instance.ItemDef,
                                        1);
                Modules.Helpers.NewCraftableDef(Content.GreenHerb.instance.ItemDef,
                                        Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Medkit/Medkit.asset").WaitForCompletion(),
                                        Content.FirstAidSpray.instance.ItemDef,
                                        1);
            }
            if (Content.RedHerb.enabled && Content.FirstAidSpray.enabled)
            {
                Modules.Helpers.NewCraftableDef(Content.RedHerb.instance.ItemDef,
                                        Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ArmorPlate/ArmorPlate.asset").WaitForCompletion(),
                                        Content.FirstAidSpray.instance.ItemDef,
                                        1);
                Modules.Helpers.NewCraftableDef(Content.RedHerb.instance.ItemDef,
                                        Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Medkit/Medkit.asset").WaitForCompletion(),
                                        Content.FirstAidSpray.instance.ItemDef,
                                        1);
            }
            // FriendScarf is paired with each enabled food item. Unlike the recipes above, these
            // calls list FriendScarf in both later slots and pass 2 instead of 1.
            if (Content.FriendScarf.enabled)
            {
                if (Content.FreshMeat.enabled)
                {
                    Modules.Helpers.NewCraftableDef(Content.FreshMeat.instance.ItemDef,
                                                Content.FriendScarf.instance.ItemDef,
                                                Content.FriendScarf.instance.ItemDef,
                                                2);
                }
                if (Content.GreenHerb.enabled)
                {
                    Modules.Helpers.NewCraftableDef(Content.GreenHerb.instance.ItemDef,
                                                Content.FriendScarf.instance.ItemDef,
                                                Content.FriendScarf.instance.ItemDef,
                                                2);
                }
                if (Content.RedHerb.enabled)
                {
                    Modules.Helpers.NewCraftableDef(Content.RedHerb.instance.ItemDef,
                                                Content.FriendScarf.instance.ItemDef,
                                                Content.FriendScarf.instance.ItemDef,
                                                2);
                }
                if (Content.AwesomePie.enabled)
                {
                    Modules.Helpers.NewCraftableDef(Content.AwesomePie.instance.ItemDef,
                                                Content.FriendScarf.instance.ItemDef,
                                                Content.FriendScarf.instance.ItemDef,
                                                2);
                }
                if (Content.PerfectApple.enabled)
                {
                    Modules.Helpers.NewCraftableDef(Content.PerfectApple.instance.ItemDef,
                                                Content.FriendScarf.instance.ItemDef,
                                                Content.FriendScarf.instance.ItemDef,
                                                2);
                }
            }
            // Rewrites the IL of ShopTerminalBehavior.GenerateNewPickupServer(bool) through
            // ItemBase.BlacklistFromPrinter. Because the hook is static, it applies to every
            // printer once subscribed, after all items above have run Init.
            IL.RoR2.ShopTerminalBehavior.GenerateNewPickupServer_bool += Content.ItemBase.BlacklistFromPrinter;
            // Wraps ContagiousItemManager.Init with ItemBase.RegisterVoidPairings. That only runs
            // when the game itself calls Init, which is after this subscription.
            On.RoR2.Items.ContagiousItemManager.Init += Content.ItemBase.RegisterVoidPairings;

            // The null-conditional call does nothing when no handler is subscribed. Any handler
            // runs after the item loop and all recipe registrations.
            onFinishScanning?.Invoke();
            // Created last so its provider subscribes only after every recipe above is registered.
            // The instance is not stored, so the event subscription is the only reference to it.
            new Modules.ContentPacks().Initialize();
        }

        // Handle the whitelisting through the plugin since it has the config and log
        public bool ValidateItem(ItemBase item, List<ItemBase> itemList)
        {
            // For an internal name of "Foo", the section is "Item: Foo" with the keys "Enabled",
            // "Blacklist Item from AI Use?" and "Blacklist Item from Printers?".
            bool itemWhitelisted = Modules.Config.ItemEnableConfig($"Item: {item.ItemInternalName}").Value;
            bool itemAIBlacklisted = Modules.Config.BindAndOptions($"Item: {item.ItemInternalName}", "Blacklist Item from AI Use?", false, "Should the AI not be able to obtain this item?").Value;
            bool itemScrapperBlacklisted = Modules.Config.BindAndOptions($"Item: {item.ItemInternalName}", "Blacklist Item from Printers?", false, "Should the printers be able to print this item?").Value;
            ItemStatusDictionary.Add(item, itemWhitelisted);  //See ItemBase.Init - We need to know if an item is enabled BEFORE initializing it.
            
            // The blacklist settings are bound for disabled items too, but they are only applied
            // to enabled ones.
            if (itemWhitelisted)
            {
                // Add a new instance of the item class to the Items list
                itemList.Add(item);

                // Add the item def to the blacklisted list if applicable
                if (itemAIBlacklisted) { item.AIBlacklisted = true; }
                if (itemScrapperBlacklisted) { item.PrinterBlacklisted = true; }
            }
            return itemWhitelisted;
        }

        /// <summary>
        /// Adds English text for the name and description tokens, points the static ExpansionDef at
        /// those tokens, and registers it through ContentAddition.
        /// </summary>
        public void GenerateExpansionDef()
        {
            LanguageAPI.Add("SOLREFEN_EXPANSION_DEF_NAME", "SolreFen");
            LanguageAPI.Add("SOLREFEN_EXPANSION_DEF_DESCRIPTION", "A whole world of weird items, equipment, elites, and interactables await you.");

            SolreFenExpansionDef.descriptionToken = "SOLREFEN_EXPANSION_DEF_DESCRIPTION";
            SolreFenExpansionDef.nameToken = "SOLREFEN_EXPANSION_DEF_NAME";
            // Both the enabled and disabled expansion icons are left null.
            SolreFenExpansionDef.iconSprite = null;
            SolreFenExpansionDef.disabledIconSprite = null;

            ContentAddition.AddExpansionDef(SolreFenExpansionDef);
        }
    }
}
