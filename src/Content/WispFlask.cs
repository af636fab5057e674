/*
 * Defines an item, Tier3 or Boss tier depending on a compat setting, that fires a burst of
 * projectiles upward from the victim whenever a holder kills something. Each projectile explodes
 * where it lands and plays a recolored lightning-strike effect. Init runs config, language, item,
 * projectile and hook setup in that order. CreateProjectile stores the projectile and effect
 * prefabs in static fields, and the global death handler reads them when it fires. When
 * ancientWispInstalled is set, a one-shot main menu hook replaces one body's boss drop table with
 * a table holding only this item. CreateItemDisplayRules builds the pickup and follower visuals
 * and the per-character attachment rules.
 */
using BepInEx.Configuration;
using R2API;
using SolreFen.Components;
using SolreFen.Modules;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace SolreFen.Content
{
    /// <summary>
    /// ValidateAncientWispCompat and the death handler reach ItemDef and NewDropTable through
    /// ItemBase&lt;WispFlask&gt;.instance rather than through this.
    /// </summary>
    public class WispFlask : ItemBase<WispFlask>
    {
        /// <summary>
        /// Follower model that every display rule in CreateItemDisplayRules passes as
        /// followerPrefab. It is set inside that method, before the rules are built.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;
        /// <summary>
        /// Set by CreateProjectile and read by the death handler for every projectile it fires.
        /// </summary>
        public static GameObject flameProjectile;
        /// <summary>
        /// Impact effect of flameProjectile. It is registered as an effect def before the
        /// projectile is built.
        /// </summary>
        public static GameObject flamePillarEffect;

        public override string ItemName => "Legendary Spark";

        public override string ItemInternalName => "WispFlask";

        public override string ItemLangTokenName => "WISPFLASK";

        public override string ItemPickupDesc => "Smite nearby enemies on kill.";

        /// <summary>
        /// The counts here follow the loops value in the death handler. With the stage-one compat
        /// on, it is 1 + stacks, so 2 pillars at one stack; otherwise it is 2 + stacks, so 3. The
        /// 300% per stack matches the damage of 3 × stacks × base damage.
        /// </summary>
        public override string ItemFullDescription
        {
            get
            {
                if (Plugin.stageOneAncientWispInstalled && Config.enableStageOneAncientWispCompat.Value)
                    return "On killing an enemy, call forth <style=cIsUtility>2 <style=cStack>(+1 per stack)</style> lightning pillars from them for <style=cIsDamage>300% <style=cStack>(+300% per stack)</style></style> base damage.";

                return "On killing an enemy, call forth <style=cIsUtility>3 <style=cStack>(+1 per stack)</style> lightning pillars from them for <style=cIsDamage>300% <style=cStack>(+300% per stack)</style></style> base damage.";
            }
        }

        public override string ItemLore => "";

        /// <summary>
        /// Tier and ItemIcon test the same two conditions, so Boss tier always pairs with the
        /// yellow icon asset and Tier3 with the red one.
        /// </summary>
        public override ItemTier Tier
        {
            get
            {
                if (Plugin.ancientWispInstalled && Config.enableAncientWispCompat.Value)
                    return ItemTier.Boss;

                return ItemTier.Tier3;
            }
        }

        public override string CorruptsItem => "";

        /// <summary>
        /// Loads from the bundle on every access. CreateItemDisplayRules reads it once into a local
        /// and edits that object.
        /// </summary>
        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlWispFlask");

        public override Sprite ItemIcon
        {
            get
            {
                if (Plugin.ancientWispInstalled && Config.enableAncientWispCompat.Value)
                    return RobAssets.mainAssetBundle.LoadAsset<Sprite>("texWispFlaskYellowIcon");

                return RobAssets.mainAssetBundle.LoadAsset<Sprite>("texWispFlaskRedIcon");
            }
        }

        /// <summary>
        /// CreateProjectile runs before Hooks, so flameProjectile is set by the time the death
        /// handler subscribed in Hooks can fire it.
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
        /// Calls Helpers.NewCraftableDef twice with this ItemDef as the third argument. Both calls
        /// share the ExplodeOnDeath item def. The first pairs it with yellow scrap, and the second
        /// with an EquipmentDef rather than an ItemDef.
        /// </summary>
        protected override void CreateCraftableDef()
        {
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ExplodeOnDeath/ExplodeOnDeath.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Scrap/ScrapYellow.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ExplodeOnDeath/ExplodeOnDeath.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/Lightning/Lightning.asset").WaitForCompletion(), ItemDef, 1);
        }

        /// <summary>
        /// This looks the body up through BodyCatalog, so it has to run after the catalog is
        /// filled. The main menu hook exists for that. If the compat setting is off, or the body or
        /// its DeathRewards is missing, the drop table stays as it was.
        /// </summary>
        private void ValidateAncientWispCompat()
        {
            GameObject body = BodyCatalog.FindBodyPrefab("ExampleAncientWispBody");
            if (body && Config.enableAncientWispCompat.Value)
            {
                DeathRewards deathRewards = body.GetComponent<DeathRewards>();
                if (deathRewards)
                {
                    // Assigns a new table on every call, so whatever table the body had before is
                    // dropped.
                    deathRewards.bossDropTable = ItemBase<WispFlask>.instance.NewDropTable(ItemBase<WispFlask>.instance.ItemDef);
                }
            }
        }

        /// <summary>
        /// Builds a table with a single entry of weight 1, so every pick from it is itemDef.
        /// </summary>
        private ExplicitPickupDropTable NewDropTable(ItemDef itemDef)
        {
            ExplicitPickupDropTable result = ScriptableObject.CreateInstance<ExplicitPickupDropTable>();
            result.canDropBeReplaced = true;
            result.pickupEntries = new ExplicitPickupDropTable.PickupDefEntry[]
            {
                new ExplicitPickupDropTable.PickupDefEntry
                {
                    pickupDef = itemDef,
                    pickupWeight = 1f
                }
            };

            return result;
        }

        /// <summary>
        /// Builds two prefabs in order. First comes the pillar effect, then the projectile with its
        /// ghost. The effect has to exist first because the explosion setup at the end stores it as
        /// impactEffect. Every clone comes from base game assets loaded synchronously through
        /// Addressables with WaitForCompletion.
        /// </summary>
        private void CreateProjectile()
        {
            // Pillar Effect

            flamePillarEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Lightning/LightningStrikeImpact.prefab").WaitForCompletion(), "RobWiskFlaskFlamePillarEffect");

            // Object.Instantiate makes a separate material, so the texture and float changes that
            // follow don't alter the shared lightning-strike material the base asset uses.
            Material material = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Lightning/matLightningStrike.mat").WaitForCompletion());
            // The same color ramp texture is set on the projectile's trail material later, so the
            // pillar and the trail share it.
            material.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampAncientWisp.png").WaitForCompletion());
            material.SetFloat("_Boost", 3f);
            material.SetFloat("_AlphaBoost", 2f);

            // modify starting effect
            flamePillarEffect.transform.Find("PostProcess").gameObject.SetActive(false);
            // Only the ribbon's trail takes the new material. Its local Y scale drops to 0.3,
            // which squashes it vertically while width and depth keep their cloned values.
            flamePillarEffect.transform.Find("LightningRibbon").GetComponent<ParticleSystemRenderer>().trailMaterial = material;
            flamePillarEffect.transform.Find("LightningRibbon").transform.localScale = new Vector3(1, 0.3f, 1);
            // Flash Lines and Ring are deactivated rather than edited, so they stay in the
            // hierarchy but don't render.
            flamePillarEffect.transform.Find("Flash Lines").gameObject.SetActive(false);
            flamePillarEffect.transform.Find("Ring").gameObject.SetActive(false);

            // Flash and Sphere are scaled down relative to the cloned values, not set to absolute
            // sizes. Flash keeps 20% of its scale and Sphere 30%.
            flamePillarEffect.transform.Find("Flash").localScale *= 0.2f;

            // The light color is replaced outright. Range and intensity, by contrast, are scaled
            // from the clone's values to 25% and 50%.
            flamePillarEffect.transform.Find("Point light").GetComponent<Light>().color = new Color(0.62352943f, 0.3764706f, 1f, 1f);
            flamePillarEffect.transform.Find("Point light").GetComponent<Light>().range *= 0.25f;
            flamePillarEffect.transform.Find("Point light").GetComponent<Light>().intensity *= 0.5f;

            flamePillarEffect.transform.Find("Sphere").localScale *= 0.3f;
            // This material is assigned as loaded, without an Instantiate copy, unlike the ribbon
            // and trail materials.
            flamePillarEffect.transform.Find("Sphere").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/DLC1/VoidRaidCrab/matVoidRaidCrabTripleBeamSphere1.mat").WaitForCompletion();

            // Camera shake keeps 5% of the cloned amplitude.
            flamePillarEffect.GetComponent<ShakeEmitter>().wave.amplitude *= 0.05f;

            // The sound component and all child edits are added before AddNewEffectDef registers
            // the prefab.
            flamePillarEffect.AddComponent<PlaySoundOnAwake>().soundString = "sfx_rob_flamepillar";
            RobAssets.AddNewEffectDef(flamePillarEffect);

            // Flame Projectile

            flameProjectile = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoGrenadeProjectile.prefab").WaitForCompletion(), "RobWispFlaskFlameProjectile", true);

            // Ghost
            GameObject flameGhost = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/FireballsOnHit/FireMeatBallGhost.prefab").WaitForCompletion(), "RobWispFlaskFlameGhost", true);
            // A copied trail material gets the same color ramp as the pillar, plus an _AlphaBoost
            // of 3.
            Material trailRendererMaterial = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/MagmaWorm/matMagmaWormFireballTrail.mat").WaitForCompletion());
            trailRendererMaterial.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampAncientWisp.png").WaitForCompletion());
            trailRendererMaterial.SetFloat("_AlphaBoost", 3f);

            // Copies child index 1 of the wisp orb effect prefab. The same index is taken twice
            // more in CreateItemDisplayRules, so a change to that prefab's child order would
            // affect all three copies.
            GameObject effectOrigin = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/SprintWisp/WispOrbEffect.prefab").WaitForCompletion().transform.GetChild(1).gameObject);
            // Parented at the ghost's origin with identity rotation and 0.75 scale, then given the
            // ancient wisp fire material.
            effectOrigin.transform.parent = flameGhost.transform;
            effectOrigin.transform.localPosition = Vector3.zero;
            effectOrigin.transform.localRotation = Quaternion.identity;
            effectOrigin.transform.localScale = Vector3.one * 0.75f;
            effectOrigin.GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Junk/AncientWisp/matAncientWispFire.mat").WaitForCompletion();

            // GetComponentInChildren takes the first TrailRenderer and the first MeshRenderer
            // found. The mesh's object is then deactivated, so the trail and the orb particles
            // carry the ghost's look.
            flameGhost.GetComponentInChildren<TrailRenderer>().material = trailRendererMaterial;
            flameGhost.GetComponentInChildren<MeshRenderer>().gameObject.SetActive(false);
            // Spins the ghost's first child about its own X axis. The Speed.Slow setting goes with
            // slowRotationSpeed, which is 45.
            Rewired.ComponentControls.Effects.RotateAroundAxis rotateAroundAxis = flameGhost.transform.GetChild(0).gameObject.AddComponent<Rewired.ComponentControls.Effects.RotateAroundAxis>();
            rotateAroundAxis.speed = Rewired.ComponentControls.Effects.RotateAroundAxis.Speed.Slow;
            rotateAroundAxis.slowRotationSpeed = 45;
            rotateAroundAxis.fastRotationSpeed = 20;
            rotateAroundAxis.rotateAroundAxis = Rewired.ComponentControls.Effects.RotateAroundAxis.RotationAxis.X;
            rotateAroundAxis.relativeTo = Space.Self;
            rotateAroundAxis.reverse = false;

            // The ghost is fully built before Helpers.SetGhostPrefab attaches it to
            // flameProjectile.
            Helpers.SetGhostPrefab(flameProjectile, flameGhost);

            // explosion
            ProjectileImpactExplosion impactExplosion = flameProjectile.GetComponent<ProjectileImpactExplosion>();
            // With no child projectiles and a lifetimeAfterImpact of 0, an impact ends in one
            // blast. That blast has radius 16, linear falloff, proc coefficient 1 and an extra
            // upward force of 750.
            impactExplosion.childrenCount = 0;
            impactExplosion.childrenDamageCoefficient = 1f;
            impactExplosion.childrenProjectilePrefab = null;
            impactExplosion.blastProcCoefficient = 1f;
            impactExplosion.blastRadius = 16;
            // A blastDamageCoefficient of 1 gives the blast the damage set at fire time. For
            // example, 2 stacks and 12 base damage give 3 × 2 × 12 = 72.
            impactExplosion.blastDamageCoefficient = 1f;
            impactExplosion.falloffModel = RoR2.BlastAttack.FalloffModel.Linear;
            impactExplosion.fireChildren = false;
            impactExplosion.lifetimeAfterImpact = 0f;
            impactExplosion.bonusBlastForce = Vector3.up * 750;
            // The pillar effect built above plays as each projectile's impact effect.
            impactExplosion.impactEffect = flamePillarEffect;

            // Adds the cloned projectile through ContentAddition once all its components are
            // configured.
            ContentAddition.AddProjectile(flameProjectile);
        }

        private void CreateConfig(ConfigFile config)
        {
        }

        /// <summary>
        /// Prepares three visuals. It edits the pickup model from ItemModel with a potion glass
        /// material and a 0.25-scale orb. It builds the follower prefab with an ItemDisplay and a
        /// 0.35-scale orb. Finally it returns one ParentedPrefab rule per character key, each
        /// placing ItemBodyModelPrefab on a named child transform with its own offset, angles and
        /// uniform scale.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            GameObject itemDropObject = ItemModel;
            // Transform.Find returns null if the meshWispFlask/meshWispFlaskGlass path is missing
            // from the model, and the GetComponent call would then throw.
            itemDropObject.transform.Find("meshWispFlask/meshWispFlaskGlass").GetComponent<MeshRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/DLC1/HealingPotion/matHealingPotionGlass.mat").WaitForCompletion();

            // The pickup orb is the smallest of the three orb copies, at 0.25 scale against 0.35
            // on the follower and 0.75 on the ghost.
            GameObject effectOrigin = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/SprintWisp/WispOrbEffect.prefab").WaitForCompletion().transform.GetChild(1).gameObject);
            effectOrigin.transform.parent = itemDropObject.transform;
            effectOrigin.transform.localPosition = Vector3.zero;
            effectOrigin.transform.localRotation = Quaternion.identity;
            effectOrigin.transform.localScale = Vector3.one * 0.25f;
            effectOrigin.GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Junk/AncientWisp/matAncientWispFire.mat").WaitForCompletion();

            // Every rule below references this static field as followerPrefab, so it must be
            // assigned before the rules are built.
            ItemBodyModelPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayWispFlask");
            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            // rendererInfos is filled from the prefab before the orb below is parented to it.
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);

            GameObject effectOriginFollower = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/SprintWisp/WispOrbEffect.prefab").WaitForCompletion().transform.GetChild(1).gameObject);
            effectOriginFollower.transform.parent = ItemBodyModelPrefab.transform;
            effectOriginFollower.transform.localPosition = Vector3.zero;
            effectOriginFollower.transform.localRotation = Quaternion.identity;
            effectOriginFollower.transform.localScale = Vector3.one * 0.35f;
            effectOriginFollower.GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Junk/AncientWisp/matAncientWispFire.mat").WaitForCompletion();

            // Starts empty. Each Add maps a character key to a one-rule array. Some keys are model
            // names starting with mdl, and others are body names ending in Body.
            ItemDisplayRuleDict rules = new ItemDisplayRuleDict(new ItemDisplayRule[0]);

            // Most entries attach to Pelvis or Chest. The exceptions below name the other
            // transforms they use.
            rules.Add("mdlCommandoDualies", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.00595f, -0.05929f, 0.22566f),
                    localAngles = new Vector3(54.556f, 40.95176f, 305.756f),
                    localScale = new Vector3(0.07975f, 0.07975f, 0.07975f),
                    limbMask = LimbFlags.None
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
                    localScale = new Vector3(0.05912f, 0.05912f, 0.05912f),
                    limbMask = LimbFlags.None
                }
            });

            rules.Add("mdlToolbot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.15583f, 2.72121f, -0.46965f),
                    localAngles = new Vector3(0.48756f, 22.05969f, 268.7971f),
                    localScale = new Vector3(0.63697f, 0.63697f, 0.63697f),
                    limbMask = LimbFlags.None
                }
            });

            // mdlEngi is the only entry with all-zero angles, so the flask keeps the CannonHeadR
            // transform's orientation.
            rules.Add("mdlEngi", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "CannonHeadR",
                    localPos = new Vector3(0, -0.03894f, -0.0076f),
                    localAngles = new Vector3(0f, 0f, 0f),
                    localScale = new Vector3(0.09299f, 0.09299f, 0.09299f),
                    limbMask = LimbFlags.None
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
                    localScale = new Vector3(0.04496f, 0.04496f, 0.04496f),
                    limbMask = LimbFlags.None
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
                    localScale = new Vector3(0.07689f, 0.07689f, 0.07689f),
                    limbMask = LimbFlags.None
                }
            });

            // mdlTreebot attaches to a transform named Eye.
            rules.Add("mdlTreebot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Eye",
                    localPos = new Vector3( -0.01561f, 0.80158f, 0.3284f),
                    localAngles = new Vector3(4.73331f, 31.66467f, 283.3323f),
                    localScale = new Vector3(0.13783f, 0.13783f, 0.13783f),
                    limbMask = LimbFlags.None
                }
            });

            // mdlLoader and mdlCaptain attach to a left hand transform, MechHandL and HandL
            // respectively.
            rules.Add("mdlLoader", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "MechHandL",
                    localPos = new Vector3(0f, 0.23896f, 0.0303f),
                    localAngles = new Vector3(332.3132f, 0f, 0f),
                    localScale = new Vector3(0.14219f, 0.14219f, 0.14219f),
                    limbMask = LimbFlags.None
                }
            });

            // mdlCroco attaches to Head.
            rules.Add("mdlCroco", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Head",
                    localPos = new Vector3(-0.09623f, 3.35012f, 1.49062f),
                    localAngles = new Vector3(0.80864f, 24.04765f, 268.1885f),
                    localScale = new Vector3(0.86606f, 0.86606f, 0.86606f),
                    limbMask = LimbFlags.None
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
                    localScale = new Vector3(0.11047f, 0.11047f, 0.11047f),
                    limbMask = LimbFlags.None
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
                    localScale = new Vector3(0.04879f, 0.04879f, 0.04879f),
                    limbMask = LimbFlags.None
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
                    localScale = new Vector3(0.04879f, 0.04879f, 0.04879f),
                    limbMask = LimbFlags.None
                }
            });

            // RobRavagerBody attaches to a transform named Sword.
            rules.Add("RobRavagerBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Sword",
                    localPos = new Vector3(0f, -0.15891f, -0.01772f),
                    localAngles = new Vector3(27.05436f, 180f, 180f),
                    localScale = new Vector3(0.04879f, 0.04879f, 0.04879f),
                    limbMask = LimbFlags.None
                }
            });

            // RobHunkBody uses a scale of 4.21019 and offsets in the tens. Every other entry's
            // scale is below 1.
            rules.Add("RobHunkBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(2.63505f, -5.59836f, -22.80815f),
                    localAngles = new Vector3(339.8856f, 56.34206f, 354.8722f),
                    localScale = new Vector3(4.21019f, 4.21019f, 4.21019f),
                    limbMask = LimbFlags.None
                }
            });

            // RobBelmontBody and RobDanteBody carry identical values.
            rules.Add("RobBelmontBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.23751f, 0.03448f, 0.12381f),
                    localAngles = new Vector3(22.23837f, 49.10057f, 194.0074f),
                    localScale = new Vector3(0.04738f, 0.04738f, 0.04738f),
                    limbMask = LimbFlags.None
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
                    localScale = new Vector3(0.04738f, 0.04738f, 0.04738f),
                    limbMask = LimbFlags.None
                }
            });

            // RocketRacBody reuses the angles of the two entries above but has its own position
            // and a larger 0.61797 scale.
            rules.Add("RocketRacBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.23326f, -0.05037f, 0.01316f),
                    localAngles = new Vector3(22.23837f, 49.10057f, 194.0074f),
                    localScale = new Vector3(0.61797f, 0.61797f, 0.61797f),
                    limbMask = LimbFlags.None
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
                    localScale = new Vector3(0.04957f, 0.04957f, 0.04957f),
                    limbMask = LimbFlags.None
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
                    localScale = new Vector3(0.35303f, 0.35303f, 0.35303f),
                    limbMask = LimbFlags.None
                }
            });

            // ChirrBody attaches to ShoulderL.
            rules.Add("ChirrBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "ShoulderL",
                    localPos = new Vector3(0.27618f, 0.37767f, 0f),
                    localAngles = new Vector3(11.86533f, 176.0856f, 161.5931f),
                    localScale = new Vector3(0.16852f, 0.16852f, 0.16852f),
                    limbMask = LimbFlags.None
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
                    localScale = new Vector3(0.05858f, 0.05858f, 0.05858f),
                    limbMask = LimbFlags.None
                }
            });


            return rules;
        }

        /// <summary>
        /// The death handler is always subscribed. The main menu hook is added only when
        /// ancientWispInstalled is set, since its only job is to run ValidateAncientWispCompat.
        /// </summary>
        public override void Hooks()
        {
            GlobalEventManager.onCharacterDeathGlobal += GlobalEventManager_onCharacterDeathGlobal;

            if (Plugin.ancientWispInstalled)
                On.RoR2.UI.MainMenu.MainMenuController.Awake += MainMenuController_Awake;
        }

        /// <summary>
        /// Runs the original Awake first, then the compat check, then unsubscribes itself. The
        /// check therefore runs on the first main menu load only.
        /// </summary>
        private void MainMenuController_Awake(On.RoR2.UI.MainMenu.MainMenuController.orig_Awake orig, RoR2.UI.MainMenu.MainMenuController self)
        {
            orig(self);

            ValidateAncientWispCompat();
            On.RoR2.UI.MainMenu.MainMenuController.Awake -= MainMenuController_Awake;
        }

        /// <summary>
        /// Fires loops projectiles from the victim for any kill whose attacker has a body with an
        /// inventory holding the item. For example, 2 stacks give 4 projectiles, or 3 with the
        /// stage-one compat on, each dealing 3 × 2 × the attacker's damage.
        /// </summary>
        private void GlobalEventManager_onCharacterDeathGlobal(DamageReport damageReport)
        {
            // attacker is checked alongside attackerBody because it becomes each projectile's
            // owner.
            if (damageReport.attacker && damageReport.attackerBody && damageReport.attackerBody.inventory)
            {
                // Reads the effective count. A count of 0 skips everything below.
                int itemCount = damageReport.attackerBody.inventory.GetItemCountEffective(ItemBase<WispFlask>.instance.ItemDef);
                if (itemCount > 0)
                {
                    // Starts from the hit position and switches to the victim's core position when
                    // a victim body exists. In both cases the point is then raised by 0.75 on Y.
                    Vector3 position = damageReport.damageInfo.position;
                    if (damageReport.victimBody)
                        position = damageReport.victimBody.corePosition;

                    position += new Vector3(0, 0.75f, 0);

                    // One stack gives 3 projectiles, or 2 with the stage-one compat on, and each
                    // further stack adds 1.
                    int loops = 2 + itemCount;
                    if (Plugin.stageOneAncientWispInstalled && Config.enableStageOneAncientWispCompat.Value)
                        loops = 1 + itemCount;

                    for (int i = 0; i < loops; i++)
                    {
                        // Drawn anew for each projectile within 12 to 22 and applied through the
                        // speed override fields.
                        float speed = UnityEngine.Random.Range(12f, 22f);
                        // Adding position and then subtracting it cancels out. This leaves an aim
                        // of straight up 10 m, jittered by up to 7 m, so projectiles scatter in an
                        // upward cone.
                        Vector3 aimDirection = position + (Vector3.up * 10f) + (7f * Random.insideUnitSphere) - position;
                        FireProjectileInfo fireProjectileInfo = default;
                        // Crit is rolled separately for each projectile against the attacker's
                        // crit chance.
                        fireProjectileInfo.crit = Util.CheckRoll(damageReport.attackerBody.crit, 0f, null);
                        // Damage grows linearly with stacks. At 10 base damage, 1 stack gives 30
                        // and 3 stacks give 90.
                        fireProjectileInfo.damage = 3f * itemCount * damageReport.attackerBody.damage;
                        // DamageColorIndex.Bleed only sets the color used for the damage numbers.
                        fireProjectileInfo.damageColorIndex = DamageColorIndex.Bleed;
                        fireProjectileInfo.force = 100f;
                        fireProjectileInfo.owner = damageReport.attacker;
                        fireProjectileInfo.position = position;
                        fireProjectileInfo.procChainMask = default;
                        fireProjectileInfo.projectilePrefab = flameProjectile;
                        // QuaternionSafeLookRotation turns the jittered aim vector into the launch
                        // rotation.
                        fireProjectileInfo.rotation = Util.QuaternionSafeLookRotation(aimDirection);
                        fireProjectileInfo.speedOverride = speed;
                        fireProjectileInfo._speedOverride = speed;
                        fireProjectileInfo.useFuseOverride = false;
                        fireProjectileInfo.useSpeedOverride = true;
                        // Each loop iteration fires on its own, so speed, direction and the crit
                        // roll differ between projectiles from the same kill.
                        ProjectileManager.instance.FireProjectileServer(fireProjectileInfo, null);
                    }
                }
            }
        }
    }
}
