/*
 * Adds a void item that, on the server, throws a flaming projectile whenever its holder activates
 * their primary skill, and then flies back to them. Init builds the config, the ready buff, the
 * item, the projectile, the return visuals and the inventory hook, in that order. The item's ready
 * buff gates the cycle. BidentBehavior consumes the buff to fire the projectile. The projectile's
 * impact spawns a Hellfire child that ticks area damage. When the projectile goes away,
 * BidentReturn launches a BidentOrb back to the owner, and its arrival restores the buff. All
 * pieces share the prefabs and buff held in Bident's static fields.
 */
using BepInEx.Configuration;
using System;
using UnityEngine;
using RoR2;
using RoR2.Items;
using RoR2.Projectile;
using R2API;
using R2API.Utils;
using RoR2.Orbs;
using static SolreFen.Modules.Helpers;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using RoR2.EntityLogic;
using System.Runtime.CompilerServices;
using SolreFen.Components;

namespace SolreFen.Content
{
    /// <summary>
    /// Item definition that builds every prefab, effect and buff the other classes here read
    /// through its static fields.
    /// </summary>
    public class Bident : ItemBase<Bident>
    {
        public override string ItemName => "Accursed Bident";

        public override string ItemInternalName => "Bident";

        public override string ItemLangTokenName => "BIDENT";

        public override string ItemPickupDesc => "Activating your Primary skill throws a Bident that strikes with savage hellfire and then returns to you. <style=cIsVoid>Corrupts all Tridents of Retribution.</style>";

        public override string ItemFullDescription => "Activating your <style=cIsUtility>Primary</style> skill throws a Bident that deals <style=cIsDamage>4x100%</style> <style=cStack>(+100% per stack)</style> base damage. Can't be thrown again until it returns to you. <style=cIsVoid>Corrupts all Tridents of Retribution.</style>";

        public override string ItemLore => "";

        public override ItemTier Tier => ItemTier.VoidTier3;

        public override string CorruptsItem => "TRIDENT";

        public override GameObject ItemModel => Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlBident");

        public override Sprite ItemIcon => Modules.RobAssets.mainAssetBundle.LoadAsset<Sprite>("texBidentIcon");
        /// <summary>
        /// Display model loaded in CreateItemDisplayRules; CreateVisuals clones it onto the orb
        /// effect, so it must be set before CreateVisuals runs.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;

        public static GameObject bidentProjectile;

        public static GameObject bidentProjectileImpactEffect;
        public static GameObject bidentHellfire;
        public static GameObject bidentReturnEffect;

        /// <summary>
        /// Present on a holder while the bident can be thrown; removed on throw and given back when
        /// the return orb arrives.
        /// </summary>
        public static BuffDef bidentReadyBuff;

        public static GameObject orbEffect;

        /// <summary>
        /// Read once in CreateProjectile, so changing either value only takes effect when the
        /// prefabs are next built.
        /// </summary>
        public static ConfigEntry<bool> enableLightningEffect;

        public static ConfigEntry<string> impactSoundString;

        /// <summary>
        /// Order matters: CreateProjectile reads both config entries, and CreateVisuals needs
        /// bidentReturnEffect from CreateProjectile to use as the orb's end effect.
        /// </summary>
        public override void Init(ConfigFile config)
        {
            CreateConfig(config);
            CreateLang();
            CreateBuffs();
            CreateItem();
            CreateProjectile();
            CreateVisuals();
            Hooks();
        }

