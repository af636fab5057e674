// Stand-in for the game's shop terminals (duplicators pick from the drop list of their tier; an
// IL hook's manipulators run over the real IL of GenerateNewPickupServer), void item
// corruption, and item behaviours that follow an item's count.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod.Cil;
using UnityEngine;

namespace RoR2
{
    public class ShopTerminalBehavior : MonoBehaviour
    {
        public ItemTier itemTier;
        public PickupIndex pickupIndex { get; private set; } = PickupIndex.none;
        public bool hidden;
        internal static Action<ShopTerminalBehavior, bool> patched;

        /// <summary>The items of a tier that a terminal may offer.</summary>
        public static List<PickupIndex> DropList(ItemTier tier) =>
            PickupCatalog.pickupDefs.Where(p => p.itemIndex != ItemIndex.None && p.itemTier == tier && !ItemCatalog.GetItemDef(p.itemIndex).hidden).Select(p => p.pickupIndex).ToList();

        public void GenerateNewPickupServer(bool newHidden)
        {
            if (IL.RoR2.ShopTerminalBehavior.generateNewPickupServer_bool.Count == 0) { GenerateNewPickupServer_Original(newHidden); return; }
            patched ??= ILPatcher.Patch<Action<ShopTerminalBehavior, bool>>(typeof(ShopTerminalBehavior).GetMethod(nameof(GenerateNewPickupServer_Original), BindingFlags.Instance | BindingFlags.NonPublic), IL.RoR2.ShopTerminalBehavior.generateNewPickupServer_bool);
            patched(this, newHidden);
        }

        void GenerateNewPickupServer_Original(bool newHidden)
        {
            List<PickupIndex> list;
            switch (itemTier)
            {
                case ItemTier.Tier1: list = DropList(ItemTier.Tier1); break;
                case ItemTier.Tier2: list = DropList(ItemTier.Tier2); break;
                case ItemTier.Tier3: list = DropList(ItemTier.Tier3); break;
                case ItemTier.Lunar: list = DropList(ItemTier.Lunar); break;
                case ItemTier.Boss: list = DropList(ItemTier.Boss); break;
                default: list = new List<PickupIndex>(); break;
            }
            PickupIndex chosen = PickFrom(list);
            SetPickupIndex(chosen, newHidden);
        }

        /// <summary>
        /// This stub draws the pick with UnityEngine.Random from the tier's whole list, unlike the
        /// game, which draws from the run's available drop lists with the run's own random
        /// generator.
        /// </summary>
        PickupIndex PickFrom(List<PickupIndex> list) => list.Count == 0 ? PickupIndex.none : list[UnityEngine.Random.Range(0, list.Count)];

        public void SetPickupIndex(PickupIndex newPickupIndex, bool newHidden = false)
        {
            pickupIndex = newPickupIndex;
            hidden = newHidden;
        }
    }
}

namespace RoR2.Items
{
    public static class ContagiousItemManager
    {
        static ItemDef.Pair[] pairs = Array.Empty<ItemDef.Pair>();

        public static void Init()
        {
            On.RoR2.Items.ContagiousItemManager.orig_Init orig = Init_Original;
            foreach (var h in On.RoR2.Items.ContagiousItemManager.init) { var inner = orig; orig = () => h(inner); }
            orig();
        }

        static void Init_Original()
        {
            pairs = ItemCatalog.itemRelationships.TryGetValue(DLC1Content.ItemRelationshipTypes.ContagiousItem, out var p) ? p : Array.Empty<ItemDef.Pair>();
            Inventory.onInventoryChangedGlobal -= Convert;
            Inventory.onInventoryChangedGlobal += Convert;
        }

        /// <summary>A void item takes all of the item it corrupts.</summary>
        static void Convert(Inventory inventory)
        {
            foreach (var pair in pairs)
            {
                if (inventory.GetItemCountPermanent(pair.itemDef2) <= 0) continue;
                int count = inventory.GetItemCountPermanent(pair.itemDef1);
                if (count <= 0) continue;
                inventory.RemoveItemPermanent(pair.itemDef1, count);
                inventory.GiveItemPermanent(pair.itemDef2, count);
                var master = inventory.GetComponent<CharacterMaster>();
                if (master) CharacterMasterNotificationQueue.SendTransformNotification(master, pair.itemDef1.itemIndex, pair.itemDef2.itemIndex, CharacterMasterNotificationQueue.TransformationType.ContagiousVoid);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ItemDefAssociationAttribute : Attribute
    {
        public bool useOnServer = true, useOnClient = true;
    }

    /// <summary>A behaviour that a body has while its inventory holds the associated item.</summary>
    public abstract class BaseItemBodyBehavior : MonoBehaviour
    {
        public CharacterBody body;
        public int stack;
        static CharacterBody earlyAssignmentBody;
        static List<(Type type, MethodInfo getDef)> associations;
        protected void Awake() => body = earlyAssignmentBody;

        internal static void UpdateBodyItemBehaviorStacks(CharacterBody body)
        {
            associations ??= AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => t.IsSubclassOf(typeof(BaseItemBodyBehavior)) && !t.IsAbstract)
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.GetCustomAttribute<ItemDefAssociationAttribute>() is { useOnServer: true }).Select(m => (t, m)))
                .ToList();
            foreach (var (type, getDef) in associations)
            {
                var def = (ItemDef)getDef.Invoke(null, null);
                int count = body.inventory && def ? body.inventory.GetItemCount(def) : 0;
                var b = (BaseItemBodyBehavior)body.GetComponent(type);
                if (count > 0 && !b)
                {
                    earlyAssignmentBody = body;
                    b = (BaseItemBodyBehavior)body.gameObject.AddComponent(type);
                    b.body = body; b.stack = count;
                }
                else if (count > 0) b.stack = count;
                else if (b) Destroy(b);
            }
        }
    }
}
