// Stand-in for the game's projectiles and orbs: a fired projectile carries its owner, team,
// damage and crit, flies, explodes on impact (blast, impact effect, child projectiles) and goes
// away; its ghost follows it; a falling one comes to rest on the ground (height 0); missiles home in
// on their target and hit it; overlap attacks hit what stands in their hit boxes; orbs arrive after
// their duration.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public static class MissileUtils
    {
        /// <summary>Three missiles when the attacker holds MoreMissile, else one.</summary>
        public static void FireMissile(Vector3 position, CharacterBody attackerBody, ProcChainMask procChainMask, GameObject victim, float missileDamage, bool isCrit, GameObject projectilePrefab, DamageColorIndex damageColorIndex, bool addMissileProc)
        {
            // This stub fires three missiles along the same heading at the given damage, however
            // many MoreMissile stacks there are. In the game, each extra stack also raises the
            // missiles' damage.
            int count = attackerBody.inventory && attackerBody.inventory.GetItemCount(DLC1Content.Items.MoreMissile) > 0 ? 3 : 1;
            if (addMissileProc) procChainMask.AddProc(ProcType.Missile);
            for (int i = 0; i < count; i++)
                Projectile.ProjectileManager.instance.FireProjectileServer(new Projectile.FireProjectileInfo
                {
                    projectilePrefab = projectilePrefab, position = position, rotation = Util.QuaternionSafeLookRotation(victim ? victim.transform.position - position : Vector3.up),
                    owner = attackerBody.gameObject, damage = missileDamage, crit = isCrit, damageColorIndex = damageColorIndex, procChainMask = procChainMask, target = victim
                });
        }
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner, target;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public DamageTypeCombo? damageTypeOverride;
        public bool useSpeedOverride, useFuseOverride;
        public float _speedOverride, fuseOverride;
        public float speedOverride { get => _speedOverride; set { useSpeedOverride = true; _speedOverride = value; } }
    }

    public class ProjectileManager
    {
        public static ProjectileManager instance { get; } = new();

        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit, DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f) =>
            FireProjectileServer(new FireProjectileInfo { projectilePrefab = prefab, position = position, rotation = rotation, owner = owner, damage = damage, force = force, crit = crit, damageColorIndex = damageColorIndex, target = target, useSpeedOverride = speedOverride >= 0f, _speedOverride = speedOverride });
        public void FireProjectile(FireProjectileInfo info) => FireProjectileServer(info);

        public void FireProjectileServer(FireProjectileInfo info, object connection = null, ushort predictionId = 0, double fastForwardTime = 0)
        {
            var p = Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
            var pc = p.GetComponent<ProjectileController>();
            if (pc)
            {
                pc.owner = info.owner;
                pc.procChainMask = info.procChainMask;
                var tf = p.GetComponent<TeamFilter>();
                if (tf) tf.teamIndex = TeamComponent.GetObjectTeam(info.owner);
            }
            var pd = p.GetComponent<ProjectileDamage>();
            if (pd) { pd.damage = info.damage; pd.crit = info.crit; pd.force = info.force; pd.damageColorIndex = info.damageColorIndex; if (info.damageTypeOverride.HasValue) pd.damageType = info.damageTypeOverride.Value; }
            var ptc = p.GetComponent<ProjectileTargetComponent>();
            if (ptc && info.target) ptc.target = info.target.transform;
            var ps = p.GetComponent<ProjectileSimple>();
            if (ps && info.useSpeedOverride) ps.desiredForwardSpeed = info._speedOverride;
            var pie = p.GetComponent<ProjectileImpactExplosion>();
            if (pie && info.useFuseOverride) pie.lifetime = info.fuseOverride;
            World.log($"projectile {info.projectilePrefab.name} fired by {(info.owner ? info.owner.name : "?")} at {info.position}: damage {info.damage:0.##}{(info.crit ? " (crit)" : "")}");
        }
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public GameObject ghostPrefab;
        public string ghostPrefabAddress;
        public ContentManagement.AssetOrDirectReference<GameObject> ghostAssetOrDirectReference;
        public float procCoefficient = 1f;
        public string startSound;
        public ProcChainMask procChainMask;
        public ProjectileGhostController ghost;
        public TeamFilter teamFilter => GetComponent<TeamFilter>();

        void Start()
        {
            var g = ghostPrefab ? ghostPrefab : ghostAssetOrDirectReference?.WaitForCompletion();
            if (g)
            {
                var ghostObject = Instantiate(g, transform.position, transform.rotation);
                ghost = ghostObject.GetComponent<ProjectileGhostController>();
                if (ghost) ghost.authorityTransform = transform;
            }
            if (!string.IsNullOrEmpty(startSound)) Util.PlaySound(startSound, gameObject);
        }

        void OnDestroy() { if (ghost) Destroy(ghost.gameObject); }
    }

    public class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;
        void Update()
        {
            if (authorityTransform) transform.SetPositionAndRotation(authorityTransform.position, authorityTransform.rotation);
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 20f, lifetime = 5f;
        float age;
        void FixedUpdate()
        {
            var rb = GetComponent<Rigidbody>();
            if (rb && !rb.isKinematic)
            {
                if (age == 0f) rb.velocity = transform.forward * desiredForwardSpeed;
                if (rb.useGravity) rb.velocity += Physics.gravity * Time.fixedDeltaTime;
                // This stub moves the transform itself each step. The game sets the Rigidbody's
                // velocity and leaves the motion to Unity's physics and colliders.
                transform.position += rb.velocity * Time.fixedDeltaTime;
                // The ground is at height 0: a falling projectile comes to rest on it.
                if (transform.position.y < 0f) { transform.position = new Vector3(transform.position.x, 0f, transform.position.z); rb.velocity = Vector3.zero; }
            }
            else transform.position += transform.forward * desiredForwardSpeed * Time.fixedDeltaTime;
            age += Time.fixedDeltaTime;
            if (age >= lifetime && !GetComponent<ProjectileImpactExplosion>()) Destroy(gameObject);
        }
    }

    public class ProjectileImpactExplosion : MonoBehaviour
    {
        public float blastRadius = 1f, blastDamageCoefficient = 1f, blastProcCoefficient = 1f;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public Vector3 bonusBlastForce;
        public GameObject impactEffect;
        public bool fireChildren;
        public GameObject childrenProjectilePrefab;
        public int childrenCount;
        public float childrenDamageCoefficient;
        public float lifetime = 10f, lifetimeAfterImpact, lifetimeRandomOffset;
        public NetworkSoundEventDef lifetimeExpiredSound;
        public float offsetForLifetimeExpiredSound;
        public bool destroyOnEnemy = true, destroyOnWorld, timerAfterImpact;
        float age, impactAge = -1f;
        bool done;

        void FixedUpdate()
        {
            if (done) return;
            age += Time.fixedDeltaTime;
            if (impactAge < 0f && Impacted(out bool enemy))
            {
                if ((enemy && destroyOnEnemy) || (!enemy && destroyOnWorld) || !timerAfterImpact) { Detonate(); return; }
                impactAge = 0f;
            }
            if (impactAge >= 0f) { impactAge += Time.fixedDeltaTime; if (impactAge >= lifetimeAfterImpact) { Detonate(); return; } }
            if (age >= lifetime) Detonate();
        }

        bool Impacted(out bool enemy)
        {
            var team = GetComponent<TeamFilter>() ? GetComponent<TeamFilter>().teamIndex : TeamIndex.None;
            // An impact here is any living enemy core within 1.5 units, or reaching height 0 or
            // below, whereas the game's explosion reacts to physics collisions.
            enemy = FindObjectsOfType<HealthComponent>().Any(h => h.alive && h.body && h.body.teamComponent.teamIndex != team && Vector3.Distance(h.body.corePosition, transform.position) <= 1.5f);
            return enemy || transform.position.y <= 0f;
        }

        void Detonate()
        {
            done = true;
            var pc = GetComponent<ProjectileController>();
            var pd = GetComponent<ProjectileDamage>();
            var owner = pc ? pc.owner : null;
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = transform.position, scale = blastRadius }, true);
            if (lifetimeExpiredSound) Util.PlaySound(lifetimeExpiredSound.eventName, gameObject);
            if (pd)
                new BlastAttack
                {
                    attacker = owner, inflictor = gameObject, teamIndex = TeamComponent.GetObjectTeam(owner), position = transform.position, radius = blastRadius,
                    baseDamage = pd.damage * blastDamageCoefficient, crit = pd.crit, procCoefficient = blastProcCoefficient, falloffModel = falloffModel,
                    damageType = pd.damageType, damageColorIndex = pd.damageColorIndex, procChainMask = pc ? pc.procChainMask : default, bonusForce = bonusBlastForce
                }.Fire();
            if (fireChildren && childrenProjectilePrefab && pd)
                for (int i = 0; i < childrenCount; i++)
                    ProjectileManager.instance.FireProjectileServer(new FireProjectileInfo { projectilePrefab = childrenProjectilePrefab, position = transform.position + Vector3.up, rotation = Quaternion.Euler(-60f, i * 360f / Mathf.Max(childrenCount, 1), 0f), owner = owner, damage = pd.damage * childrenDamageCoefficient, crit = pd.crit });
            World.log($"{name} explodes at {transform.position} (radius {blastRadius:0.##})");
            Destroy(gameObject);
        }
    }

    /// <summary>Damages the bodies of other teams within its radius at a fixed rate.</summary>
    public class ProjectileDotZone : MonoBehaviour
    {
        public float damageCoefficient = 1f, fireFrequency = 1f, lifetime = 5f, radius = 5f, procCoefficient = 1f;
        float age, fireTimer;
        void FixedUpdate()
        {
            age += Time.fixedDeltaTime; fireTimer -= Time.fixedDeltaTime;
            var pc = GetComponentInParent<ProjectileController>();
            var pd = GetComponentInParent<ProjectileDamage>();
            if (fireTimer <= 0f && pd)
            {
                fireTimer = 1f / fireFrequency;
                var team = TeamComponent.GetObjectTeam(pc ? pc.owner : null);
                // This stub hits by distance from the zone's centre within its radius. The game's
                // dot zone runs an overlap attack over a hit box group and resets it at its own
                // frequency.
                foreach (var h in FindObjectsOfType<HealthComponent>().Where(h => h.alive && h.body && h.body.teamComponent.teamIndex != team && Vector3.Distance(h.body.corePosition, transform.position) <= radius).ToList())
                {
                    if (!this) return;
                    h.TakeDamage(new DamageInfo { attacker = pc ? pc.owner : null, inflictor = gameObject, damage = pd.damage * damageCoefficient, crit = pd.crit, position = h.body.corePosition, procCoefficient = procCoefficient, damageType = pd.damageType });
                }
            }
            if (age >= lifetime) Destroy(transform.root.gameObject);
        }
    }

    /// <summary>Every reset interval hits each body of another team whose core is inside one of its
    /// hit boxes (boxes of the hit box's scale around it).</summary>
    public class ProjectileOverlapAttack : MonoBehaviour
    {
        public float damageCoefficient = 1f, overlapProcCoefficient = 1f, resetInterval = -1f;
        float resetTimer;
        bool fired;
        void FixedUpdate()
        {
            resetTimer -= Time.fixedDeltaTime;
            if (fired && (resetInterval < 0f || resetTimer > 0f)) return;
            fired = true; resetTimer = resetInterval;
            var pc = GetComponent<ProjectileController>();
            var pd = GetComponent<ProjectileDamage>();
            var boxes = GetComponent<HitBoxGroup>() ? GetComponent<HitBoxGroup>().hitBoxes : new HitBox[0];
            var team = TeamComponent.GetObjectTeam(pc ? pc.owner : null);
            foreach (var h in FindObjectsOfType<HealthComponent>().Where(h => h.alive && h.body && h.body.teamComponent.teamIndex != team && boxes.Any(b => Inside(b.transform, h.body.corePosition))).ToList())
                h.TakeDamage(new DamageInfo { attacker = pc ? pc.owner : null, inflictor = gameObject, damage = (pd ? pd.damage : 0f) * damageCoefficient, crit = pd && pd.crit, position = h.body.corePosition, procCoefficient = (pc ? pc.procCoefficient : 1f) * overlapProcCoefficient, damageType = pd ? pd.damageType : default, damageColorIndex = pd ? pd.damageColorIndex : default, procChainMask = pc ? pc.procChainMask : default });
        }
        static bool Inside(Transform box, Vector3 point)
        {
            var local = box.InverseTransformPoint(point); var half = box.lossyScale * 0.5f;
            return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z;
        }
    }

    public class ProjectileTargetComponent : MonoBehaviour { public Transform target; }

    /// <summary>Flies at its speed, turning towards its target, until it dies.</summary>
    public class MissileController : MonoBehaviour
    {
        public float maxVelocity = 25f, deathTimer = 10f;
        float age;
        void FixedUpdate()
        {
            var target = GetComponent<ProjectileTargetComponent>() ? GetComponent<ProjectileTargetComponent>().target : null;
            // This stub turns to face the target at once on every step and flies at a constant
            // speed. The game's missile accelerates and turns towards its target gradually.
            if (target) transform.LookAt(target.GetComponent<CharacterBody>() ? target.GetComponent<CharacterBody>().corePosition : target.position);
            transform.position += transform.forward * maxVelocity * Time.fixedDeltaTime;
            age += Time.fixedDeltaTime;
            if (age >= deathTimer) Destroy(gameObject);
        }
    }

    /// <summary>Hits the first body of another team it touches once, with the projectile's damage, then goes
    /// away; on the ground it just goes away.</summary>
    public class ProjectileSingleTargetImpact : MonoBehaviour
    {
        public GameObject impactEffect;
        bool done;
        void FixedUpdate()
        {
            if (done) return;
            var pc = GetComponent<ProjectileController>();
            var pd = GetComponent<ProjectileDamage>();
            var team = TeamComponent.GetObjectTeam(pc ? pc.owner : null);
            var h = FindObjectsOfType<HealthComponent>().FirstOrDefault(h => h.alive && h.body && h.body.teamComponent.teamIndex != team && Vector3.Distance(h.body.corePosition, transform.position) <= 1.5f);
            if (!h && transform.position.y > 0f) return;
            done = true;
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = transform.position }, true);
            if (h && pd) h.TakeDamage(new DamageInfo { attacker = pc ? pc.owner : null, inflictor = gameObject, damage = pd.damage, crit = pd.crit, position = transform.position, procCoefficient = pc ? pc.procCoefficient : 1f, damageType = pd.damageType, damageColorIndex = pd.damageColorIndex, procChainMask = pc ? pc.procChainMask : default });
            Destroy(gameObject);
        }
    }
    /// <summary>
    /// Empty in this stub, whereas the game's component repeatedly fires lightning at enemies near
    /// the projectile.
    /// </summary>
    public class ProjectileProximityBeamController : MonoBehaviour { }
}

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        internal float arrivalTime;
        protected float distanceToTarget => target ? Vector3.Distance(origin, target.transform.position) : 0f;
        public virtual void Begin() { }
        public virtual void OnArrival() { }
    }

    public class OrbManager
    {
        public static OrbManager instance { get; } = new();
        readonly List<Orb> orbs = new();
        OrbManager() => World.onFixedStep += Tick;

        public void AddOrb(Orb orb)
        {
            orb.Begin();
            orb.arrivalTime = Time.fixedTime + orb.duration;
            orbs.Add(orb);
            World.log($"orb {orb.GetType().Name} flies for {orb.duration:0.##} s");
        }

        void Tick()
        {
            foreach (var o in orbs.Where(o => o.arrivalTime <= Time.fixedTime + 1e-4f).ToList())
            {
                orbs.Remove(o);
                World.log($"orb {o.GetType().Name} arrives");
                o.OnArrival();
            }
        }
    }

    /// <summary>Flies from the effect data's origin to its hurt box over its duration (the
    /// generic float), then plays its end effect there and goes away.</summary>
    public class OrbEffect : MonoBehaviour
    {
        public GameObject endEffect;
        public float endEffectScale = 1f;
        Vector3 start;
        Transform target;
        float duration, age;

        void Start()
        {
            var data = GetComponent<EffectComponent>()?.effectData;
            if (data == null) return;
            start = data.origin;
            duration = data.genericFloat;
            target = data.hurtBoxReference ? data.hurtBoxReference.transform : null;
        }

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            var end = target ? target.position : start;
            transform.position = Vector3.Lerp(start, end, duration > 0f ? Mathf.Clamp01(age / duration) : 1f);
            if (age < duration - 1e-4f) return;
            if (endEffect) EffectManager.SpawnEffect(endEffect, new EffectData { origin = end, scale = endEffectScale }, false);
            Destroy(gameObject);
        }
    }
}