        /// <summary>
        /// Builds the networked effect that draws the bident flying home, restyling a cloned orb
        /// effect and attaching a copy of the display model.
        /// </summary>
        private void CreateVisuals()
        {
            orbEffect = PrefabAPI.InstantiateClone(Resources.Load<GameObject>("Prefabs/Effects/OrbEffects/InfusionOrbEffect"), "RobBidentOrbEffect", true);
            // Added only when the clone lacks one.
            if (!orbEffect.GetComponent<NetworkIdentity>()) orbEffect.AddComponent<NetworkIdentity>();

            var trail = orbEffect.transform.Find("TrailParent").Find("Trail").GetComponent<TrailRenderer>();
            trail.widthMultiplier = 0.35f;
            trail.material = Addressables.LoadAssetAsync<Material>("RoR2/Base/MagmaWorm/matMagmaWormFireballTrail.mat").WaitForCompletion();

            var sphereMat = Addressables.LoadAssetAsync<Material>("RoR2/Base/Loader/matOmniRing2Loader.mat").WaitForCompletion();
            // Materials are instantiated before retinting so that the shared base assets, and
            // everything else using them, keep their look.
            var sphereMatInstance = UnityEngine.Object.Instantiate(sphereMat);
            sphereMatInstance.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampHelfire.png").WaitForCompletion());
            sphereMatInstance.SetColor("_TintColor", Color.white);

            var glowMat = Addressables.LoadAssetAsync<Material>("RoR2/Base/Grandparent/matGrandParentSunGlow.mat").WaitForCompletion();
            var glowMatInstance = UnityEngine.Object.Instantiate(glowMat);
            glowMatInstance.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampHuntressSoft2.png").WaitForCompletion());
            glowMatInstance.SetColor("_TintColor", Color.white);

            orbEffect.transform.Find("VFX").Find("Core").GetComponent<ParticleSystemRenderer>().material = sphereMatInstance;
            orbEffect.transform.Find("VFX").localScale = Vector3.one * 0.5f;
            orbEffect.transform.Find("VFX").Find("Core").localScale = Vector3.one * 3f;
            orbEffect.transform.Find("VFX").Find("PulseGlow").GetComponent<ParticleSystemRenderer>().material = glowMatInstance;
            orbEffect.transform.Find("VFX").Find("PulseGlow").localScale = Vector3.one * 0.5f;

            // Plays the return burst when the orb effect reaches its target; null if
            // CreateProjectile has not run yet.
            orbEffect.GetComponent<OrbEffect>().endEffect = bidentReturnEffect;

            var orbVisual = UnityEngine.Object.Instantiate(ItemBodyModelPrefab);
            orbVisual.transform.parent = orbEffect.transform;
            // Offset and rotated so the attached model trails behind the orb's center along its
            // flight direction.
            orbVisual.transform.localPosition = new Vector3(0f, 0f, -1.5f);
            orbVisual.transform.localRotation = Quaternion.Euler(new Vector3(0f, 0f, 90f));
            orbVisual.transform.localScale = Vector3.one * 4f;

            Modules.RobAssets.AddNewEffectDef(orbEffect);
        }

        private void CreateBuffs()
        {
            bidentReadyBuff = Modules.Buffs.AddNewBuff("buffRobBidentReady", null, Color.red, isCooldown: false, canStack: false, isDebuff: false);
        }

