/*
 * Sets up one item whose tier follows a config switch. Init's order matters: CreateConfig must run
 * first, because Tier reads redTier.Value and redTier stays null until it is assigned, so reading
 * Tier earlier throws. The language text and the item come next, then Hooks.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;
using System;
using UnityEngine;

namespace SolreFen.Content
{
    /// <summary>
    /// Its tier comes from the redTier setting, which Plugin also reads to decide whether the
    /// Eternal Icicle recipe is added.
    /// </summary>
    public class FreezeTome : ItemBase<FreezeTome>
    {
        public static ConfigEntry<bool> redTier;

        public override String ItemName => "Freeze Tome";

        public override String ItemInternalName => "FreezeTome";

        public override String ItemLangTokenName => "FREEZE_TOME";

        public override String ItemPickupDesc => "";

        public override String ItemFullDescription => "";

        public override String ItemLore => "";

        /// <summary>
        /// The default, false, gives Tier2 (green); true gives Tier3 (red).
        /// </summary>
        public override ItemTier Tier => redTier.Value ? ItemTier.Tier3 : ItemTier.Tier2;

        public override GameObject ItemModel => null;

        public override Sprite ItemIcon => null;

        public override void Init(ConfigFile config)
        {
            CreateConfig(config);
            CreateLang();
            CreateItem();
            Hooks();
        }

        private void CreateConfig(ConfigFile config)
        {
            redTier = Modules.Config.BindAndOptions("Item: FreezeTome", "Red Tier", false, "Makes this a red item instead of a green one", true);
        }

        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            return new ItemDisplayRuleDict(Array.Empty<ItemDisplayRule>());
        }

        public override void Hooks()
        {
        }
    }
}
