// Stand-in for the R2API modding library: language tokens, prefab clones, custom items, content
// added to R2API's own content pack (which the game collects), display rules, and the plug-in
// attributes that only name submodules.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        /// <summary>
        /// Only the English table gets the token, where R2API's Add without a language also serves
        /// it as the fallback for every other language.
        /// </summary>
        public static void Add(string key, string value) => Language.english[key] = value;
    }

    public static class PrefabAPI
    {
        /// <summary>A copy that stays an asset (outside the world), named as given.</summary>
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            var copy = World.CopyHierarchy(g, null, null, null, false);
            copy.name = nameToSet;
            // registerNetwork only makes sure a NetworkIdentity is present, and nothing is
            // registered for network spawning, which R2API does for such clones.
            if (registerNetwork && !copy.GetComponent<UnityEngine.Networking.NetworkIdentity>()) copy.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            return copy;
        }
    }

    public class CustomItem
    {
        public ItemDef ItemDef;
        public ItemDisplayRuleDict ItemDisplayRules;
        public CustomItem(ItemDef itemDef, ItemDisplayRuleDict itemDisplayRules) { ItemDef = itemDef; ItemDisplayRules = itemDisplayRules; }
    }

    public static class ItemAPI
    {
        public static readonly List<CustomItem> items = new();
        static ItemAPI() => ContentManager.onContentPacksAssigned += _ => AddDisplayRules();

        /// <summary>Each body's model gets the items' rules listed under its model's or its body's name.</summary>
        static void AddDisplayRules()
        {
            foreach (var bodyPrefab in BodyCatalog.bodyPrefabs)
            {
                var modelTransform = bodyPrefab.GetComponent<ModelLocator>()?.modelTransform;
                var model = modelTransform ? modelTransform.GetComponent<CharacterModel>() : null;
                if (!model) continue;
                foreach (var item in items)
                {
                    var rules = item.ItemDisplayRules?.Dictionary.GetValueOrDefault(model.name) ?? item.ItemDisplayRules?.Dictionary.GetValueOrDefault(bodyPrefab.name);
                    if (rules == null || rules.Length == 0) continue;
                    if (!model.itemDisplayRuleSet) model.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
                    model.itemDisplayRuleSet.keyAssetRuleGroups.Add((item.ItemDef, rules));
                }
            }
        }
        public static bool Add(CustomItem item)
        {
            // There is no check for a null or already added item and the result is always true,
            // where R2API's Add can refuse an item and return false.
            ContentAddition.pack.itemDefs.Add(new[] { item.ItemDef });
            items.Add(item);
            return true;
        }
    }

    public class ItemDisplayRuleDict
    {
        public readonly Dictionary<string, ItemDisplayRule[]> Dictionary = new();
        public ItemDisplayRule[] DefaultRules { get; }
        public ItemDisplayRuleDict(params ItemDisplayRule[] defaultDisplayRules) => DefaultRules = defaultDisplayRules ?? Array.Empty<ItemDisplayRule>();
        public void Add(string bodyPrefabName, params ItemDisplayRule[] rules) => Dictionary[bodyPrefabName] = rules;
        public ItemDisplayRule[] this[string bodyPrefabName]
        {
            get => Dictionary.TryGetValue(bodyPrefabName, out var r) ? r : DefaultRules;
            set => Dictionary[bodyPrefabName] = value;
        }
    }

    /// <summary>Everything added here goes into R2API's content pack, which the game collects
    /// with the others.</summary>
    public static class ContentAddition
    {
        internal static readonly ContentPack pack = new() { identifier = "R2API" };
        static ContentAddition()
        {
            ContentManager.collectContentPackProviders += add => add(new PackProvider(pack));
        }
        /// <summary>
        /// These add their entry without any check and always return true, where R2API's versions
        /// can reject an entry and return false.
        /// </summary>
        public static bool AddBuffDef(BuffDef d) { pack.buffDefs.Add(new[] { d }); return true; }
        public static bool AddEffect(GameObject e) { pack.effectDefs.Add(new[] { new EffectDef(e) }); return true; }
        public static bool AddProjectile(GameObject p) { pack.projectilePrefabs.Add(new[] { p }); return true; }
        public static bool AddBody(GameObject b) { pack.bodyPrefabs.Add(new[] { b }); return true; }
        public static bool AddMaster(GameObject m) { pack.masterPrefabs.Add(new[] { m }); return true; }
        public static bool AddEntityState<T>(out bool wasAdded) => AddEntityState(typeof(T), out wasAdded);
        public static bool AddEntityState(Type t, out bool wasAdded) { pack.entityStateTypes.Add(new[] { t }); return wasAdded = true; }
        public static bool AddExpansionDef(RoR2.ExpansionManagement.ExpansionDef d) { pack.expansionDefs.Add(new[] { d }); return true; }
        public static bool AddNetworkSoundEventDef(NetworkSoundEventDef d) { pack.networkSoundEventDefs.Add(new[] { d }); return true; }
        public static IEnumerable<RoR2.ExpansionManagement.ExpansionDef> Expansions() => pack.expansionDefs;
    }

    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion) { }
    }

    // Submodules that the plug-in names in its dependency attribute.
    public static class DirectorAPI { }
    public static class LoadoutAPI { }
    public static class SoundAPI { }
    public static class UnlockableAPI { }
    public static class RecalculateStatsAPI { }
}

namespace R2API.Utils
{
    [AttributeUsage(AttributeTargets.Class)]
    public class R2APISubmoduleDependency : Attribute
    {
        public R2APISubmoduleDependency(params string[] submodules) { }
    }
}

namespace R2API.Networking
{
    public enum NetworkDestination { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        internal static readonly HashSet<Type> registered = new();
        public static bool RegisterMessageType<T>() where T : Interfaces.INetMessage, new() => registered.Add(typeof(T));
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(UnityEngine.Networking.NetworkWriter writer);
        void Deserialize(UnityEngine.Networking.NetworkReader reader);
    }
    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        /// <summary>The host is server and client: the message is written, read back into a fresh
        /// one, and received here.</summary>
        public static void Send(this INetMessage message, R2API.Networking.NetworkDestination destination)
        {
            if (!R2API.Networking.NetworkingAPI.registered.Contains(message.GetType())) throw new InvalidOperationException(message.GetType().Name + " is not registered");
            // destination is never read, so the message is always received once, here, where R2API
            // sends it to the server or the clients it names.
            var writer = new UnityEngine.Networking.NetworkWriter();
            message.Serialize(writer);
            var received = (INetMessage)Activator.CreateInstance(message.GetType(), true);
            received.Deserialize(new UnityEngine.Networking.NetworkReader(writer.ToArray()));
            World.log($"message received: {message.GetType().Name}");
            received.OnReceived();
        }
    }
}
