/*
 * Adds a stacking item: each damaging hit from its holder may drop an explosive stick or, under a
 * config switch, set off an instant blast beside the target. Init binds config, builds the
 * language entries and the item, builds the projectile and then registers the hook, in that order,
 * because building the projectile reads the SFX setting. The projectile and its impact effect are
 * built once into static fields, and the damage hook reads them on every proc. Crafting recipes
 * and per-character display rules come from overrides that the base item class calls.
 */
using BepInEx.Configuration;
using R2API;
using SolreFen.Modules;
using RoR2;
using RoR2.Projectile;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace SolreFen.Content
{
    /// <summary>
    /// ItemBase&lt;TNTBundle&gt; supplies the static instance that the damage hook uses to look up
    /// this item's ItemDef.
    /// </summary>
    public class TNTBundle : ItemBase<TNTBundle>
    {
        /// <summary>
        /// Holds the model with an ItemDisplay attached; every display rule below sets its
        /// followerPrefab to this same object.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;

        /// <summary>
        /// Built once in CreateProjectile from a cloned grenade; in the normal mode each proc fires
        /// a new instance of it.
        /// </summary>
        public static GameObject tntProjectile;
        /// <summary>
        /// Cloned explosion used as the projectile's impactEffect; its sound is fixed from
        /// enableSFX when it is built.
        /// </summary>
        public static GameObject tntProjectileImpactEffect;

        /// <summary>
        /// Read on every proc, so changing it at runtime switches between projectile and instant
        /// blast without a restart.
        /// </summary>
        public static ConfigEntry<bool> highPerformanceRework;
        /// <summary>
        /// Read only while CreateProjectile builds the effect, so a change applies only when that
        /// prefab is built again.
        /// </summary>
        public static ConfigEntry<bool> enableSFX;

        public override string ItemName => "Bundle of TNT";

        public override string ItemInternalName => "BundleOfTNT";

        public override string ItemLangTokenName => "TNT";

        public override string ItemPickupDesc => "Dealing damage scatters TNT!";

        /// <summary>
        /// The 200% per stack matches the 2 × stack × attacker damage used in both proc branches of
        /// the hook.
        /// </summary>
        public override string ItemFullDescription => "<style=cIsDamage>100%</style> chance when dealing damage to drop a stick of <style=cIsUtility>TNT</style> that explodes for <style=cIsDamage>200%</style> <style=cStack>(+200% per stack)</style> damage.";

        public override string ItemLore => "";

        public override ItemTier Tier => ItemTier.Tier3;

        public override string CorruptsItem => "";

        /// <summary>
        /// Loads from the asset bundle on every access, so CreateItemDisplayRules works on whatever
        /// object is returned at that moment.
        /// </summary>
        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlTntBundle");

        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texTNTBundleIcon");

        /// <summary>
        /// Order matters: CreateProjectile dereferences enableSFX, which stays null until
        /// CreateConfig binds it. Hooks comes last, so no proc can fire before tntProjectile
        /// exists.
        /// </summary>
        public override void Init(ConfigFile config)
        {
            CreateConfig(config);
            CreateLang();
            CreateItem();
            CreateProjectile();
            Hooks();
        }

        /// <summary>
        /// Every ingredient def is fetched with WaitForCompletion, which blocks until the
        /// addressable asset has loaded, so all three recipes are registered synchronously.
        /// </summary>
        protected override void CreateCraftableDef()
        {
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC3/Items/DronesDropDynamite/DronesDropDynamite.asset").WaitForCompletion(), 
                Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Missile/Missile.asset").WaitForCompletion(), ItemDef, 1);

            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC3/Items/DronesDropDynamite/DronesDropDynamite.asset").WaitForCompletion(),
                Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Scrap/ScrapRed.asset").WaitForCompletion(), ItemDef, 1);

            // Unlike the two calls above, this one passes this item's ItemDef first and the
            // dynamite def third, so the two items swap positions compared with the earlier
            // recipes.
            Helpers.NewCraftableDef(ItemDef,
                Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Scrap/ScrapGreen.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC3/Items/DronesDropDynamite/DronesDropDynamite.asset").WaitForCompletion(), 1);
        }

        private void CreateProjectile()
        {
            // Cloning leaves the original grenade untouched; the clone keeps the grenade's
            // controller, damage, movement and impact-explosion components, which are fetched next
            // and retuned.
            tntProjectile = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoGrenadeProjectile.prefab").WaitForCompletion(), "RobTNTProjectile");
            var projectileController = tntProjectile.GetComponent<ProjectileController>();
            var projectileDamage = tntProjectile.GetComponent<ProjectileDamage>();
            var projectileSimple = tntProjectile.GetComponent<ProjectileSimple>();
            var impactExplosion = tntProjectile.GetComponent<ProjectileImpactExplosion>();

            // Set before the effect is scaled below, because the sphere's size is derived from it:
            // 8 × 0.25 gives a local scale of 2.
            impactExplosion.blastRadius = 8f;

            // The false argument keeps this clone out of network registration; it is added as an
            // effect through ContentAddition further down instead.
            tntProjectileImpactEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/OmniExplosionVFXCommandoGrenade.prefab").WaitForCompletion(), "RobTNTImpact", false);
            // An empty sound name silences the impact effect; the choice is fixed into the prefab
            // here, once.
            if (enableSFX.Value) tntProjectileImpactEffect.GetComponent<EffectComponent>().soundName = "sfx_rob_tnt_impact";
            else tntProjectileImpactEffect.GetComponent<EffectComponent>().soundName = "";
            tntProjectileImpactEffect.transform.Find("Nova Sphere").transform.localScale = Vector3.one * impactExplosion.blastRadius * 0.25f;
            // Only the first nova sphere is kept and resized; the second is switched off.
            tntProjectileImpactEffect.transform.Find("Nova Sphere (1)").gameObject.SetActive(false);

            // The visual ghost comes from the mod's own bundle and gets a
            // ProjectileGhostController; its first child is shrunk to a quarter of its size.
            var ghost = PrefabAPI.InstantiateClone(RobAssets.mainAssetBundle.LoadAsset<GameObject>("TNTGhost"), "RobTNTGhost", false);
            ghost.AddComponent<ProjectileGhostController>();
            ghost.transform.GetChild(0).localScale = Vector3.one * 0.25f;
            RobAssets.ConvertAllRenderersToHopooShader(ghost, 0f);

            Helpers.SetGhostPrefab(projectileController, ghost);

            ContentAddition.AddEffect(tntProjectileImpactEffect);

            impactExplosion.lifetimeExpiredSound = Addressables.LoadAssetAsync<NetworkSoundEventDef>("RoR2/Base/Commando/nseCommandoGrenadeBounce.asset").WaitForCompletion();
            impactExplosion.offsetForLifetimeExpiredSound = 0.1f;
            // With both destroy flags off, the stick bounces instead of exploding on contact.
            // timerAfterImpact starts a 0.75 s fuse at the first impact, and a stick that never
            // lands explodes when its 12 s lifetime ends.
            impactExplosion.destroyOnEnemy = false;
            impactExplosion.destroyOnWorld = false;
            impactExplosion.timerAfterImpact = true;
            impactExplosion.falloffModel = RoR2.BlastAttack.FalloffModel.Linear;
            impactExplosion.lifetime = 12f;
            impactExplosion.lifetimeAfterImpact = 0.75f;
            impactExplosion.lifetimeRandomOffset = 0f;
            // The blast deals the projectile's full damage at the centre, and linear falloff
            // lowers it toward the 8-unit edge.
            impactExplosion.blastDamageCoefficient = 1f;
            // A zero blast proc coefficient means the hook's roll below is 100 × 0 = 0% for these
            // hits, so TNT damage never drops more TNT and cannot chain.
            impactExplosion.blastProcCoefficient = 0f;
            // Clears the grenade's child-projectile settings, so a detonation spawns nothing
            // further.
            impactExplosion.fireChildren = false;
            impactExplosion.childrenCount = 0;
            impactExplosion.childrenProjectilePrefab = null;
            impactExplosion.childrenDamageCoefficient = 0;
            // Every detonation plays the effect clone built above, with or without sound depending
            // on enableSFX.
            impactExplosion.impactEffect = tntProjectileImpactEffect;

            projectileController.startSound = "";
            projectileController.procCoefficient = 1f;

            projectileDamage.crit = false;
            // These prefab values are only defaults: the fire call in the hook supplies damage,
            // crit and a force of 2000 for each shot.
            projectileDamage.damage = 0;
            projectileDamage.damageColorIndex = DamageColorIndex.Default;
            projectileDamage.force = 1500;

            // Registers the finished prefab with the content system so ProjectileManager can fire
            // it.
            ContentAddition.AddProjectile(tntProjectile);
        }

        private void CreateConfig(ConfigFile config)
        {
            // Defaults to false, so the projectile mode is used unless the player turns this on.
            highPerformanceRework = Config.BindAndOptions(
                "Item: " + ItemInternalName,
                "High Performance Rework",
                false,
                "If true, item no longer spawns TNT. Instead, it explodes instantly like Brilliant Behemoth, at a random distance away from the proc position to try and simulate the damage falloff of the TNT projectiles. Use this if the TNT spam is a performance concern.",
                false);

            // Defaults to true, so the impact sound plays unless it is switched off.
            enableSFX = Config.BindAndOptions(
                "Item: " + ItemInternalName,
                "Enable SFX",
                true,
                "Set to false to disable the explosion SFX",
                true);
        }

        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            // The ItemDisplay is added to the object returned by ItemModel and holds the renderer
            // infos built by Utils.ItemDisplaySetup.
            ItemBodyModelPrefab = ItemModel;
            ItemBodyModelPrefab.AddComponent<ItemDisplay>().rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);

            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();
            // Each entry maps a character name to one ParentedPrefab rule. The model is parented
            // to the named child transform and placed with a local position, Euler angles and a
            // uniform scale, so moving the item on one character means editing only that entry's
            // three vectors.
            rules.Add("mdlCommandoDualies", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.00595f, -0.05929f, 0.22566f),
                    localAngles = new Vector3(54.556f, 40.95176f, 305.756f),
                    localScale = new Vector3(0.07975f, 0.07975f, 0.07975f)
                }
            });
            rules.Add("mdlHuntress", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0f, -0.08703f, 0.14618f),
                    localAngles = new Vector3(4.05035f, 30.11377f, 278.65f),
                    localScale = new Vector3(0.05912f, 0.05912f, 0.05912f)
                }
            });
            // Scales vary widely between entries, here 0.637 against 0.05 to 0.08 on the pelvis
            // entries above, because each is relative to its own child transform.
            rules.Add("mdlToolbot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.15583f, 2.72121f, -0.46965f),
                    localAngles = new Vector3(0.48756f, 22.05969f, 268.7971f),
                    localScale = new Vector3(0.63697f, 0.63697f, 0.63697f)
                }
            });
            rules.Add("mdlEngi", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    // Zero angles leave the model aligned with the CannonHeadR transform itself.
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "CannonHeadR",
                    localPos = new Vector3(0f, -0.03894f, -0.0076f),
                    localAngles = new Vector3(0f, 0f, 0f),
                    localScale = new Vector3(0.09299f, 0.09299f, 0.09299f)
                }
            });
            rules.Add("mdlMage", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.12002f, 0.3797f, -0.15628f),
                    localAngles = new Vector3(5.17962f, 332.7354f, 92.43581f),
                    localScale = new Vector3(0.04496f, 0.04496f, 0.04496f)
                }
            });
            rules.Add("mdlMerc", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.02208f, 0.07495f, 0.12644f),
                    localAngles = new Vector3(357.6615f, 16.34547f, 271.8424f),
                    localScale = new Vector3(0.07689f, 0.07689f, 0.07689f)
                }
            });
            rules.Add("mdlTreebot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Eye",
                    localPos = new Vector3(-0.01561f, 0.80158f, 0.3284f),
                    localAngles = new Vector3(4.73331f, 31.66467f, 283.3323f),
                    localScale = new Vector3(0.13783f, 0.13783f, 0.13783f)
                }
            });
            rules.Add("mdlLoader", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "MechHandL",
                    localPos = new Vector3(0f, 0.23896f, 0.0303f),
                    localAngles = new Vector3(332.3132f, 0f, 0f),
                    localScale = new Vector3(0.14219f, 0.14219f, 0.14219f)
                }
            });
            rules.Add("mdlCroco", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Head",
                    localPos = new Vector3(-0.09623f, 3.35012f, 1.49062f),
                    localAngles = new Vector3(0.80864f, 24.04765f, 268.1885f),
                    localScale = new Vector3(0.86606f, 0.86606f, 0.86606f)
                }
            });
            rules.Add("mdlCaptain", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "HandL",
                    localPos = new Vector3(0.003f, 0.23917f, 0.00304f),
                    localAngles = new Vector3(336.2979f, 45f, 0f),
                    localScale = new Vector3(0.11047f, 0.11047f, 0.11047f)
                }
            });
            rules.Add("mdlBandit2", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.26075f, -0.03148f, -0.0308f),
                    localAngles = new Vector3(18.09916f, 180f, 187.8967f),
                    localScale = new Vector3(0.04879f, 0.04879f, 0.04879f)
                }
            });
            rules.Add("RobDriverBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.23055f, 0.03596f, -0.03267f),
                    localAngles = new Vector3(42.27256f, 180f, 180f),
                    localScale = new Vector3(0.04879f, 0.04879f, 0.04879f)
                }
            });
            rules.Add("RobRavagerBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Sword",
                    localPos = new Vector3(0f, -0.15891f, -0.01772f),
                    localAngles = new Vector3(27.05436f, 180f, 180f),
                    localScale = new Vector3(0.04879f, 0.04879f, 0.04879f)
                }
            });
            rules.Add("RobHunkBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    // These values are far larger than elsewhere because localPos and localScale
                    // are measured in the Chest transform's own local units.
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(2.63505f, -5.59836f, -22.80815f),
                    localAngles = new Vector3(339.8856f, 56.34206f, 354.8722f),
                    localScale = new Vector3(4.21019f, 4.21019f, 4.21019f)
                }
            });
            // This entry and the next two use identical vectors, so all three characters carry the
            // item at the same offset from their Pelvis.
            rules.Add("RobBelmontBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.23751f, 0.03448f, 0.12381f),
                    localAngles = new Vector3(22.23837f, 49.10057f, 194.0074f),
                    localScale = new Vector3(0.04738f, 0.04738f, 0.04738f)
                }
            });
            rules.Add("RobDanteBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.23751f, 0.03448f, 0.12381f),
                    localAngles = new Vector3(22.23837f, 49.10057f, 194.0074f),
                    localScale = new Vector3(0.04738f, 0.04738f, 0.04738f)
                }
            });
            rules.Add("RocketRacBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.23751f, 0.03448f, 0.12381f),
                    localAngles = new Vector3(22.23837f, 49.10057f, 194.0074f),
                    localScale = new Vector3(0.04738f, 0.04738f, 0.04738f)
                }
            });
            rules.Add("Executioner2Body", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.25118f, -0.0075f, 0.00241f),
                    localAngles = new Vector3(17.83035f, 180f, 163.0085f),
                    localScale = new Vector3(0.04957f, 0.04957f, 0.04957f)
                }
            });
            rules.Add("NemCommandoBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.18887f, -0.00058f, 1.03965f),
                    localAngles = new Vector3(359.9614f, 348.6438f, 89.80801f),
                    localScale = new Vector3(0.35303f, 0.35303f, 0.35303f)
                }
            });
            rules.Add("ChirrBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "ShoulderL",
                    localPos = new Vector3(0.27618f, 0.37767f, 0f),
                    localAngles = new Vector3(11.86533f, 176.0856f, 161.5931f),
                    localScale = new Vector3(0.16852f, 0.16852f, 0.16852f)
                }
            });
            rules.Add("NemMercBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.25606f, 0.10018f, -0.07686f),
                    localAngles = new Vector3(15.82455f, 180f, 171.8965f),
                    localScale = new Vector3(0.05858f, 0.05858f, 0.05858f)
                }
            });
            // Characters without an entry in this dictionary get no display rule from it.
            return rules;
        }

        public override void Hooks()
        {
            // An On hook on HealthComponent.TakeDamage, so every damage instance passes through
            // the handler below.
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
        }

        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // The original damage runs first, so the triggering hit resolves before any TNT or
            // blast is produced.
            orig(self, damageInfo);

            if (damageInfo.attacker)
            {
                // Attackers without a CharacterBody are ignored.
                CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                if (attackerBody)
                {
                    // A master is required because Util.CheckRoll takes it for the attacker's
                    // luck; the inventory is needed for the stack count.
                    if (attackerBody.inventory && attackerBody.master)
                    {
                        // instance is the ItemBase singleton, so this counts copies of this item
                        // only.
                        int stack = attackerBody.inventory.GetItemCount(instance.ItemDef);
                        if (stack > 0)
                        {
                            // The chance is 100 × procCoefficient: a hit with coefficient 1.0
                            // always procs, 0.5 procs half the time, and 0 never does, which
                            // includes this item's own explosions. Zero-damage hits are excluded
                            // before the roll.
                            if (damageInfo.damage > 0f && Util.CheckRoll(100f * damageInfo.procCoefficient, attackerBody.master))
                            {
                                // Instant branch: one BlastAttack at a random point 3 to 8 units
                                // from the target with radius 8, so under linear falloff the
                                // farther the point lands, the weaker the hit on the target.
                                if (highPerformanceRework.Value)
                                {
                                    // This fallback is used when the victim has no body; the next
                                    // line replaces it with the body's core position whenever a
                                    // body exists.
                                    Vector3 position = damageInfo.position + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(3f, 8f);

                                    if (self && self.body) position = self.body.corePosition + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(3f, 8f);

                                    // Example: 3 stacks and 12 attacker damage give 2 × 3 × 12 =
                                    // 72 base damage before falloff. Crit copies the triggering
                                    // hit, and NeverHitSelf keeps the attacker out of the blast.
                                    var attack = new BlastAttack
                                    {
                                        attacker = attackerBody.gameObject,
                                        attackerFiltering = AttackerFiltering.NeverHitSelf,
                                        baseDamage = 2f * stack * attackerBody.damage,
                                        baseForce = 100f,
                                        bonusForce = Vector3.zero,
                                        crit = damageInfo.crit,
                                        damageColorIndex = DamageColorIndex.DeathMark,
                                        damageType = DamageType.Generic,
                                        falloffModel = BlastAttack.FalloffModel.Linear,
                                        impactEffect = EffectIndex.Invalid,
                                        inflictor = attackerBody.gameObject,
                                        losType = BlastAttack.LoSType.NearestHit,
                                        position = position,

                                        // Trying to minimize performance cost
                                        procChainMask = default,
                                        procCoefficient = 0f,
                                        radius = 8f,
                                        teamIndex = attackerBody.teamComponent.teamIndex
                                    };
                                    // Fires on the spot with procCoefficient 0, so none of its
                                    // hits can trigger this item again or carry a proc chain.
                                    attack.Fire();
                                    // The visual is a separate effect sent to clients (transmit
                                    // true) at scale 4, because the BlastAttack's impactEffect is
                                    // Invalid and spawns no per-hit effect.
                                    EffectManager.SpawnEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFXQuick"), new EffectData
                                    {
                                        origin = position,
                                        rotation = Quaternion.identity,
                                        scale = 4f
                                    }, true);
                                }
                                else
                                {
                                    // Spawns at the victim's core position, falling back to the
                                    // hit position when there is no body.
                                    Vector3 position = damageInfo.position;
                                    if (self && self.body) position = self.body.corePosition;

                                    // A random rotation with a 10-speed override tosses the stick
                                    // in a random direction. Damage uses the same 2 × stack ×
                                    // damage formula, but crit is rolled fresh from the attacker's
                                    // crit chance without luck, unlike the instant branch, which
                                    // reuses the hit's crit.
                                    ProjectileManager.instance.FireProjectileServer(new FireProjectileInfo
                                    {
                                        crit = Util.CheckRoll(attackerBody.crit, 0f, null),
                                        damage = 2f * stack * attackerBody.damage,
                                        damageColorIndex = DamageColorIndex.DeathMark,
                                        force = 2000,
                                        owner = attackerBody.gameObject,
                                        position = position,
                                        procChainMask = default,
                                        projectilePrefab = tntProjectile,
                                        rotation = Quaternion.Euler(new Vector3(UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f))),
                                        speedOverride = 10f,
                                        _speedOverride = 10f,
                                        useFuseOverride = false,
                                        useSpeedOverride = true,
                                    }, null, 0, 0d);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
