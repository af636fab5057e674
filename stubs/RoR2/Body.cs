// Stand-in for the game's characters: bodies with stats, buffs and item behaviours, health and
// damage, inventories, masters, teams, hurt boxes and models.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player, Monster, Lunar, Void, Count }

    public class TeamComponent : MonoBehaviour
    {
        static readonly List<TeamComponent> all = new();
        public TeamIndex teamIndex = TeamIndex.None;
        public CharacterBody body => GetComponent<CharacterBody>();
        void OnEnable() => all.Add(this);
        void OnDisable() => all.Remove(this);
        public static TeamIndex GetObjectTeam(GameObject g)
        {
            if (!g) return TeamIndex.None;
            var t = g.GetComponent<TeamComponent>();
            return t ? t.teamIndex : TeamIndex.None;
        }
        public static System.Collections.ObjectModel.ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team) => all.Where(t => t && t.teamIndex == team).ToList().AsReadOnly();
    }

    public struct ProcChainMask
    {
        public uint mask;
        public void AddProc(ProcType p) => mask |= 1u << (int)p;
        public bool HasProc(ProcType p) => (mask & (1u << (int)p)) != 0;
    }
    public enum ProcType { Behemoth, Missile, ChainLightning, Rings, HealNova, BounceNearby, Meatball, LightningStrikeOnHit, FireballsOnHit, Count }

    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1, BypassArmor = 2, ResetCooldownsOnKill = 4, SlowOnHit = 8, Stun1s = 32, BypassBlock = 64,
        IgniteOnHit = 128, Freeze2s = 256, FallDamage = 1024, BypassOneShotProtection = 2048, DoT = 4096, Silent = 1u << 16, AOE = 1u << 20
    }
    public enum DamageSource { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16, SkillMask = 15 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType t, DamageSource s) { damageType = t; damageSource = s; }
        public static implicit operator DamageTypeCombo(DamageType t) => new(t, DamageSource.NoneSpecified);
        public static DamageTypeCombo operator |(DamageTypeCombo c, DamageType t) => new(c.damageType | t, c.damageSource);
        public static DamageType operator &(DamageTypeCombo c, DamageType t) => c.damageType & t;
        public static DamageTypeCombo GenericPrimary => new(DamageType.Generic, DamageSource.Primary);
        public bool IsDamageSourceSkillBased => (damageSource & DamageSource.SkillMask) != 0;
        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b) => a.damageType == b.damageType && a.damageSource == b.damageSource;
        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => !(a == b);
        public override bool Equals(object o) => o is DamageTypeCombo c && c == this;
        public override int GetHashCode() => (int)damageType;
        public override string ToString() => damageSource == 0 ? damageType.ToString() : $"{damageType} ({damageSource})";
    }

    public enum DamageColorIndex { Default, Poison, Bleed, Heal, Item, Fragile, DeathMark, WeakPoint, CritHeal, Void }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker, inflictor;
        public Vector3 position, force;
        public bool rejected;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster victimMaster, attackerMaster;
        public readonly GameObject attacker;
        public readonly TeamIndex victimTeamIndex, attackerTeamIndex;
        public readonly float damageDealt;
        /// <summary>
        /// combinedHealthBeforeDamage is ignored and not kept, although the game's DamageReport
        /// stores it.
        /// </summary>
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt;
            attacker = damageInfo.attacker;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = victimBody ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = TeamComponent.GetObjectTeam(attacker);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;
        public float health = -1f, shield, barrier;
        public bool godMode;
        public float lastHitTime;
        public GameObject lastHitAttacker;
        public float fullHealth => body ? body.maxHealth : 100f;
        public float combinedHealth => health + shield + barrier;
        public bool alive => health > 0f;
        public bool isHealthLow => health / fullHealth < 0.25f;

        void Awake() { body = GetComponent<CharacterBody>(); }

        public void TakeDamage(DamageInfo damageInfo)
        {
            On.RoR2.HealthComponent.orig_TakeDamage orig = (s, d) => s.TakeDamage_Original(d);
            foreach (var h in On.RoR2.HealthComponent.takeDamage) { var inner = orig; orig = (s, d) => h(inner, s, d); }
            orig(this, damageInfo);
        }
        void TakeDamage_Original(DamageInfo damageInfo) => TakeDamageProcess(damageInfo);

        public void TakeDamageProcess(DamageInfo damageInfo)
        {
            On.RoR2.HealthComponent.orig_TakeDamageProcess orig = (s, d) => s.TakeDamageProcess_Original(d);
            foreach (var h in On.RoR2.HealthComponent.takeDamageProcess) { var inner = orig; orig = (s, d) => h(inner, s, d); }
            orig(this, damageInfo);
        }

        void TakeDamageProcess_Original(DamageInfo damageInfo)
        {
            if (!alive || godMode || damageInfo.rejected) { if (damageInfo.rejected) World.log($"{body.name}: damage rejected"); return; }
            if (body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || body.HasBuff(RoR2Content.Buffs.Immune)) { damageInfo.rejected = true; World.log($"{body.name}: damage rejected (invincible)"); return; }
            float before = combinedHealth;
            float damage = damageInfo.damage;
            if (damageInfo.crit) damage *= 2f;
            if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
            {
                float armor = body.armor;
                damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0 && damage >= health) damage = Mathf.Max(health - 1f, 0f);
            // All damage comes off health alone, and shield and barrier are never spent; the game
            // drains barrier and then shield before health.
            health -= damage;
            World.log($"{body.name} takes {damage:0.##} damage{(damageInfo.crit ? " (crit)" : "")}: health {Mathf.Max(health, 0f):0.##}/{fullHealth:0.##}");
            if ((damageInfo.damageType.damageType & DamageType.Stun1s) != 0)
            {
                var ssoh = GetComponent<SetStateOnHurt>();
                if (ssoh) ssoh.SetStun(1f);
            }
            if ((damageInfo.damageType.damageType & DamageType.SlowOnHit) != 0) body.AddTimedBuff(RoR2Content.Buffs.Slow60, 1f);
            var report = new DamageReport(damageInfo, this, damage, before);
            UpdateLastHitTime(damage, damageInfo.position, (damageInfo.damageType.damageType & DamageType.Silent) != 0, damageInfo.attacker, false, false);
            GlobalEventManager.instance.OnHitEnemy(damageInfo, gameObject);
            if (health <= 0f && alive == false && !killed)
            {
                killed = true;
                World.log($"{body.name} dies");
                GlobalEventManager.instance.OnCharacterDeath(report);
                if (GetComponent<DeathRewards>()) GetComponent<DeathRewards>().OnKilledServer(report);
                body.OnDeath();
            }
        }
        bool killed;

        public void UpdateLastHitTime(float damageValue, Vector3 damagePosition, bool damageIsSilent, GameObject attacker, bool delayedDamage, bool firstHitOfDelayedDamage)
        {
            On.RoR2.HealthComponent.orig_UpdateLastHitTime orig = (s, a, b, c, d, e, f) => { s.lastHitTime = Time.fixedTime; s.lastHitAttacker = d; };
            foreach (var h in On.RoR2.HealthComponent.updateLastHitTime) { var inner = orig; orig = (s, a, b, c, d, e, f) => h(inner, s, a, b, c, d, e, f); }
            orig(this, damageValue, damagePosition, damageIsSilent, attacker, delayedDamage, firstHitOfDelayedDamage);
        }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            On.RoR2.HealthComponent.orig_Heal orig = (s, a, p, n) => s.Heal_Original(a, n);
            foreach (var h in On.RoR2.HealthComponent.heal) { var inner = orig; orig = (s, a, p, n) => h(inner, s, a, p, n); }
            return orig(this, amount, procChainMask, nonRegen);
        }

        float Heal_Original(float amount, bool nonRegen)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(health + amount, fullHealth);
            float healed = health - before;
            if (nonRegen) World.log($"{body.name} heals {healed:0.##}: health {health:0.##}/{fullHealth:0.##}");
            return healed;
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive) return;
            TakeDamage(new DamageInfo { damage = health, attacker = killerOverride, inflictor = inflictorOverride, damageType = damageType | DamageType.BypassArmor | DamageType.BypassBlock, procCoefficient = 0f });
            if (alive) { health = 0f; }
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public enum PickupClass { None, Minor, Major, HealthSmall, HealingItem }

        public string baseNameToken;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen = 1f, levelRegen = 0.2f, baseArmor, levelArmor;
        public float baseDamage = 12f, levelDamage = 2.4f, baseCrit = 1f, levelCrit, baseMoveSpeed = 7f, baseAttackSpeed = 1f;
        public float level = 1f;
        public Texture portraitIcon;
        public float maxHealth { get; private set; }
        public float regen { get; set; }
        public float armor { get; set; }
        public float damage { get; private set; }
        public float crit { get; private set; }
        public float moveSpeed { get; private set; }
        public float attackSpeed { get; private set; }
        /// <summary>
        /// Fixed at 1 here; in the game the radius is taken from the body's collider.
        /// </summary>
        public float radius => 1f;
        public CharacterMaster master { get; internal set; }
        public Inventory inventory => master ? master.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public bool hasCharacterMotor => characterMotor;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        /// <summary>
        /// Always true here; in the game it is true only where this instance has network authority
        /// over the body.
        /// </summary>
        public bool hasAuthority => true;
        public bool isFlying => characterMotor && !characterMotor.isGrounded && characterMotor.isFlying;
        /// <summary>
        /// Taken as one unit above the root; in the game it is the position of the body's core
        /// transform.
        /// </summary>
        public Vector3 corePosition => transform.position + Vector3.up;
        public Vector3 aimOrigin => corePosition;
        public HurtBox mainHurtBox => GetComponentInChildren<HurtBox>();
        public event Action<GenericSkill> onSkillActivatedServer;

        int[] buffs = new int[0];
        readonly List<(BuffIndex buff, float timer)> timedBuffs = new();
        float regenAccumulator;

        public string GetDisplayName() => Language.GetString(baseNameToken);

        void Awake() { RecalculateStats(); if (healthComponent) healthComponent.health = maxHealth; }

        public void Start()
        {
            On.RoR2.CharacterBody.orig_Start orig = s => s.RecalculateStats();
            foreach (var h in On.RoR2.CharacterBody.start) { var inner = orig; orig = s => h(inner, s); }
            orig(this);
        }

        void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var (b, t) = timedBuffs[i];
                t -= Time.fixedDeltaTime;
                if (t <= 0f) { timedBuffs.RemoveAt(i); RemoveBuff(b); }
                else timedBuffs[i] = (b, t);
            }
            var hc = healthComponent;
            if (hc && hc.alive && regen > 0f && hc.health < hc.fullHealth)
            {
                regenAccumulator += regen * Time.fixedDeltaTime;
                if (regenAccumulator >= 1f || hc.health + regenAccumulator >= hc.fullHealth) { hc.Heal(regenAccumulator, default, false); regenAccumulator = 0f; }
            }
        }

        public void RecalculateStats()
        {
            On.RoR2.CharacterBody.orig_RecalculateStats orig = s => s.RecalculateStats_Original();
            foreach (var h in On.RoR2.CharacterBody.recalculateStats) { var inner = orig; orig = s => h(inner, s); }
            orig(this);
        }

        /// <summary>
        /// Stats come only from base values plus per-level gains, so level 3 with baseMaxHealth 100
        /// and levelMaxHealth 30 gives lv 2 and 100 + 30 × 2 = 160. Items and buffs change nothing
        /// here, unlike the game's recalculation. A Slow60 buff from SlowOnHit therefore leaves
        /// moveSpeed as it was, and move and attack speed also ignore level.
        /// </summary>
        void RecalculateStats_Original()
        {
            float lv = level - 1f;
            float oldMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * lv;
            regen = baseRegen + levelRegen * lv;
            armor = baseArmor + levelArmor * lv;
            damage = baseDamage + levelDamage * lv;
            crit = baseCrit + levelCrit * lv;
            moveSpeed = baseMoveSpeed;
            attackSpeed = baseAttackSpeed;

            var hc = healthComponent;
            if (hc && hc.alive && maxHealth > oldMax && oldMax > 0f) hc.health += maxHealth - oldMax;
        }

        public void OnInventoryChanged()
        {
            On.RoR2.CharacterBody.orig_OnInventoryChanged orig = s =>
            {
                Items.BaseItemBodyBehavior.UpdateBodyItemBehaviorStacks(s);
                s.RecalculateStats();
                var model = s.modelLocator && s.modelLocator.modelTransform ? s.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
                if (model) model.UpdateItemDisplay(s.inventory);
            };
            foreach (var h in On.RoR2.CharacterBody.onInventoryChanged) { var inner = orig; orig = s => h(inner, s); }
            orig(this);
        }

        void EnsureBuffs() { if (buffs.Length < BuffCatalog.buffCount) Array.Resize(ref buffs, BuffCatalog.buffCount); }
        public int GetBuffCount(BuffIndex b) { EnsureBuffs(); return b >= 0 && (int)b < buffs.Length ? buffs[(int)b] : 0; }
        public int GetBuffCount(BuffDef b) => b ? GetBuffCount(b.buffIndex) : 0;
        public bool HasBuff(BuffIndex b) => GetBuffCount(b) > 0;
        public bool HasBuff(BuffDef b) => b && HasBuff(b.buffIndex);
        public void AddBuff(BuffDef b) { if (b) AddBuff(b.buffIndex); }
        public void AddBuff(BuffIndex b)
        {
            if (b < 0) return;
            var def = BuffCatalog.GetBuffDef(b);
            SetBuffCount(b, def.canStack ? GetBuffCount(b) + 1 : 1);
        }
        public void RemoveBuff(BuffDef b) { if (b) RemoveBuff(b.buffIndex); }
        public void RemoveBuff(BuffIndex b) { if (GetBuffCount(b) > 0) SetBuffCount(b, GetBuffCount(b) - 1); }
        public void SetBuffCount(BuffIndex b, int count)
        {
            EnsureBuffs();
            if (b < 0 || buffs[(int)b] == count) return;
            buffs[(int)b] = Math.Max(0, count);
            if (buffs[(int)b] == 0) timedBuffs.RemoveAll(t => t.buff == b);
            RecalculateStats();
        }
        public void AddTimedBuff(BuffDef b, float duration)
        {
            if (!b) return;
            if (!b.canStack && HasBuff(b))
            {
                int i = timedBuffs.FindIndex(t => t.buff == b.buffIndex);
                if (i >= 0) timedBuffs[i] = (b.buffIndex, Mathf.Max(timedBuffs[i].timer, duration));
                return;
            }
            timedBuffs.Add((b.buffIndex, duration));
            AddBuff(b);
        }
        public void AddTimedBuff(BuffDef b, float duration, int maxStacks)
        {
            if (GetBuffCount(b) >= maxStacks) { int i = timedBuffs.FindIndex(t => t.buff == b.buffIndex); if (i >= 0) timedBuffs[i] = (b.buffIndex, duration); return; }
            AddTimedBuff(b, duration);
        }
        public void AddTimedBuff(BuffIndex b, float duration) => AddTimedBuff(BuffCatalog.GetBuffDef(b), duration);
        public void ClearTimedBuffs(BuffDef b) { while (timedBuffs.Any(t => t.buff == b.buffIndex)) { timedBuffs.RemoveAt(timedBuffs.FindIndex(t => t.buff == b.buffIndex)); RemoveBuff(b); } }
        public IEnumerable<BuffIndex> ActiveBuffs() { EnsureBuffs(); for (int i = 0; i < buffs.Length; i++) if (buffs[i] > 0) yield return (BuffIndex)i; }

        /// <summary>A count above 0 adds (or keeps) the behaviour and sets its stack; 0 removes it.</summary>
        public T AddItemBehavior<T>(int stack) where T : ItemBehavior
        {
            var b = GetComponent<T>();
            if (stack > 0)
            {
                if (!b)
                {
                    b = gameObject.AddComponent<T>();
                    b.body = this;
                    b.stack = stack;
                    b.enabled = true;
                }
                else b.stack = stack;
                return b;
            }
            if (b) Destroy(b);
            return null;
        }

        public void OnPickup(PickupClass pickupClass) => World.log($"{name} picks up ({pickupClass})");

        public void OnSkillActivated(GenericSkill skill)
        {
            onSkillActivatedServer?.Invoke(skill);
        }

        internal void OnDeath()
        {
            if (master && master.destroyOnBodyDeath) Destroy(master.gameObject);
            // The body is destroyed at once, along with its master when destroyOnBodyDeath is set;
            // in the game a death state runs before the body goes away.
            Destroy(gameObject);
        }

        public class ItemBehavior : MonoBehaviour
        {
            public CharacterBody body;
            public int stack;
        }
    }

    public class Inventory : MonoBehaviour
    {
        int[] permanent = new int[0], temporary = new int[0];
        public event Action onInventoryChanged;
        public static event Action<Inventory> onInventoryChangedGlobal;

        void Ensure() { if (permanent.Length < ItemCatalog.itemCount) { Array.Resize(ref permanent, ItemCatalog.itemCount); Array.Resize(ref temporary, ItemCatalog.itemCount); } }
        void Changed()
        {
            onInventoryChanged?.Invoke();
            onInventoryChangedGlobal?.Invoke(this);
        }

        public void GiveItem(ItemIndex i, int count = 1) => GiveItemPermanent(i, count);
        public void GiveItem(ItemDef d, int count = 1) => GiveItemPermanent(d, count);
        public void GiveItemPermanent(ItemDef d, int count = 1) { if (d) GiveItemPermanent(d.itemIndex, count); }
        public void GiveItemPermanent(ItemIndex i, int count = 1)
        {
            if (i < 0 || count <= 0) return;
            Ensure();
            permanent[(int)i] += count;
            Changed();
        }
        public void RemoveItem(ItemIndex i, int count = 1) => RemoveItemPermanent(i, count);
        public void RemoveItem(ItemDef d, int count = 1) => RemoveItemPermanent(d, count);
        public void RemoveItemPermanent(ItemDef d, int count = 1) { if (d) RemoveItemPermanent(d.itemIndex, count); }
        public void RemoveItemPermanent(ItemIndex i, int count = 1)
        {
            if (i < 0 || count <= 0) return;
            Ensure();
            int had = permanent[(int)i];
            permanent[(int)i] = Math.Max(0, had - count);
            if (had != permanent[(int)i]) Changed();
        }

        public int GetItemCount(ItemDef d)
        {
            On.RoR2.Inventory.orig_GetItemCount_ItemDef orig = (s, x) => s.GetItemCountEffective(x);
            foreach (var h in On.RoR2.Inventory.getItemCount_ItemDef) { var inner = orig; orig = (s, x) => h(inner, s, x); }
            return orig(this, d);
        }
        public int GetItemCount(ItemIndex i) => GetItemCountEffective(i);
        public int GetItemCountEffective(ItemDef d) => d ? GetItemCountEffective(d.itemIndex) : 0;
        public int GetItemCountEffective(ItemIndex i) { Ensure(); return i >= 0 && (int)i < permanent.Length ? permanent[(int)i] + temporary[(int)i] : 0; }
        public int GetItemCountPermanent(ItemDef d) => d ? GetItemCountPermanent(d.itemIndex) : 0;
        public int GetItemCountPermanent(ItemIndex i) { Ensure(); return i >= 0 && (int)i < permanent.Length ? permanent[(int)i] : 0; }
        public IEnumerable<(ItemDef def, int count)> Items() { Ensure(); for (int i = 0; i < permanent.Length; i++) if (permanent[i] + temporary[i] > 0) yield return (ItemCatalog.itemDefs[i], permanent[i] + temporary[i]); }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        public bool destroyOnBodyDeath = true;
        GameObject bodyInstance;
        public Inventory inventory => GetComponent<Inventory>();
        public GameObject bodyInstanceObject => bodyInstance;
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        void Awake() { if (inventory) inventory.onInventoryChanged += () => { var b = GetBody(); if (b) b.OnInventoryChanged(); }; }

        public CharacterBody GetBody() => bodyInstance ? bodyInstance.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstance;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var body = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation).GetComponent<CharacterBody>();
            Attach(body);
            return body;
        }

        /// <summary>Joins a body to this master: its team, its inventory's items and stats.</summary>
        public void Attach(CharacterBody body)
        {
            bodyInstance = body.gameObject;
            body.master = this;
            if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
            body.OnInventoryChanged();
            if (body.healthComponent) body.healthComponent.health = body.maxHealth;
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new();
        public CharacterMaster master => GetComponent<CharacterMaster>();
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }
        public void SetOwner(CharacterMaster owner) => ownerMaster = owner;
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye = true;
        public TeamIndex teamIndex => healthComponent ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;
        void Awake() { if (!healthComponent) healthComponent = GetComponentInParent<HealthComponent>(); }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable] public struct NameTransformPair { public string name; public Transform transform; }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
        /// <summary>
        /// A name not in transformPairs falls back to a search of the whole hierarchy here; the
        /// game's ChildLocator looks only in its pairs and gives null.
        /// </summary>
        public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform ?? FindDeep(transform, childName);
        static Transform FindDeep(Transform t, string n)
        {
            foreach (Transform c in t) { if (c.name == n) return c; var r = FindDeep(c, n); if (r) return r; }
            return null;
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        Dictionary<ItemIndex, List<GameObject>> itemDisplays = new();

        /// <summary>Puts on the model, by its rule set, the displays of the items the inventory
        /// holds (each parented prefab under its named child) and takes off those it no longer holds.</summary>
        public void UpdateItemDisplay(Inventory inventory)
        {
            foreach (var (item, displays) in itemDisplays.ToList())
                if (!inventory || inventory.GetItemCount(ItemCatalog.GetItemDef(item)) <= 0)
                {
                    foreach (var d in displays) Destroy(d);
                    itemDisplays.Remove(item);
                }
            if (!inventory || !itemDisplayRuleSet) return;
            var childLocator = GetComponent<ChildLocator>();
            foreach (var (def, _) in inventory.Items())
            {
                if (itemDisplays.ContainsKey(def.itemIndex)) continue;
                var displays = itemDisplays[def.itemIndex] = new List<GameObject>();
                foreach (var rule in itemDisplayRuleSet.GetItemDisplayRuleGroup(def.itemIndex))
                {
                    var parent = childLocator ? childLocator.FindChild(rule.childName) : null;
                    if (rule.ruleType != ItemDisplayRuleType.ParentedPrefab || !rule.followerPrefab || !parent) continue;
                    var d = Instantiate(rule.followerPrefab, parent);
                    d.transform.localPosition = rule.localPos;
                    d.transform.localRotation = Quaternion.Euler(rule.localAngles);
                    d.transform.localScale = rule.localScale;
                    displays.Add(d);
                }
            }
        }
    }

    /// <summary>A model's display rules, one group of rules per item.</summary>
    public class ItemDisplayRuleSet : ScriptableObject
    {
        public readonly List<(ItemDef keyAsset, ItemDisplayRule[] rules)> keyAssetRuleGroups = new();
        public ItemDisplayRule[] GetItemDisplayRuleGroup(ItemIndex item) =>
            keyAssetRuleGroups.Where(g => g.keyAsset && g.keyAsset.itemIndex == item).SelectMany(g => g.rules).ToArray();
    }

    public class ItemDisplay : MonoBehaviour
    {
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public bool isGrounded = true, isFlying;
        public float mass = 100f;
        public KinematicCharacterController.KinematicCharacterMotor Motor => GetComponent<KinematicCharacterController.KinematicCharacterMotor>() ?? gameObject.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection = Vector3.forward;
        public Vector3 aimOrigin => transform.position + Vector3.up;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public bool canBeStunned = true;
        public EntityStateMachine targetStateMachine;
        public void SetStun(float duration)
        {
            if (!canBeStunned) return;
            var esm = targetStateMachine ? targetStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (!esm) return;
            if (esm.SetInterruptState(new EntityStates.StunState { duration = duration }, EntityStates.InterruptPriority.Pain))
                World.log($"{name} is stunned for {duration:0.##} s");
        }
    }

    public class DeathRewards : MonoBehaviour
    {
        public PickupDropTable bossDropTable;

        /// <summary>A boss body drops a pickup from its boss drop table when it is killed.</summary>
        public void OnKilledServer(DamageReport report)
        {
            if (!bossDropTable) return;
            var drop = bossDropTable.GenerateDrop(RoR2Application.rng);
            // Only logs the boss drop: no pickup is spawned and no gold or experience is granted,
            // unlike the game.
            if (drop.isValid) World.log($"{name} drops {Language.GetString(drop.pickupDef.nameToken)} (boss drop)");
        }
    }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        /// <summary>
        /// bypassInterpolation is ignored and only the transform moves; the game's motor also
        /// resets its internal simulation positions.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
    }
}
