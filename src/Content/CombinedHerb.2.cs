using BepInEx.Configuration;
using R2API;
using RoR2;
using UnityEngine;
using SolreFen.Modules;

namespace SolreFen.Content
{
    /// <summary>
    /// Item with no tier and no world model; beyond its icon and language strings it adds no
    /// behaviour.
    /// </summary>
    public class CombinedHerb : ItemBase<CombinedHerb>
    {
        public static GameObject ItemBodyModelPrefab;

        //Name of the item
        public override string ItemName => "Combined Herb";
        //Internal name naming scheme, as if someone was naming a token
        public override string ItemInternalName => "CombinedHerb";

        public override string ItemLangTokenName => "HERB_COMBINED";
        /// <summary>
        /// Empty pickup, description and lore strings are still passed to CreateLang, so its tokens
        /// register with no text.
        /// </summary>
        public override string ItemPickupDesc => $"";
        public override string ItemFullDescription => $"";
        public override string ItemLore => $"";

        //The tier your item will have
        public override ItemTier Tier => ItemTier.NoTier;

        //The internal name of the item this one corrupts
        public override string CorruptsItem => "";

        //The model to be displayed while the Item is dropped in the world
        public override GameObject ItemModel => null;

        public override Sprite ItemIcon => Modules.RobAssets.mainAssetBundle.LoadAsset<Sprite>("texCombinedHerbIcon");

        public override void Init(ConfigFile config)
        {
            CreateConfig(config);
            CreateLang();
            CreateItem();
            Hooks();
        }

        private void CreateConfig(ConfigFile config)
        {

        }

        /// <summary>
        /// Returning null gives no per-body display rules, so the item never shows on any character
        /// model.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            return null;
        }

        public override void Hooks()
        {

        }
    }
}
