// Stand-in for the game's content system: defs (items, buffs, equipment, recipes, effects,
// sounds, expansions), content packs and their providers, the catalogs the game builds from them,
// pickups, and the language table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace RoR2
{
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, AssignedAtRuntime }
    public enum ItemTag { Any, Damage, Healing, Utility, OnKillEffect, EquipmentRelated, SprintRelated, WorldUnique, Scrap, AIBlacklist, BrotherBlacklist, HoldoutZoneRelated, OnStageBeginEffect, CannotCopy, CannotDuplicate, CannotSteal, InteractableRelated, ObliterationRelated, Count }
    public enum ItemIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public GameObject pickupModelPrefab;
        public Sprite pickupIconSprite;
        public bool hidden, canRemove = true;
        public ItemTier deprecatedTier;
        /// <summary>
        /// This reads only deprecatedTier. The game's ItemDef takes the tier from its tier def when
        /// one is set, and falls back to this field only when none is.
        /// </summary>
        public ItemTier tier => deprecatedTier;
        public ItemTag[] tags = Array.Empty<ItemTag>();
        public UnlockableDef unlockableDef;
        public ExpansionDef requiredExpansion;
        public struct Pair { public ItemDef itemDef1, itemDef2; }
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex { get; internal set; } = EquipmentIndex.None;
        public string nameToken;
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex { get; internal set; } = BuffIndex.None;
        public Color buffColor = Color.white;
        public bool canStack, isDebuff, isHidden, isCooldown;
        public Sprite iconSprite;
        public EliteDef eliteDef;
    }

    public class ItemRelationshipType : ScriptableObject { }
    public class EliteDef : ScriptableObject { public EquipmentDef eliteEquipmentDef; }
    public class UnlockableDef : ScriptableObject { }
    public class NetworkSoundEventDef : ScriptableObject { public string eventName; }

    public class EffectDef
    {
        public GameObject prefab;
        public EffectComponent prefabEffectComponent;
        public string prefabName;
        public EffectDef(GameObject prefab) { this.prefab = prefab; prefabName = prefab ? prefab.name : ""; prefabEffectComponent = prefab ? prefab.GetComponent<EffectComponent>() : null; }
        public EffectDef() { }
    }

    public class CraftableDef : ScriptableObject
    {
        public UnityEngine.Object pickup;
        public Recipe[] recipes;
    }
    public class Recipe
    {
        public int amountToDrop;
        public RecipeEntry[] ingredients;
    }
    public class RecipeEntry { public UnityEngine.Object pickup; }

    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public string childName;
        public Vector3 localPos, localAngles, localScale;
        public LimbFlags limbMask;
    }
    public enum ItemDisplayRuleType { ParentedPrefab, LimbMask }
    [Flags] public enum LimbFlags { None = 0 }

    public static class Language
    {
        public static readonly Dictionary<string, string> english = new();
        public static string GetString(string token) => token != null && english.TryGetValue(token, out var s) ? s : token;
    }

    public static class ItemCatalog
    {
        internal static ItemDef[] itemDefs = Array.Empty<ItemDef>();
        public static int itemCount => itemDefs.Length;
        public static ItemDef GetItemDef(ItemIndex i) => i >= 0 && (int)i < itemDefs.Length ? itemDefs[(int)i] : null;
        public static ItemIndex FindItemIndex(string name) => itemDefs.FirstOrDefault(d => d.name == name)?.itemIndex ?? ItemIndex.None;
        public static IEnumerable<ItemDef> allItemDefs => itemDefs;
        public static readonly Dictionary<ItemRelationshipType, ItemDef.Pair[]> itemRelationships = new();
    }

    public static class EquipmentCatalog
    {
        internal static EquipmentDef[] defs = Array.Empty<EquipmentDef>();
    }

    public static class BuffCatalog
    {
        internal static BuffDef[] buffDefs = Array.Empty<BuffDef>();
        public static int buffCount => buffDefs.Length;
        public static BuffDef GetBuffDef(BuffIndex i) => i >= 0 && (int)i < buffDefs.Length ? buffDefs[(int)i] : null;
    }

    public static class EffectCatalog
    {
        internal static EffectDef[] effectDefs = Array.Empty<EffectDef>();
    }

    public static class BodyCatalog
    {
        internal static GameObject[] bodyPrefabs = Array.Empty<GameObject>();
        public static GameObject FindBodyPrefab(string name) => bodyPrefabs.FirstOrDefault(b => b.name == name);
        public static GameObject FindBodyPrefab(GameObject bodyObject) => FindBodyPrefab(bodyObject.name.Replace("(Clone)", ""));
    }

    public static class MasterCatalog
    {
        internal static GameObject[] masterPrefabs = Array.Empty<GameObject>();
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;
        public PickupIndex(int value) => this.value = value;
        public static readonly PickupIndex none = new(-1);
        public bool isValid => value >= 0 && value < PickupCatalog.pickupDefs.Length;
        public bool Equals(PickupIndex o) => value == o.value;
        public override bool Equals(object o) => o is PickupIndex p && Equals(p);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public PickupDef pickupDef => PickupCatalog.GetPickupDef(this);
        public ItemIndex itemIndex => pickupDef?.itemIndex ?? ItemIndex.None;
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public ItemTier itemTier;
        public string nameToken;
        public string internalName;
    }

    public static class PickupCatalog
    {
        internal static PickupDef[] pickupDefs = Array.Empty<PickupDef>();
        public static PickupDef GetPickupDef(PickupIndex i) => i.isValid ? pickupDefs[i.value] : null;
        public static PickupIndex FindPickupIndex(ItemIndex i) => pickupDefs.FirstOrDefault(p => p.itemIndex == i && i != ItemIndex.None)?.pickupIndex ?? PickupIndex.none;
        public static PickupIndex FindPickupIndex(EquipmentIndex i) => pickupDefs.FirstOrDefault(p => p.equipmentIndex == i && i != EquipmentIndex.None)?.pickupIndex ?? PickupIndex.none;
        /// <summary>
        /// Pickups are built from items first, then equipment, each in catalog order, so an item's
        /// pickup index equals its item index. The game's pickup catalog also holds other kinds of
        /// pickup, such as artifacts and lunar coins.
        /// </summary>
        internal static void Build()
        {
            var list = new List<PickupDef>();
            foreach (var d in ItemCatalog.itemDefs) list.Add(new PickupDef { pickupIndex = new PickupIndex(list.Count), itemIndex = d.itemIndex, itemTier = d.tier, nameToken = d.nameToken, internalName = "ItemIndex." + d.name });
            foreach (var d in EquipmentCatalog.defs) list.Add(new PickupDef { pickupIndex = new PickupIndex(list.Count), equipmentIndex = d.equipmentIndex, itemTier = ItemTier.NoTier, nameToken = d.nameToken, internalName = "EquipmentIndex." + d.name });
            pickupDefs = list.ToArray();
        }
    }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject
    {
        public string nameToken, descriptionToken;
        public Sprite iconSprite, disabledIconSprite;
    }
}

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new();
        public void Add(T[] assets) => items.AddRange(assets);
        public int Length => items.Count;
        public T this[int i] => items[i];
        public T[] ToArray() => items.ToArray();
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier;
        public readonly NamedAssetCollection<ItemDef> itemDefs = new();
        public readonly NamedAssetCollection<EquipmentDef> equipmentDefs = new();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new();
        public readonly NamedAssetCollection<GameObject> projectilePrefabs = new();
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new();
        public readonly NamedAssetCollection<Type> entityStateTypes = new();
        public readonly NamedAssetCollection<ExpansionDef> expansionDefs = new();
        public readonly NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new();
        public readonly NamedAssetCollection<CraftableDef> craftableDefs = new();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.itemDefs.Add(src.itemDefs.ToArray()); dest.equipmentDefs.Add(src.equipmentDefs.ToArray());
            dest.buffDefs.Add(src.buffDefs.ToArray()); dest.effectDefs.Add(src.effectDefs.ToArray());
            dest.projectilePrefabs.Add(src.projectilePrefabs.ToArray()); dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray());
            dest.masterPrefabs.Add(src.masterPrefabs.ToArray()); dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
            dest.expansionDefs.Add(src.expansionDefs.ToArray()); dest.networkSoundEventDefs.Add(src.networkSoundEventDefs.ToArray());
            dest.craftableDefs.Add(src.craftableDefs.ToArray());
        }
    }

    public class ReadOnlyContentPack
    {
        readonly ContentPack pack;
        public ReadOnlyContentPack(ContentPack pack) => this.pack = pack;
        public string identifier => pack.identifier;
        public ContentPack src => pack;
    }

    public class LoadStaticContentAsyncArgs
    {
        public float progress;
        public void ReportProgress(float p) => progress = p;
    }
    public class GetContentPackAsyncArgs
    {
        public readonly ContentPack output = new();
        public float progress;
        public void ReportProgress(float p) => progress = p;
    }
    public class FinalizeAsyncArgs
    {
        public float progress;
        public void ReportProgress(float p) => progress = p;
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    internal class PackProvider : IContentPackProvider
    {
        readonly ContentPack pack;
        public PackProvider(ContentPack pack) => this.pack = pack;
        public string identifier => pack.identifier;
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { yield break; }
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); yield break; }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;
        public static event Action<ReadOnlyContentPack[]> onContentPacksAssigned;

        public static ReadOnlyContentPack[] allLoadedContentPacks { get; private set; } = Array.Empty<ReadOnlyContentPack>();

        /// <summary>
        /// Each enumerator is driven to its end at once on the calling thread, stepping into nested
        /// enumerators. The game's content manager spreads this loading over frames asynchronously.
        /// </summary>
        static void Run(IEnumerator e) { while (e.MoveNext()) if (e.Current is IEnumerator inner) Run(inner); }

        /// <summary>Collects the providers, runs their three steps, and builds the catalogs from the
        /// game's own pack and theirs.</summary>
        public static void LoadContent(ContentPack gamePack)
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            var packs = new List<ContentPack> { gamePack };
            foreach (var p in providers)
            {
                Run(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                var args = new GetContentPackAsyncArgs();
                Run(p.GenerateContentPackAsync(args));
                Run(p.FinalizeAsync(new FinalizeAsyncArgs()));
                packs.Add(args.output);
            }
            allLoadedContentPacks = packs.Select(p => new ReadOnlyContentPack(p)).ToArray();

            ItemCatalog.itemDefs = packs.SelectMany(p => p.itemDefs).Distinct().ToArray();
            for (int i = 0; i < ItemCatalog.itemDefs.Length; i++) ItemCatalog.itemDefs[i].itemIndex = (ItemIndex)i;
            EquipmentCatalog.defs = packs.SelectMany(p => p.equipmentDefs).Distinct().ToArray();
            for (int i = 0; i < EquipmentCatalog.defs.Length; i++) EquipmentCatalog.defs[i].equipmentIndex = (EquipmentIndex)i;
            BuffCatalog.buffDefs = packs.SelectMany(p => p.buffDefs).Distinct().ToArray();
            for (int i = 0; i < BuffCatalog.buffDefs.Length; i++) BuffCatalog.buffDefs[i].buffIndex = (BuffIndex)i;
            EffectCatalog.effectDefs = packs.SelectMany(p => p.effectDefs).ToArray();
            BodyCatalog.bodyPrefabs = packs.SelectMany(p => p.bodyPrefabs).Distinct().ToArray();
            MasterCatalog.masterPrefabs = packs.SelectMany(p => p.masterPrefabs).Distinct().ToArray();
            PickupCatalog.Build();
            onContentPacksAssigned?.Invoke(allLoadedContentPacks);
            Items.ContagiousItemManager.Init();
        }
    }

    public class AssetOrDirectReference<T> where T : UnityEngine.Object
    {
        public string address;
        public string _address;
        public T directRef;
        public T _directRef;
        public bool loadOnAssigned;
        public T WaitForCompletion() => directRef ? directRef : (address != null ? UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(address).WaitForCompletion() : null);
    }
}