        /// <summary>
        /// Builds the impact effect, the return effect, the Hellfire child projectile and the
        /// thrown projectile, then registers both projectiles.
        /// </summary>
        private void CreateProjectile()
        {
            // Picks one of two impact effects: a shrunk, red, lighter-shake lightning strike with
            // its own sound, or a plain loader impact that plays the configured sound.
            if (enableLightningEffect.Value == true)
            {
                bidentProjectileImpactEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Lightning/LightningStrikeImpact.prefab").WaitForCompletion(), "RobBidentImpact");
                bidentProjectileImpactEffect.transform.Find("PostProcess").gameObject.SetActive(false);
                bidentProjectileImpactEffect.transform.Find("LightningRibbon").GetComponent<ParticleSystemRenderer>().trailMaterial = Addressables.LoadAssetAsync<Material>("RoR2/Base/MagmaWorm/matMagmaWormFireballTrail.mat").WaitForCompletion();
                bidentProjectileImpactEffect.transform.Find("LightningRibbon").transform.localScale = new Vector3(0.75f, 0.3f, 0.75f);
                bidentProjectileImpactEffect.transform.Find("Flash Lines").gameObject.SetActive(false);
                bidentProjectileImpactEffect.transform.Find("Ring").gameObject.SetActive(false);
                bidentProjectileImpactEffect.transform.Find("Flash").localScale *= 0.15f;
                bidentProjectileImpactEffect.transform.Find("Point light").GetComponent<Light>().color = Color.red;
                bidentProjectileImpactEffect.transform.Find("Sphere").localScale *= 0.5f;
                bidentProjectileImpactEffect.transform.Find("Sphere").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/DLC1/VoidSurvivor/matVoidSuvivorEnterCorruptionSphere2.mat").WaitForCompletion();
                bidentProjectileImpactEffect.GetComponentInChildren<Light>().range *= 0.25f;
                bidentProjectileImpactEffect.GetComponent<ShakeEmitter>().wave.amplitude *= 0.1f;
                Modules.RobAssets.AddNewEffectDef(bidentProjectileImpactEffect, "sfx_rob_bident_lightning");
            }
            else
            {
                bidentProjectileImpactEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Loader/OmniImpactVFXLoaderLightning.prefab").WaitForCompletion(), "RobBridentImpact");
                // The same configured string is both played on spawn and passed to the effect def;
                // the config text says a blank string means no sound.
                bidentProjectileImpactEffect.AddComponent<PlaySoundOnAwake>().soundString = impactSoundString.Value;
                Modules.RobAssets.AddNewEffectDef(bidentProjectileImpactEffect, impactSoundString.Value);
            }

            bidentReturnEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercExposeConsumeEffect.prefab").WaitForCompletion(), "RobBidentReturnEffect");
            var returnMatSource = Addressables.LoadAssetAsync<Material>("RoR2/Base/Merc/matMercExposed.mat").WaitForCompletion();
            var returnMatInstance = UnityEngine.Object.Instantiate(returnMatSource);
            returnMatInstance.SetColor("_TintColor", Color.red);
            returnMatInstance.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampGolem.png").WaitForCompletion());
            bidentReturnEffect.transform.Find("Visual, Consumed/PulseEffect, Ring (1)").gameObject.GetComponent<ParticleSystemRenderer>().material = returnMatInstance;
            bidentReturnEffect.transform.Find("Visual, Consumed/PulseEffect, Backdrop").gameObject.SetActive(false);
            bidentReturnEffect.transform.Find("Visual, Consumed/PulseEffect, Slash").gameObject.SetActive(false);
            Modules.RobAssets.AddNewEffectDef(bidentReturnEffect);

            // The zap cone clone keeps its projectile networking, but its own beam and event
            // components are destroyed so that Hellfire alone decides when it damages and when it
            // ends.
            bidentHellfire = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Loader/LoaderZapCone.prefab").WaitForCompletion(), "RobBidentHellfire", true);
            UnityEngine.Object.Destroy(bidentHellfire.GetComponent<ProjectileProximityBeamController>());
            UnityEngine.Object.Destroy(bidentHellfire.GetComponent<DelayedEvent>());
            UnityEngine.Object.Destroy(bidentHellfire.GetComponent<StartEvent>());
            bidentHellfire.AddComponent<Hellfire>();

            // Built from a grenade projectile so it inherits ProjectileController,
            // ProjectileDamage and ProjectileImpactExplosion; BidentReturn on it starts the trip
            // home.
            bidentProjectile = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoGrenadeProjectile.prefab").WaitForCompletion(), "RobBidentProjectile", true);
            bidentProjectile.AddComponent<RocketRotation>();
            bidentProjectile.AddComponent<DelayedGravity>();
            bidentProjectile.AddComponent<BidentReturn>();

            ProjectileController projectileController = bidentProjectile.GetComponent<ProjectileController>();
            ProjectileDamage damageComponent = bidentProjectile.GetComponent<ProjectileDamage>();
            ProjectileImpactExplosion impactExplosion = bidentProjectile.GetComponent<ProjectileImpactExplosion>();

            impactExplosion.blastRadius = 2f;

            // The ghost is the visual each client sees following the projectile; it plays the
            // throw sound when it spawns.
            GameObject ghost = PrefabAPI.InstantiateClone(Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("BidentGhost"), "RobBidentGhost", false);
            ghost.AddComponent<ProjectileGhostController>();
            ghost.AddComponent<PlaySoundOnAwake>().soundString = "sfx_rob_trident_throw";

            Modules.RobAssets.ConvertAllRenderersToHopooShader(ghost);
            Modules.Helpers.SetGhostPrefab(projectileController, ghost);

            var trailMaterial = Addressables.LoadAssetAsync<Material>("RoR2/Base/MagmaWorm/matMagmaWormFireballTrail.mat").WaitForCompletion();

            // Gives every trail on the ghost the same fire trail material as the orb effect, so
            // both legs of the flight match.
            foreach (TrailRenderer trailRenderer in ghost.GetComponentsInChildren<TrailRenderer>())
            {
                if (trailRenderer)
                    trailRenderer.material = trailMaterial;
            }

            impactExplosion.lifetimeExpiredSound = null;
            impactExplosion.offsetForLifetimeExpiredSound = 0.1f;
            // The projectile is not destroyed on the first contact. With timerAfterImpact set and
            // lifetimeAfterImpact 0, the impact starts a zero-length timer, so it explodes and
            // ends right at the hit. The 50 second lifetime only limits a throw that never hits
            // anything.
            impactExplosion.destroyOnEnemy = false;
            impactExplosion.destroyOnWorld = false;
            impactExplosion.timerAfterImpact = true;
            impactExplosion.falloffModel = BlastAttack.FalloffModel.Linear;

            impactExplosion.lifetime = 50f;
            impactExplosion.lifetimeAfterImpact = 0f;
            impactExplosion.lifetimeRandomOffset = 0f;

            // With blast and children coefficients of 1, the description's 4x100% lines up with
            // one impact blast plus the three ticks of the single Hellfire child (fireCount 3).
            impactExplosion.blastDamageCoefficient = 1f;
            impactExplosion.blastProcCoefficient = 1f;

            impactExplosion.fireChildren = true;
            impactExplosion.childrenCount = 1;
            impactExplosion.childrenProjectilePrefab = bidentHellfire;
            impactExplosion.childrenDamageCoefficient = 1f;
            impactExplosion.impactEffect = bidentProjectileImpactEffect;

            projectileController.startSound = "";
            projectileController.procCoefficient = 1f;

            damageComponent.crit = false;
            // Zero on the prefab; the damage passed to FireProjectile in BidentBehavior.Fire is
            // what each throw carries.
            damageComponent.damage = 0f;
            damageComponent.damageColorIndex = DamageColorIndex.Default;
            damageComponent.damageType = DamageType.Silent;
            damageComponent.force = 0f;

            ContentAddition.AddProjectile(bidentProjectile);
            ContentAddition.AddProjectile(bidentHellfire);
        }

