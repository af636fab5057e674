/*
 * Provides the base for custom items. Each item subclass describes itself through abstract
 * properties and owns a per-type singleton. From a subclass's Init, CreateLang registers text
 * under ROB_ITEM_ tokens and CreateItem builds an ItemDef with the same token names, then hands it
 * to ItemAPI. CreateItem also fills Plugin.BlacklistedFromPrinter, which the BlacklistFromPrinter
 * IL patch later reads. RegisterVoidPairings walks Plugin.instance.Items to link void items to the
 * items they corrupt. The GetCount helpers report stack counts and return 0 when the body, master
 * or inventory is missing.
 */
using BepInEx.Configuration;
using EntityStates;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using SolreFen.Modules;
using RoR2;
using RoR2.Items;
using RoR2.Orbs;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace SolreFen.Content
{
    /// <summary>
    /// T names the concrete subclass itself, so each item class gets its own static instance slot.
    /// </summary>
    public abstract class ItemBase<T> : ItemBase where T : ItemBase<T>
    {
        public static T instance { get; private set; }

        /// <summary>
        /// Whether ValidateItem found the item enabled; false before that and for disabled items.
        /// </summary>
        public static bool enabled => instance != null && Plugin.ItemStatusDictionary.TryGetValue(instance, out bool status) && status;

        public ItemBase()
        {
            // Constructing the same T a second time throws, so instance stays bound to the first
            // object built.
            if (instance != null) throw new InvalidOperationException("Singleton class \"" + typeof(T).Name + "\" inheriting ItemBase was instantiated twice");
            instance = this as T;
        }
    }

    public abstract class ItemBase
    {
        public ItemDef ItemDef;

        public virtual ItemTag[] ItemTags { get; set; } = new ItemTag[] { };

        /// <summary>
        /// RegisterVoidPairings compares this value with other items' ItemLangTokenName. Null or
        /// empty means no pairing.
        /// </summary>
        public virtual string CorruptsItem { get; set; } = null;
        public virtual UnlockableDef ItemUnlockableDef { get; set; } = null;

        public virtual bool CanRemove => true;
        public virtual bool AIBlacklisted { get; set; } = false;
        public virtual bool PrinterBlacklisted { get; set; } = false;
        public virtual bool RequireUnlock { get; set; } = true;

        public abstract string ItemName { get; }
        public abstract string ItemInternalName { get; }
        public abstract string ItemLangTokenName { get; }

        public abstract string ItemPickupDesc { get; }
        public abstract string ItemFullDescription { get; }
        public abstract string ItemLore { get; }

        public abstract ItemTier Tier { get; }

        public abstract GameObject ItemModel { get; }
        public abstract Sprite ItemIcon { get; }

        public abstract void Init(ConfigFile config);

        public abstract ItemDisplayRuleDict CreateItemDisplayRules();

        public abstract void Hooks();

        /// <summary>
        /// Default does nothing. Subclasses may override it to attach per-stack behaviour.
        /// </summary>
        public virtual void AddBehavior(ref CharacterBody body, int stack) { }

        /// <summary>
        /// The token strings here must match the ones CreateItem writes into the ItemDef, or the
        /// item shows raw tokens.
        /// </summary>
        protected void CreateLang()
        {
            LanguageAPI.Add("ROB_ITEM_" + ItemLangTokenName + "_NAME", ItemName);
            LanguageAPI.Add("ROB_ITEM_" + ItemLangTokenName + "_PICKUP", ItemPickupDesc);
            LanguageAPI.Add("ROB_ITEM_" + ItemLangTokenName + "_DESCRIPTION", ItemFullDescription);
            LanguageAPI.Add("ROB_ITEM_" + ItemLangTokenName + "_LORE", ItemLore);
        }

        protected void CreateItem()
        {
            if (AIBlacklisted)
            {
                // Builds a new array with AIBlacklist appended instead of changing the existing
                // one.
                ItemTags = new List<ItemTag>(ItemTags) { ItemTag.AIBlacklist }.ToArray();
            }

            ItemDef = ScriptableObject.CreateInstance<ItemDef>();

            ItemDef.name = ItemInternalName;
            ItemDef.nameToken = "ROB_ITEM_" + ItemLangTokenName + "_NAME";
            ItemDef.pickupToken = "ROB_ITEM_" + ItemLangTokenName + "_PICKUP";
            ItemDef.descriptionToken = "ROB_ITEM_" + ItemLangTokenName + "_DESCRIPTION";
            ItemDef.loreToken = "ROB_ITEM_" + ItemLangTokenName + "_LORE";

            ItemDef.pickupModelPrefab = ItemModel;
            ItemDef.pickupIconSprite = ItemIcon;

            ItemDef.hidden = false;
            ItemDef.canRemove = CanRemove;
            ItemDef.deprecatedTier = Tier;
            ItemDef.requiredExpansion = null;

            // Only runs when a model exists, since an item may have no pickup model.
            if(ItemModel) RobAssets.ConvertAllRenderersToHopooShader(ItemModel);

            // An empty tag array leaves ItemDef.tags at its default.
            if (ItemTags.Length > 0)
            {
                ItemDef.tags = ItemTags;
            }

            if (PrinterBlacklisted)
            {
                Plugin.BlacklistedFromPrinter.Add(ItemDef);
            }

            if (ItemUnlockableDef)
            {
                ItemDef.unlockableDef = ItemUnlockableDef;
            }

            // CreateItemDisplayRules is called here, and its result goes to ItemAPI together with
            // the ItemDef.
            ItemAPI.Add(new CustomItem(ItemDef, CreateItemDisplayRules()));

            // CreateCraftableDef runs once Plugin raises onFinishScanning. The base version does
            // nothing.
            Plugin.onFinishScanning += CreateCraftableDef;
        }

        protected virtual void CreateCraftableDef()
        {

        }

        /// <summary>
        /// IL patch: finds the first switch, then the first ldarg and ldloc after it, and moves
        /// before the next call. It injects a delegate that takes the ldarg value as a
        /// ShopTerminalBehavior and the ldloc value as the pickup list. The GotoNext calls throw if
        /// they find no match. If either TryGotoNext fails, nothing is emitted.
        /// </summary>
        public static void BlacklistFromPrinter(ILContext il)
        {
            ILCursor c = new ILCursor(il);
            int listIndex = -1;
            int thisIndex = -1;
            c.GotoNext(
                 x => x.MatchSwitch(out _)
                );
            var foundThis = c.TryGotoNext(
                 x => x.MatchLdarg(out thisIndex)
                );
            var foundList = c.TryGotoNext(
                 x => x.MatchLdloc(out listIndex)
                );
            c.GotoNext(MoveType.Before,
                 x => x.MatchCall(out _)
                );
            if (foundThis && foundList)
            {
                c.Emit(OpCodes.Ldarg, thisIndex);
                c.Emit(OpCodes.Ldloc, listIndex);

                c.EmitDelegate<Action<ShopTerminalBehavior, List<PickupIndex>>>((shopTerminalBehavior, list) =>
                {
                    // Filtering applies only to terminals whose GameObject name contains
                    // "Duplicator".
                    if (shopTerminalBehavior && shopTerminalBehavior.gameObject.name.Contains("Duplicator"))
                    {
                        // Maps each PickupIndex to its ItemDef through the pickup's itemIndex, and
                        // drops any entry found in the printer blacklist.
                        list.RemoveAll(x => Plugin.BlacklistedFromPrinter.Contains(ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(x).itemIndex)));
                    }
                });
            }
        }

        /// <summary>
        /// Hooked on ContagiousItemManager.Init. Each enabled item whose CorruptsItem names another
        /// enabled item's ItemLangTokenName becomes the void form of that item.
        /// </summary>
        public static void RegisterVoidPairings(On.RoR2.Items.ContagiousItemManager.orig_Init orig)
        {
            foreach (ItemBase item in Plugin.instance.Items)
            {
                if (string.IsNullOrEmpty(item.CorruptsItem)) continue;
                // The first item whose token equals CorruptsItem is used. No match skips this
                // item.
                ItemBase corrupted = Plugin.instance.Items.FirstOrDefault(x => x.ItemLangTokenName == item.CorruptsItem);
                if (corrupted == null) continue;
                // itemDef1 is the corrupted item and itemDef2 is the item doing the corrupting.
                ItemDef.Pair pair = new ItemDef.Pair { itemDef1 = corrupted.ItemDef, itemDef2 = item.ItemDef };
                ItemCatalog.itemRelationships.TryGetValue(DLC1Content.ItemRelationshipTypes.ContagiousItem, out ItemDef.Pair[] pairs);
                // Rebuilds the ContagiousItem array with the pair appended, starting from an empty
                // array if the catalog had no entry.
                ItemCatalog.itemRelationships[DLC1Content.ItemRelationshipTypes.ContagiousItem] = (pairs ?? new ItemDef.Pair[0]).Append(pair).ToArray();
            }
            // The original Init runs only after every pair has been added, so it sees them.
            orig();
        }

        public int GetCount(CharacterBody body)
        {
            if (!body || !body.inventory) 
            {
                return 0;
            }

            return body.inventory.GetItemCount(ItemDef);
        }

        public int GetCount(CharacterMaster master)
        {
            if (!master || !master.inventory)
            {
                return 0;
            }

            return master.inventory.GetItemCount(ItemDef);
        }

        /// <summary>
        /// Same null handling as GetCount, but for any given ItemDef rather than this item's.
        /// </summary>
        public int GetCountSpecific(CharacterBody body, ItemDef itemDef)
        {
            if (!body || !body.inventory)
            {
                return 0;
            }

            return body.inventory.GetItemCount(itemDef);
        }
    }
}
