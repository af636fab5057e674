// Stand-in for the game's world systems: rolls and sounds (Util), effects, global events, the
// game's own content the plug-in names, blasts, overlays, notifications, skills, footsteps,
// stages, the teleporter, the director and its spawn cards, music, and the main menu.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public static class Util
    {
        /// <summary>A percent chance; the master's luck is not modelled.</summary>
        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null) =>
            percentChance > 0f && UnityEngine.Random.Range(0f, 100f) < percentChance;
        public static bool CheckRoll(float percentChance, CharacterMaster master) => CheckRoll(percentChance, 0f, master);
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            World.log($"sound {soundString} at {(gameObject ? gameObject.name : "?")}");
            return AkSoundEngine.Play(soundString);
        }
        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat) => PlaySound(soundString, gameObject);
        public static GameObject FindNetworkObject(NetworkInstanceId id) => NetworkIdentity.Find(id);
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(forward) : Quaternion.identity;
        public static float Remap(float value, float inMin, float inMax, float outMin, float outMax) => outMin + (value - inMin) / (inMax - inMin) * (outMax - outMin);
        public static float OnHitProcDamage(float damageThatProccedIt, float damageStat, float damageCoefficient) => Mathf.Max(1f, damageThatProccedIt * damageCoefficient);
        public static HurtBox FindBodyMainHurtBox(CharacterBody body) => body ? body.mainHurtBox : null;
        public static HurtBox FindBodyMainHurtBox(GameObject g) => g ? FindBodyMainHurtBox(g.GetComponent<CharacterBody>()) : null;
        public static void CleanseBody(CharacterBody body, bool removeDebuffs, bool removeBuffs, bool removeCooldownBuffs, bool removeDots, bool removeStun, bool removeNearbyProjectiles)
        {
            // Only buffs are removed here. removeDots, removeStun and removeNearbyProjectiles are
            // ignored, while the game's cleanse also clears damage over time, stun and nearby
            // enemy projectiles when those flags are set.
            foreach (var b in body.ActiveBuffs().ToList())
            {
                var def = BuffCatalog.GetBuffDef(b);
                if ((removeDebuffs && def.isDebuff) || (removeBuffs && !def.isDebuff && !def.isCooldown) || (removeCooldownBuffs && def.isCooldown))
                    body.SetBuffCount(b, 0);
            }
            World.log($"{body.name} is cleansed");
        }
    }

    public static class AkSoundEngine
    {
        static uint next = 1;
        public static uint Play(string s) => next++;
        public static void StopPlayingID(uint id) => World.log($"sound {id} stops");
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object => Addressables.LoadAssetAsync<T>(path).WaitForCompletion();
    }

    public class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f, genericFloat;
        public Color32 color = new(255, 255, 255, 255);
        public HurtBox hurtBoxReference;
        public void SetHurtBoxReference(HurtBox h) => hurtBoxReference = h;
        public void SetHurtBoxReference(GameObject g) => hurtBoxReference = g ? g.GetComponentInChildren<HurtBox>() : null;
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool applyScale;
        public string soundName;
        void Start() { if (!string.IsNullOrEmpty(soundName)) Util.PlaySound(soundName, gameObject); }
    }

    public class VFXAttributes : MonoBehaviour
    {
    }

    public static class EffectManager
    {
        /// <summary>Creates the effect in the world at the data's origin, handing it the data.</summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // transmit is ignored and the effect is made only locally. The game sends the effect
            // to clients when transmit is set.
            if (!effectPrefab) return;
            var e = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            var ec = e.GetComponent<EffectComponent>();
            if (ec) { ec.effectData = effectData.Clone(); if (ec.applyScale) e.transform.localScale = Vector3.one * effectData.scale; }
            World.log($"effect {effectPrefab.name} at {effectData.origin}");
        }
        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit) =>
            SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = normal == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(normal) }, transmit);
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static class CommonAssets { public static GameObject missilePrefab => Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/MissileProjectile.prefab").WaitForCompletion(); }
        public static event Action<DamageReport> onCharacterDeathServer;
        void Awake() => instance = this;

        public void OnCharacterDeath(DamageReport damageReport)
        {
            onCharacterDeathGlobal?.Invoke(damageReport);
            onCharacterDeathServer?.Invoke(damageReport);
        }
        /// <summary>
        /// This is empty, so no on-hit item effects run. In the game this method applies them.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public static void OnCharacterPickupItem(CharacterBody body, PickupIndex pickupIndex, int count) { }
    }

    /// <summary>The game's own content that the plug-in names, loaded by address.</summary>
    public static class RoR2Content
    {
        static T Load<T>(string address) where T : UnityEngine.Object => Addressables.LoadAssetAsync<T>(address).WaitForCompletion();
        public static class Items
        {
            public static ItemDef AdaptiveArmor => Load<ItemDef>("RoR2/Base/AdaptiveArmor/AdaptiveArmor.asset");
            public static ItemDef Thorns => Load<ItemDef>("RoR2/Base/Thorns/Thorns.asset");
        }
        public static class Buffs
        {
            public static BuffDef HiddenInvincibility => Load<BuffDef>("RoR2/Base/Common/bdHiddenInvincibility.asset");
            public static BuffDef Immune => Load<BuffDef>("RoR2/Base/Common/bdImmune.asset");
            public static BuffDef Slow60 => Load<BuffDef>("RoR2/Base/Common/bdSlow60.asset");
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static ItemDef MoreMissile => Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC1/MoreMissile/MoreMissile.asset").WaitForCompletion();
        }
        public static class ItemRelationshipTypes
        {
            public static readonly ItemRelationshipType ContagiousItem = ScriptableObject.CreateInstance<ItemRelationshipType>();
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public enum LoSType { None, NearestHit }
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public FalloffModel falloffModel;
        public LoSType losType;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public AttackerFiltering attackerFiltering;
        public EffectIndex impactEffect = EffectIndex.Invalid;
        public struct Result { public int hitCount; }

        /// <summary>Hits every body of another team within the radius, once each.</summary>
        public Result Fire()
        {
            // losType, baseForce and impactEffect are never read, so walls don't block the blast
            // and no base force or impact effect is applied, unlike the game's BlastAttack. Only
            // bonusForce is passed on as force.
            int hits = 0;
            foreach (var hc in UnityEngine.Object.FindObjectsOfType<HealthComponent>())
            {
                if (!hc.alive || !hc.body) continue;
                var team = hc.body.teamComponent ? hc.body.teamComponent.teamIndex : TeamIndex.None;
                if (team == teamIndex && teamIndex != TeamIndex.None) continue;
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && hc.gameObject == attacker) continue;
                float d = Vector3.Distance(hc.body.corePosition, position);
                if (d > radius + hc.body.radius) continue;
                float falloff = falloffModel == FalloffModel.None ? 1f : falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(d / radius) : 1f - (d > radius / 2f ? 0.75f : 0f);
                hits++;
                hc.TakeDamage(new DamageInfo { attacker = attacker, inflictor = inflictor, crit = crit, damage = baseDamage * falloff, position = hc.body.corePosition, procCoefficient = procCoefficient, damageType = damageType, damageColorIndex = damageColorIndex, procChainMask = procChainMask, force = bonusForce });
            }
            return new Result { hitCount = hits };
        }
    }
    public enum EffectIndex { Invalid = -1 }
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    public class TemporaryOverlayInstance
    {
        public float duration = 1f;
        public bool destroyComponentOnEnd, animateShaderAlpha;
        public Material originalMaterial;
        public CharacterModel inspectorCharacterModel;
        public AnimationCurve alphaCurve;
        public GameObject gameObject;
        public void Destroy() { TemporaryOverlayManager.overlays.Remove(this); World.log($"overlay {originalMaterial?.name} off {gameObject?.name}"); }
    }

    public static class TemporaryOverlayManager
    {
        internal static readonly List<TemporaryOverlayInstance> overlays = new();
        public static TemporaryOverlayInstance AddOverlay(GameObject g)
        {
            var o = new TemporaryOverlayInstance { gameObject = g };
            overlays.Add(o);
            World.log($"overlay on {g.name}");
            return o;
        }
    }

    public static class CharacterMasterNotificationQueue
    {
        public enum TransformationType { Default, ContagiousVoid, CloverVoid, Suppressed, LunarSun, RegeneratingScrapRegen, SaleStarRegen }
        public static void SendTransformNotification(CharacterMaster master, ItemIndex from, ItemIndex to, TransformationType type) =>
            World.log($"notification to {master.name}: {Language.GetString(ItemCatalog.GetItemDef(from)?.nameToken)} -> {Language.GetString(ItemCatalog.GetItemDef(to)?.nameToken)} ({type})");
    }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public int stock = 1;
        /// <summary>
        /// This always runs the skill and returns true, with no stock or cooldown check and no
        /// stock spent. The game's version returns false when the skill cannot run.
        /// </summary>
        public bool ExecuteIfReady() { characterBody.OnSkillActivated(this); return true; }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
    }

    public class FootstepHandler : MonoBehaviour
    {
        public string baseFootstepString;
        public CharacterBody body => GetComponentInParent<CharacterBody>() ?? GetComponentInParent<CharacterModel>()?.body;
        public Inventory bodyInventory => body ? body.inventory : null;
        public void Footstep(string childName, GameObject footstepEffect) => Footstep_AnimationEvent(new AnimationEvent { stringParameter = childName });
        void Footstep_AnimationEvent(AnimationEvent animationEvent)
        {
            On.RoR2.FootstepHandler.orig_Footstep_AnimationEvent orig = (s, e) => { if (!string.IsNullOrEmpty(s.baseFootstepString)) Util.PlaySound(s.baseFootstepString, s.gameObject); };
            foreach (var h in On.RoR2.FootstepHandler.footstep_AnimationEvent) { var inner = orig; orig = (s, e) => h(inner, s, e); }
            orig(this, animationEvent);
        }
    }

    public class SceneDirector : MonoBehaviour
    {
        void Start()
        {
            On.RoR2.SceneDirector.orig_Start orig = s => { };
            foreach (var h in On.RoR2.SceneDirector.start) { var inner = orig; orig = s => h(inner, s); }
            orig(this);
        }
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        public float chargeFraction;
        public float chargePercent => chargeFraction * 100f;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public bool sendOverNetwork;
        public HullClassification hullSize;
        public Navigation.MapNodeGroup.GraphType nodeGraphType;
        public Navigation.NodeFlags requiredFlags, forbiddenFlags;
        public int directorCreditCost;
        public bool occupyPosition;
        public struct SpawnResult { public GameObject spawnedInstance; public bool success; public DirectorSpawnRequest spawnRequest; }
    }
    public class CharacterSpawnCard : SpawnCard
    {
        public bool noElites, forbiddenAsBoss;
        public SerializableLoadout loadout;
    }
    public class SerializableLoadout { }
    public enum HullClassification { Human, Golem, BeetleQueen }

    public class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate, NearestNode, Random }
        public PlacementMode placementMode;
        public float minDistance, maxDistance;
        public Transform spawnOnTarget;
        public Vector3 position;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public Action<SpawnCard.SpawnResult> onSpawnedServer;
        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        { this.spawnCard = spawnCard; this.placementRule = placementRule; this.rng = rng; }
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        void Awake() => instance = this;

        /// <summary>Spawns the card's master near the placement target, on the summoner's team
        /// (or the override), with its body.</summary>
        public GameObject TrySpawnObject(DirectorSpawnRequest request)
        {
            // Every call succeeds. The spot is a random flat offset from the target, 3 units out
            // unless maxDistance is smaller or minDistance larger, rather than a free node of the
            // graph. The game's director can return null when it finds no place.
            var rule = request.placementRule;
            var center = rule.spawnOnTarget ? rule.spawnOnTarget.position : rule.position;
            var dir = UnityEngine.Random.onUnitSphere; dir.y = 0;
            var pos = center + dir.normalized * Mathf.Max(rule.minDistance, Mathf.Min(rule.maxDistance, 3f));
            var masterObject = UnityEngine.Object.Instantiate(request.spawnCard.prefab, pos, Quaternion.identity);
            var master = masterObject.GetComponent<CharacterMaster>();
            if (master)
            {
                master.teamIndex = request.teamIndexOverride ?? (request.summonerBodyObject ? TeamComponent.GetObjectTeam(request.summonerBodyObject) : TeamIndex.Monster);
                if (request.summonerBodyObject && request.summonerBodyObject.GetComponent<CharacterBody>() is CharacterBody s && s && s.master)
                    masterObject.AddComponent<MinionOwnership>().SetOwner(s.master);
                master.SpawnBody(pos, Quaternion.identity);
            }
            World.log($"director spawns {masterObject.name} at {pos}");
            request.onSpawnedServer?.Invoke(new SpawnCard.SpawnResult { spawnedInstance = masterObject, success = true, spawnRequest = request });
            return masterObject;
        }
    }

    public class Xoroshiro128Plus
    {
        readonly System.Random r;
        /// <summary>
        /// This wraps System.Random, seeded with the seed cast to int, so its numbers differ from
        /// the game's xoroshiro128+ generator for the same seed.
        /// </summary>
        public Xoroshiro128Plus(ulong seed) => r = new System.Random((int)seed);
        public float nextNormalizedFloat => (float)r.NextDouble();
    }

    public static class RoR2Application
    {
        public static Xoroshiro128Plus rng = new(1);
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public Navigation.NodeGraph groundNodes;
        void Awake() => instance = this;
    }

    public class MusicTrackDef : ScriptableObject { }

    public class MusicTrackOverride : MonoBehaviour
    {
        public MusicTrackDef track;
        public int priority;
        // The music controller picks up active overrides on its next update, after the fields are set.
        void Start() => World.log($"music overridden by {track?.name} (priority {priority})");
        void OnDisable() => World.log("music override ends");
    }

    public abstract class PickupDropTable : ScriptableObject { public virtual PickupIndex GenerateDrop(Xoroshiro128Plus rng) => PickupIndex.none; }
    public class ExplicitPickupDropTable : PickupDropTable
    {
        [Serializable] public struct PickupDefEntry { public UnityEngine.Object pickupDef; public float pickupWeight; }
        public PickupDefEntry[] pickupEntries = new PickupDefEntry[0];
        public bool canDropBeReplaced;

        /// <summary>One entry, picked by weight.</summary>
        public override PickupIndex GenerateDrop(Xoroshiro128Plus rng)
        {
            float roll = rng.nextNormalizedFloat * pickupEntries.Sum(e => e.pickupWeight);
            foreach (var e in pickupEntries)
            {
                if ((roll -= e.pickupWeight) > 0f) continue;
                return e.pickupDef is ItemDef item ? PickupCatalog.FindPickupIndex(item.itemIndex) : e.pickupDef is EquipmentDef equipment ? PickupCatalog.FindPickupIndex(equipment.equipmentIndex) : PickupIndex.none;
            }
            return PickupIndex.none;
        }
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        float age;
        void FixedUpdate() { age += Time.fixedDeltaTime; if (age >= duration) Destroy(gameObject); }
    }
}