        private void CreateConfig(ConfigFile config)
        {
            // Both entries sit under one config section; the defaults keep the lightning impact
            // and the bident impact sound.
            enableLightningEffect = Modules.Config.BindAndOptions("Item: Bident", "Enable Lightning Effect", true, "Set to false to remove the lightning VFX on impact");
            impactSoundString = Modules.Config.BindAndOptions("Item: Bident", "Impact Sound String", "sfx_rob_trident_impact", "The sound that plays when the Bident hits something. Leave blank for no sound at all.");
        }

        /// <summary>
        /// Loads the display model, gives it an ItemDisplay and BidentDisplayController, and maps
        /// each character's model or body name to where that model is parented.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            ItemBodyModelPrefab = Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayBident");

            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Modules.Utils.ItemDisplaySetup(ItemBodyModelPrefab);
            ItemBodyModelPrefab.AddComponent<BidentDisplayController>();

            // Each entry parents the same ItemBodyModelPrefab to a named child transform of that
            // character, with a per-character offset, rotation and scale.
            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();

            // Implemented
            rules.Add("mdlCommandoDualies", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.07764F, 0.04554F, -0.25754F),
                    localAngles = new Vector3(296.1814F, 63.53795F, 26.32158F),
                    localScale = new Vector3(1.93137F, 1.93137F, 1.93137F),
                }
            });
            rules.Add("mdlHuntress", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.05894F, -0.06162F, -0.14143F),
                    localAngles = new Vector3(305.5684F, 79.40447F, 352.06F),
                    localScale = new Vector3(1.55077F, 1.55077F, 1.55077F),
                }
            });
            rules.Add("mdlToolbot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "LowerArmL",
                    localPos = new Vector3(1.11347F, 1.00909F, -0.46193F),
                    localAngles = new Vector3(276.5597F, 104.4454F, 103.9028F),
                    localScale = new Vector3(17.30232F, 17.30232F, 17.30232F),
                }
            });
            rules.Add("mdlEngi", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.24042F, 0.09188F, -0.25698F),
                    localAngles = new Vector3(289.4335F, 85.38448F, 184.2397F),
                    localScale = new Vector3(2.20071F, 2.20071F, 2.20071F),
                }
            });
            rules.Add("mdlMage", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.01937F, -0.27309F, -0.25668F),
                    localAngles = new Vector3(274.7674F, 59.73555F, 225.6058F),
                    localScale = new Vector3(2f, 2f, 2f),
                }
            });
            rules.Add("mdlMerc", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "HandL",
                    localPos = new Vector3(-0.09395F, 0.1258F, -0.036F),
                    localAngles = new Vector3(0F, 249.0321F, 0F),
                    localScale = new Vector3(2.48407F, 2.48407F, 2.48407F),
                }
            });
            rules.Add("mdlTreebot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FlowerBase",
                    localPos = new Vector3(-0.91623F, 2.79036F, 0.33554F),
                    localAngles = new Vector3(78.47236F, 120.75F, 281.6509F),
                    localScale = new Vector3(4.87154F, 4.87154F, 4.87154F),
                }
            });
            rules.Add("mdlLoader", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "MechHandL",
                    localPos = new Vector3(-0.03364F, -0.31763F, 0.12477F),
                    localAngles = new Vector3(274.6371F, 0F, 74.36546F),
                    localScale = new Vector3(2.01601F, 2.01601F, 2.01601F),
                }
            });
            rules.Add("mdlCroco", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "LowerArmL",
                    localPos = new Vector3(-0.81186F, 1.22193F, 0.09156F),
                    localAngles = new Vector3(278.9285F, 61.67479F, 298.6179F),
                    localScale = new Vector3(21.55685F, 21.55685F, 21.55685F),
                }
            });
            rules.Add("mdlCaptain", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "LowerArmL",
                    localPos = new Vector3(0.01283F, 0.54638F, -0.00288F),
                    localAngles = new Vector3(277.5837F, 282.9926F, 180F),
                    localScale = new Vector3(2.56903F, 2.56903F, 1.74518F),
                }
            });
            rules.Add("mdlBandit2", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "MuzzleShotgun",
                    localPos = new Vector3(-0.03394F, -0.00863F, 0.00002F),
                    localAngles = new Vector3(0F, 0F, 0F),
                    localScale = new Vector3(2.64932F, 2.64932F, 1.52403F),
                }
            });

            // Modded - Direct Fit
            rules.Add("RobDriverBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.01114f, 0.01706f, -0.20639f),
                    localAngles = new Vector3(299.148f, 86.86702f, 182.3423f),
                    localScale = new Vector3(2.68796f, 2.68796f, 2.68796f),
                }
            });
            rules.Add("RobRavagerBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Sword",
                    localPos = new Vector3(0.06126f, 0.36585f, 0.00003f),
                    localAngles = new Vector3(270f, 0f, 0f),
                    localScale = new Vector3(2.94562f, 2.94562f, 2.94562f),
                }
            });
            rules.Add("RobHunkBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-9.14780f, 2.32206f, -13.87299f),
                    localAngles = new Vector3(285.5569f, 82.02939f, 209.9158f),
                    localScale = new Vector3(217.0586f, 217.0586f, 217.0586f),
                }
            });
            rules.Add("RobBelmontBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.01114f, 0.01706f, -0.20639f),
                    localAngles = new Vector3(299.148f, 86.86702f, 182.3423f),
                    localScale = new Vector3(2.68796f, 2.68796f, 2.68796f),
                }
            });
            rules.Add("RobDanteBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.01114f, 0.01706f, -0.20639f),
                    localAngles = new Vector3(299.148f, 86.86702f, 182.3423f),
                    localScale = new Vector3(2.68796f, 2.68796f, 2.68796f),
                }
            });
            rules.Add("RocketRacBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Muzzle",
                    localPos = new Vector3(0f, -0.18707f, -0.28194f),
                    localAngles = new Vector3(356.3084f, 0f, 90f),
                    localScale = new Vector3(3.13996f, 3.13996f, 3.13996f),
                }
            });

            return rules;
        }

        public override void Hooks()
        {
            // Every inventory change on any body goes through the handler below.
            On.RoR2.CharacterBody.OnInventoryChanged += CharacterBody_OnInventoryChanged;
        }

        private static void CharacterBody_OnInventoryChanged(On.RoR2.CharacterBody.orig_OnInventoryChanged orig, CharacterBody self)
        {
            // The original runs first, so the item count read next is already the updated one.
            orig(self);
            if (self && NetworkServer.active)
            {
                // Server only. Passing the current stack count keeps BidentBehavior's stack in
                // step, and a count of 0 lets the body drop the behavior, which fires OnDisable
                // and strips the ready buff.
                self.AddItemBehavior<BidentBehavior>(self.inventory.GetItemCount(instance.ItemDef));
            }
        }
    }

    /// <summary>
    /// Server-side per-holder logic: on primary activation it spends the ready buff and throws one
    /// bident. It cannot throw again until the buff comes back.
    /// </summary>
    public class BidentBehavior : CharacterBody.ItemBehavior
    {
        /// <summary>
        /// Damage is body.damage × (base + perStack × (stack − 1)), which is body.damage × stack.
        /// For example, damage 12 with 3 stacks gives 12 × (1 + 1 × 2) = 36.
        /// </summary>
        const float damageCoefficientBase = 1f;
        const float damageCoefficientPerStack = 1f;

        SkillLocator skillLocator;
        InputBankTest inputBank;

        /// <summary>
        /// Starting disabled keeps OnEnable from running the moment the component is added, before
        /// body is assigned; it runs once the behavior is enabled afterwards.
        /// </summary>
        void Awake()
        {
            enabled = false;
        }

        void OnEnable()
        {
            if (body)
            {
                // Server-side event, so throws are only decided on the server, matching the
                // server-only hook that adds this behavior.
                body.onSkillActivatedServer += OnSkillActivated;

                skillLocator = body.GetComponent<SkillLocator>();
                inputBank = body.GetComponent<InputBankTest>();

                // Grants the first throw, but only if the buff is missing. That way an enable
                // after a disable does not stack a second one.
                if (!body.HasBuff(Bident.bidentReadyBuff)) body.AddBuff(Bident.bidentReadyBuff);
            }
        }

        void OnDisable()
        {
            if (body)
            {
                body.onSkillActivatedServer -= OnSkillActivated;
                // Loops until no stack of the buff remains, so a holder who loses the item keeps
                // none.
                while (body.HasBuff(Bident.bidentReadyBuff))
                {
                    body.RemoveBuff(Bident.bidentReadyBuff);
                }
            }
            inputBank = null;
            skillLocator = null;
        }

        private void OnSkillActivated(GenericSkill skill)
        {
            // Only the primary slot counts, and only while the buff is held. A primary pressed
            // while the bident is still out does nothing here. A null skillLocator makes the
            // comparison false.
            if (skillLocator?.primary == skill && body.GetBuffCount(Bident.bidentReadyBuff) > 0)
            {
                // The buff is removed before firing; it returns only through BidentOrb.OnArrival.
                body.RemoveBuff(Bident.bidentReadyBuff);
                Fire();
            }
        }

        void Fire()
        {
            Ray aimRay = GetAimRay();

            // The crit is rolled per throw from the body's crit chance, and the owner is passed so
            // that BidentReturn can later find who to fly back to.
            ProjectileManager.instance.FireProjectile(Bident.bidentProjectile, aimRay.origin, Util.QuaternionSafeLookRotation(aimRay.direction), gameObject, body.damage * (damageCoefficientBase + damageCoefficientPerStack * (stack - 1)), 0f, Util.CheckRoll(body.crit, body.master), DamageColorIndex.Bleed);
        }

        /// <summary>
        /// Prefers the input bank's aim. Without one, it falls back to the holder's position and
        /// facing.
        /// </summary>
        private Ray GetAimRay()
        {
            if (inputBank)
            {
                return new Ray(inputBank.aimOrigin, inputBank.aimDirection);
            }
            return new Ray(transform.position, transform.forward);
        }
    }

    /// <summary>
    /// Child of the bident's impact. It waits timeBetweenTicks between blasts and deals fireCount 2
    /// m area hits at its own position, using the damage, crit and owner copied from its
    /// projectile.
    /// </summary>
    public class Hellfire : MonoBehaviour
    {
        public GameObject attacker;
        public float damage;
        public bool isCrit;

        /// <summary>
        /// Counts down each physics step; Awake starts it at a full interval, so the first tick
        /// comes roughly 0.25 s after spawn rather than at once.
        /// </summary>
        float fireStopwatch;

        public int fireCount = 3;
        public float timeBetweenTicks = 0.25f;

        ProjectileController projectileController;
        ProjectileDamage projectileDamage;

        private void Awake()
        {
            fireStopwatch = timeBetweenTicks;
        }

        /// <summary>
        /// Runs after the projectile setup has filled in the owner and damage on the components,
        /// which is why the copy is made here and not in Awake.
        /// </summary>
        void Start()
        {
            projectileController = GetComponent<ProjectileController>();
            projectileDamage = GetComponent<ProjectileDamage>();
            attacker = projectileController.owner;
            damage = projectileDamage.damage;
            isCrit = projectileDamage.crit;
        }

        void FixedUpdate()
        {
            fireStopwatch -= Time.fixedDeltaTime;

            // Ends once the owner object is gone or every tick is spent. With the defaults, ticks
            // land near 0.25, 0.5 and 0.75 s, and the next step after the third one destroys the
            // object.
            if (!attacker || fireCount <= 0)
            {
                Destroy(gameObject);
            }
            else if (fireStopwatch <= 0f)
            {
                Fire();
            }
        }

        void Fire()
        {
            // The count and timer update before the server check, so every copy of this object
            // keeps the same schedule.
            fireCount--;
            fireStopwatch = timeBetweenTicks;

            // Only the server deals damage; the effect and sound below run wherever this component
            // ticks.
            if (NetworkServer.active)
            {
                BlastAttack blastAttack = new BlastAttack
                {
                    attacker = attacker,
                    procChainMask = default,
                    impactEffect = EffectIndex.Invalid,
                    losType = BlastAttack.LoSType.None,
                    damageColorIndex = DamageColorIndex.Default,
                    damageType = DamageType.Generic,
                    procCoefficient = 1f,
                    bonusForce = Vector3.zero,
                    baseForce = 0f,

                    baseDamage = damage,
                    falloffModel = BlastAttack.FalloffModel.None,
                    radius = 2f,
                    position = transform.position,
                    attackerFiltering = AttackerFiltering.NeverHitSelf,
                    teamIndex = projectileController.teamFilter.teamIndex,
                    inflictor = attacker,

                    crit = isCrit
                };
                blastAttack.Fire();
            }

            // Spawned locally without network transmission, since each copy ticking here spawns
            // its own effect.
            EffectManager.SpawnEffect(Bident.bidentProjectileImpactEffect, new EffectData { origin = transform.position, scale = 1f}, false);
            Util.PlaySound("Play_env_meridian_lunarStorm_bolt_strike", gameObject);
        }
    }

    /// <summary>
    /// Starts the return flight when the thrown projectile is disabled, which includes when it is
    /// destroyed at impact or when its lifetime ends.
    /// </summary>
    public class BidentReturn : MonoBehaviour
    {
        ProjectileController projectileController;

        private void Awake()
        {
            projectileController = GetComponent<ProjectileController>();
        }

        void OnDisable()
        {
            // Only the server launches orbs, and only to an owner whose body exists and is alive.
            // Otherwise nothing is launched, and the ready buff is not restored by this path.
            if (NetworkServer.active)
            {
                if (projectileController && projectileController.owner)
                {
                    CharacterBody ownerBody = projectileController.owner.GetComponent<CharacterBody>();
                    if (ownerBody)
                    {
                        if (ownerBody.healthComponent && ownerBody.healthComponent.alive)
                        {
                            BidentOrb bidentOrb = new BidentOrb();
                            bidentOrb.origin = transform.position;
                            // Aims at the owner's main hurt box; the orb's arrival is what hands
                            // the buff back.
                            bidentOrb.target = Util.FindBodyMainHurtBox(ownerBody);
                            OrbManager.instance.AddOrb(bidentOrb);
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// The bident's return flight: the twin of TridentOrb, with the bident's effect and ready buff.
    /// </summary>
    public class BidentOrb : Orb
    {
        public override void Begin()
        {
            // Travels at 30 units per second with a 0.5 s floor. For example, 60 units gives 2 s,
            // while 9 units gives 0.3 s, which is raised to 0.5 s.
            duration = distanceToTarget / 30f;
            if (duration <= 0.5f) duration = 0.5f;
            EffectData effectData = new EffectData
            {
                origin = origin,
                genericFloat = duration
            };
            // The hurt box reference lets the effect follow the owner as they move, and
            // genericFloat tells it how long the trip lasts.
            effectData.SetHurtBoxReference(target);
            EffectManager.SpawnEffect(Bident.orbEffect, effectData, true);
        }

        public override void OnArrival()
        {
            // If the owner died or lost their body during the flight, no buff is given.
            if (target && target.healthComponent && target.healthComponent.body)
            {
                target.healthComponent.body.AddBuff(Bident.bidentReadyBuff);
            }
        }
    }
}