namespace RoR2.Navigation
{
    [Flags] public enum NodeFlags : byte { None = 0, NoCeiling = 1, TeleporterOK = 2, NoCharacterSpawn = 4 }
    public class MapNodeGroup : MonoBehaviour { public enum GraphType { Ground, Air, Rail } }

    /// <summary>Ground nodes: points where a body may stand.</summary>
    public class NodeGraph : ScriptableObject
    {
        public struct NodeIndex { public int nodeIndex; public NodeIndex(int i) => nodeIndex = i; }
        public List<Vector3> positions = new();
        public List<NodeIndex> FindNodesInRange(Vector3 position, float minRange, float maxRange, HullMask hullMask) =>
            Enumerable.Range(0, positions.Count).Where(i => { float d = Vector3.Distance(positions[i], position); return d >= minRange && d <= maxRange; }).Select(i => new NodeIndex(i)).ToList();
        public bool GetNodePosition(NodeIndex i, out Vector3 position)
        {
            position = i.nodeIndex >= 0 && i.nodeIndex < positions.Count ? positions[i.nodeIndex] : Vector3.zero;
            return i.nodeIndex >= 0 && i.nodeIndex < positions.Count;
        }
    }
    [Flags] public enum HullMask { None = 0, Human = 1, Golem = 2, BeetleQueen = 4 }
}

namespace RoR2.UI.MainMenu
{
    public class MainMenuController : MonoBehaviour
    {
        void Awake()
        {
            On.RoR2.UI.MainMenu.MainMenuController.orig_Awake orig = s => { };
            foreach (var h in On.RoR2.UI.MainMenu.MainMenuController.awake.ToList()) { var inner = orig; orig = s => h(inner, s); }
            orig(this);
        }
    }
}
