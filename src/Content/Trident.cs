/*
 * Adds an item that throws a trident projectile on the server whenever its holder activates their
 * primary skill, but only while a ready buff is present. Trident builds the buff, effects,
 * projectile and display rules once in Init, then hooks inventory changes so each body gets a
 * TridentBehavior whose stack is its item count. TridentBehavior removes the ready buff and fires
 * the projectile. When the projectile is disabled, TridentReturn sends a TridentOrb from its last
 * position to the owner, and the orb's arrival adds the buff back. The static prefab and buff
 * fields are the state these classes share, so Init has to finish before any of them run.
 */
using BepInEx.Configuration;
using SolreFen.Components;
using SolreFen.Modules;
using R2API;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using static RoR2.CharacterBody;

namespace SolreFen.Content
{
    /// <summary>
    /// Item definition whose static fields hold the prefabs and the buff that TridentBehavior,
    /// TridentReturn and TridentOrb read at runtime.
    /// </summary>
    public class Trident : ItemBase<Trident>
    {
        public override string ItemName => "Trident of Retribution";

        public override string ItemInternalName => "Trident";

        public override string ItemLangTokenName => "TRIDENT";

        public override string ItemPickupDesc => "Activating your Primary skill throws a trident that strikes with vicious lightning and then returns to you.";

        public override string ItemFullDescription => "Activating your <style=cIsUtility>Primary</style> skill throws a trident that deals <style=cIsDamage>400%</style> <style=cStack>(+400% per stack)</style> base damage. Can't be thrown again until it returns to you.";

        public override string ItemLore => "";

        public override ItemTier Tier => ItemTier.Tier3;

        public override string CorruptsItem => "";

        /// <summary>
        /// Expression-bodied, so every read of this property calls LoadAsset on the bundle again
        /// instead of returning a cached result.
        /// </summary>
        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlTrident");

        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texTridentIcon");

        /// <summary>
        /// Assigned in CreateItemDisplayRules. CreateVisuals also clones it into the return orb, so
        /// it must be set before CreateVisuals runs.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;
        /// <summary>
        /// Networked projectile fired by TridentBehavior.Fire; its TridentReturn component starts
        /// the return orb.
        /// </summary>
        public static GameObject tridentProjectile;
        public static GameObject tridentProjectileImpactEffect;
        /// <summary>
        /// Used as the orb effect's end effect. It is built in CreateProjectile, which therefore
        /// has to run before CreateVisuals reads it.
        /// </summary>
        public static GameObject tridentReturnEffect;
        /// <summary>
        /// Throw charge: while the holder has it, a primary activation throws. One is removed per
        /// throw and one is added back when the orb arrives.
        /// </summary>
        public static BuffDef tridentReadyBuff;
        /// <summary>
        /// Visual spawned by TridentOrb.Begin for the flight back to the owner.
        /// </summary>
        public static GameObject orbEffect;


        /// <summary>
        /// Selects which impact effect CreateProjectile builds. The value is read only once, during
        /// Init.
        /// </summary>
        public static ConfigEntry<bool> enableLightningEffect;
        /// <summary>
        /// Used only in the lightning branch of CreateProjectile.
        /// </summary>
        public static ConfigEntry<string> impactSoundString;

        public override void Init(ConfigFile config)
        {
            // Config comes first because CreateProjectile reads both settings. CreateProjectile
            // precedes CreateVisuals because the orb effect takes tridentReturnEffect as its end
            // effect. Hooks comes last, so no TridentBehavior is created before the buff and
            // projectile exist.
            CreateConfig(config);
            CreateLang();
            CreateBuffs();
            CreateItem();
            CreateProjectile();
            CreateVisuals();
            Hooks();
        }

        protected override void CreateCraftableDef()
        {
            // Registers two crafting entries involving this ItemDef and vanilla defs loaded by
            // address. WaitForCompletion blocks until each asset is loaded, and ItemDef must
            // already exist when this runs.
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC1/PrimarySkillShuriken/PrimarySkillShuriken.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/Lightning/Lightning.asset").WaitForCompletion(), ItemDef);
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Scrap/ScrapYellow.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/LightningStrikeOnHit/LightningStrikeOnHit.asset").WaitForCompletion());
        }

        private void CreateVisuals()
        {
            // The final false skips network registration; this prefab is only ever spawned through
            // EffectManager.
            orbEffect = PrefabAPI.InstantiateClone(Resources.Load<GameObject>("Prefabs/Effects/OrbEffects/InfusionOrbEffect"), "RobTridentOrbEffect", false);
            // Children are looked up by name, so any name missing from the source hierarchy makes
            // Find return null and the next access throws.
            TrailRenderer trail = orbEffect.transform.Find("TrailParent").Find("Trail").GetComponent<TrailRenderer>();
            trail.widthMultiplier = 0.35f;
            trail.material = Addressables.LoadAssetAsync<Material>("RoR2/DLC1/GoldOnHurt/matGoldOrbTrail.mat").WaitForCompletion();



            // Instantiate makes private copies of both materials, so setting their remap texture
            // and tint does not change the shared game assets used by other effects.
            Material pulseMaterial = UnityEngine.Object.Instantiate<Material>(Addressables.LoadAssetAsync<Material>("RoR2/Base/Loader/matOmniRing2Loader.mat").WaitForCompletion());
            pulseMaterial.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampHelfire.png").WaitForCompletion());
            pulseMaterial.SetColor("_TintColor", Color.white);
            Material glowMaterial = UnityEngine.Object.Instantiate<Material>(Addressables.LoadAssetAsync<Material>("RoR2/Base/Grandparent/matGrandParentSunGlow.mat").WaitForCompletion());
            glowMaterial.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampHuntressSoft2.png").WaitForCompletion());
            glowMaterial.SetColor("_TintColor", Color.white);

            // Scales multiply down the hierarchy: VFX is halved and Core tripled inside it, so
            // Core ends at 1.5 times its original size and PulseGlow at 0.25.
            orbEffect.transform.Find("VFX").Find("Core").GetComponent<ParticleSystemRenderer>().material = pulseMaterial;
            orbEffect.transform.Find("VFX").localScale = Vector3.one * 0.5f;
            orbEffect.transform.Find("VFX").Find("Core").localScale = Vector3.one * 3;
            orbEffect.transform.Find("VFX").Find("PulseGlow").GetComponent<ParticleSystemRenderer>().material = glowMaterial;
            orbEffect.transform.Find("VFX").Find("PulseGlow").localScale = Vector3.one * 0.5f;




            // The return effect plays when the orb effect finishes, at the owner's position.
            orbEffect.GetComponent<OrbEffect>().endEffect = tridentReturnEffect;

            // A copy of the display model is parented to the orb. It is pushed 1.5 units back
            // along local z, turned 90 degrees about z and scaled by 4, so the returning orb shows
            // the trident itself.
            GameObject itemModelObject = GameObject.Instantiate(ItemBodyModelPrefab);
            itemModelObject.transform.parent = orbEffect.transform;
            itemModelObject.transform.localPosition = new Vector3(0f, 0f,-1.5f);
            itemModelObject.transform.localRotation = Quaternion.Euler(new Vector3(0f, 0f, 90f));
            itemModelObject.transform.localScale = Vector3.one * 4;
            // Registering the effect def is what lets EffectManager.SpawnEffect in
            // TridentOrb.Begin spawn this prefab.
            RobAssets.AddNewEffectDef(orbEffect);
        }

        private void CreateBuffs()
        {
            // Created before the projectile and hooks, so TridentBehavior and TridentOrb always
            // have a buff to add and remove.
            tridentReadyBuff = SolreFen.Modules.Buffs.AddNewBuff("buffRobTridentReady", null, Color.yellow, false, false, true);
        }

        private void CreateProjectile()
        {
            // The lightning branch edits a clone of the vanilla strike impact. It disables
            // post-processing and the ring, turns the light yellow at a quarter of its range (20
            // becomes 5), halves the flash and tints it yellow, and scales the camera shake to a
            // tenth of its amplitude.
            if (enableLightningEffect.Value)
            {
                tridentProjectileImpactEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Lightning/LightningStrikeImpact.prefab").WaitForCompletion(), "RobTridentImpact");
                tridentProjectileImpactEffect.transform.Find("PostProcess").gameObject.SetActive(false);
                tridentProjectileImpactEffect.GetComponentInChildren<Light>().color = Color.yellow; //Light
                tridentProjectileImpactEffect.GetComponentInChildren<Light>().range *= 0.25f;
                tridentProjectileImpactEffect.transform.Find("LightningRibbon").GetComponent<ParticleSystemRenderer>().trailMaterial = Addressables.LoadAssetAsync<Material>("RoR2/DLC2/matHalcyoniteShrineLightningTrail.mat").WaitForCompletion();
                tridentProjectileImpactEffect.transform.Find("Flash").localScale *= 0.5f;
                // MainModule is a struct, but it is a view onto the particle system, so setting
                // startColor on this local copy still changes the system without reassigning
                // anything.
                ParticleSystem.MainModule mainMod = tridentProjectileImpactEffect.transform.Find("Flash").GetComponent<ParticleSystem>().main; //Flash
                mainMod.startColor = new ParticleSystem.MinMaxGradient
                {
                    mode = ParticleSystemGradientMode.Color,
                    color = Color.yellow
                };
                tridentProjectileImpactEffect.GetComponent<ShakeEmitter>().wave.amplitude *= 0.1f;
                tridentProjectileImpactEffect.transform.Find("Sphere").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/DLC2/matHalcyoniteShrineSphereLightning.mat").WaitForCompletion();
                tridentProjectileImpactEffect.transform.Find("Ring").gameObject.SetActive(false);
                // The configured string replaces the effect's own sound. The bolt strike added on
                // the next line plays regardless of this setting.
                tridentProjectileImpactEffect.GetComponent<EffectComponent>().soundName = impactSoundString.Value;
                tridentProjectileImpactEffect.AddComponent<PlaySoundOnAwake>().soundString = "Play_env_meridian_lunarStorm_bolt_strike";
                RobAssets.AddNewEffectDef(tridentProjectileImpactEffect, impactSoundString.Value);
            }
            else
            {
                // This branch uses the Loader lightning impact with a fixed sound string, so
                // impactSoundString has no effect here.
                tridentProjectileImpactEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Loader/OmniImpactVFXLoaderLightning.prefab").WaitForCompletion(), "RobTridentImpact");
                tridentProjectileImpactEffect.AddComponent<PlaySoundOnAwake>().soundString = "sfx_rob_trident_impact";
                RobAssets.AddNewEffectDef(tridentProjectileImpactEffect, "sfx_rob_trident_impact");
            }


            // Copy of a Merc effect with its ring material tinted yellow and the backdrop and
            // slash children hidden. A slash-separated path in Find walks nested children.
            tridentReturnEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercExposeConsumeEffect.prefab").WaitForCompletion(), "RobTridentReturnEffect");
            Material mat = UnityEngine.Object.Instantiate<Material>(Addressables.LoadAssetAsync<Material>("RoR2/Base/Merc/matMercExposed.mat").WaitForCompletion()); //Yellow Material
            mat.SetColor("_TintColor", Color.yellow);
            mat.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampBeamSphere.png").WaitForCompletion());
            tridentReturnEffect.transform.Find("Visual, Consumed/PulseEffect, Ring (1)").gameObject.GetComponent<ParticleSystemRenderer>().material = mat;
            tridentReturnEffect.transform.Find("Visual, Consumed/PulseEffect, Backdrop").gameObject.SetActive(false);
            tridentReturnEffect.transform.Find("Visual, Consumed/PulseEffect, Slash").gameObject.SetActive(false);
            RobAssets.AddNewEffectDef(tridentReturnEffect);


            // The final true networks the clone, which a projectile fired by the server needs in
            // order to appear on clients.
            tridentProjectile = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoGrenadeProjectile.prefab").WaitForCompletion(), "RobTridentProjectile", true);
            tridentProjectile.AddComponent<RocketRotation>();
            tridentProjectile.AddComponent<DelayedGravity>();
            // TridentReturn launches the return orb when this projectile is disabled.
            tridentProjectile.AddComponent<TridentReturn>();
            ProjectileController projectileController = tridentProjectile.GetComponent<ProjectileController>();
            ProjectileDamage projectileDamage = tridentProjectile.GetComponent<ProjectileDamage>();
            ProjectileSimple projectileSimple = tridentProjectile.GetComponent<ProjectileSimple>();
            ProjectileImpactExplosion impactExplosion = tridentProjectile.GetComponent<ProjectileImpactExplosion>();
            // A 2 unit blast with linear falloff and a coefficient of 1: a target at the centre
            // takes the full damage passed by Fire, and one near the edge takes much less.
            impactExplosion.blastRadius = 2f;
            GameObject ghostPrefab = PrefabAPI.InstantiateClone(RobAssets.mainAssetBundle.LoadAsset<GameObject>("TridentGhost"), "RobTridentGhost", false);
            ghostPrefab.AddComponent<ProjectileGhostController>();
            ghostPrefab.AddComponent<PlaySoundOnAwake>().soundString = "sfx_rob_trident_throw";
            RobAssets.ConvertAllRenderersToHopooShader(ghostPrefab);
            // The ghost is the visual shown for the projectile. Every trail under it is given the
            // gold trail material.
            Helpers.SetGhostPrefab(projectileController, ghostPrefab);
            Material golden = Addressables.LoadAssetAsync<Material>("RoR2/DLC1/GoldOnHurt/matGoldOrbTrail.mat").WaitForCompletion();
            foreach (TrailRenderer _trail in ghostPrefab.GetComponentsInChildren<TrailRenderer>())
            {
                if (_trail) _trail.material = golden;
            }

            // Nothing is destroyed directly on contact with an enemy or the world. The timer
            // starts at impact with zero time after it, so the blast follows the first impact, and
            // the 50 second lifetime ends a throw that hits nothing. Destroying the projectile
            // runs OnDisable, which is where TridentReturn acts.
            impactExplosion.lifetimeExpiredSound = null;
            impactExplosion.offsetForLifetimeExpiredSound = 0.1f;
            impactExplosion.destroyOnEnemy = false;
            impactExplosion.destroyOnWorld = false;
            impactExplosion.timerAfterImpact = true;
            impactExplosion.falloffModel = RoR2.BlastAttack.FalloffModel.Linear;
            impactExplosion.lifetime = 50f;
            impactExplosion.lifetimeAfterImpact = 0f;
            impactExplosion.lifetimeRandomOffset = 0f;
            impactExplosion.blastDamageCoefficient = 1f;
            // Proc coefficient 0 on both the blast and the controller means trident hits trigger
            // no on-hit item effects.
            impactExplosion.blastProcCoefficient = 0f;
            // No child projectiles are spawned on detonation.
            impactExplosion.fireChildren = false;
            impactExplosion.childrenCount = 0;
            impactExplosion.childrenProjectilePrefab = null;
            impactExplosion.childrenDamageCoefficient = 0f;
            impactExplosion.impactEffect = tridentProjectileImpactEffect;
            // Damage and crit are zeroed on the prefab because FireProjectile supplies them for
            // each throw; the force passed there is also 0.
            projectileController.startSound = "";
            projectileController.procCoefficient = 0;
            projectileDamage.crit = false;
            projectileDamage.damage = 0f;
            projectileDamage.damageColorIndex = DamageColorIndex.Default;
            projectileDamage.damageType = DamageType.Generic;
            projectileDamage.force = 0;
            // The projectile must be registered as content before ProjectileManager can fire it
            // across the network.
            ContentAddition.AddProjectile(tridentProjectile);
        }

        private void CreateConfig(ConfigFile config)
        {
            // Both settings are bound under one section named after ItemInternalName. The
            // lightning effect is off by default, and the default sound is the same one the plain
            // impact uses.
            enableLightningEffect = Modules.Config.BindAndOptions("Item: " + ItemInternalName, "Enable Lightning Effect", false, "Set to true to add lightning VFX on impact");
            impactSoundString = Config.BindAndOptions("Item: " + ItemInternalName, "Impact Sound String", "sfx_rob_trident_impact", "The sound that plays when the Trident hits something. Leave blank for no sound at all.");
        }

        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            // Sets ItemBodyModelPrefab and adds an ItemDisplay with renderer infos plus
            // TridentDisplayController. Every rule below and the orb in CreateVisuals use this
            // same prefab.
            ItemBodyModelPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayTrident");
            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Modules.Utils.ItemDisplaySetup(ItemBodyModelPrefab);
            ItemBodyModelPrefab.AddComponent<global::SolreFen.Components.TridentDisplayController>();

            // Each entry maps a model or body name to a parented prefab on a named child
            // transform, with position, angles and scale tuned for that rig, so values cannot be
            // copied from one entry to another.
            ItemDisplayRuleDict rules = new ItemDisplayRuleDict(Array.Empty<ItemDisplayRule>());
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
						localScale = new Vector3(2.0F, 2.0F, 2.0F),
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
            // Captain and Bandit2 use a smaller z scale than x and y, which flattens the model
            // along its local z.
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
            #region Modded Characters

            rules.Add("RobDriverBody", new ItemDisplayRule[]
			{
                new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "Chest",
						localPos = new Vector3(0.01114F, 0.01706F, -0.20639F),
						localAngles = new Vector3(299.148F, 86.86702F, 182.3423F),
						localScale = new Vector3(2.68796F, 2.68796F, 2.68796F),
					}
			});

            rules.Add("RobRavagerBody", new ItemDisplayRule[]
			{
                new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "Sword",
						localPos = new Vector3(0.06126F, 0.36585F, 0.00003F),
						localAngles = new Vector3(270F, 0F, 0F),
						localScale = new Vector3(2.94562F, 2.94562F, 2.94562F),
					}
			});

            // These values are roughly a hundred times larger than most entries (scale about 217
            // against 2 to 3), so they cannot be copied from a neighbouring entry.
            rules.Add("RobHunkBody", new ItemDisplayRule[]
			{
                new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "Chest",
						localPos = new Vector3(-9.1478F, 2.32206F, -13.87299F),
						localAngles = new Vector3(285.5569F, 82.02939F, 209.9158F),
						localScale = new Vector3(217.0586F, 217.0586F, 217.0586F),
					}
			});

            // Belmont and Dante reuse RobDriverBody's exact position, angles and scale.
            rules.Add("RobBelmontBody", new ItemDisplayRule[]
			{
                new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "Chest",
						localPos = new Vector3(0.01114F, 0.01706F, -0.20639F),
						localAngles = new Vector3(299.148F, 86.86702F, 182.3423F),
						localScale = new Vector3(2.68796F, 2.68796F, 2.68796F),
					}
			});

            rules.Add("RobDanteBody", new ItemDisplayRule[]
			{
                new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "Chest",
						localPos = new Vector3(0.01114F, 0.01706F, -0.20639F),
						localAngles = new Vector3(299.148F, 86.86702F, 182.3423F),
						localScale = new Vector3(2.68796F, 2.68796F, 2.68796F),
					}
			});

            rules.Add("RocketRacBody", new ItemDisplayRule[] //Rocket Rac
			{
                new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "Muzzle",
						localPos = new Vector3(0f, -0.18707F, -0.28194F),
						localAngles = new Vector3(356.3084F, 0f, 90f),
						localScale = new Vector3(3.13996F, 3.13996F, 3.13996f),
					}
			});
            #endregion
            return rules;
        }

        public override void Hooks()
        {
            // This hook runs on every inventory change of every CharacterBody.
            On.RoR2.CharacterBody.OnInventoryChanged += CharacterBody_OnInventoryChanged;
        }

        private static void CharacterBody_OnInventoryChanged(On.RoR2.CharacterBody.orig_OnInventoryChanged orig, RoR2.CharacterBody self)
        {
            // orig runs first, so the body's own inventory handling finishes before the item
            // behavior is updated.
            orig(self);
            if (self && NetworkServer.active)
            {
                // On the server only, this item's count becomes the behavior's stack. A count of
                // zero removes the behavior, which runs OnDisable and strips the ready buff.
                self.AddItemBehavior<global::SolreFen.Content.TridentBehavior>(self.inventory.GetItemCount(global::SolreFen.Content.Trident.instance.ItemDef));
            }
        }
    }

    /// <summary>
    /// Per-body server component that throws the trident on primary use while the ready buff is
    /// present. Its stack comes from the inventory count.
    /// </summary>
    public class TridentBehavior : ItemBehavior
    {
        /// <summary>
        /// With both coefficients at 4, the multiplier is 4 times the stack: 1 stack gives 4
        /// (400%), and 2 stacks give 8.
        /// </summary>
        private const float damageCoefficientBase = 4f;
        private const float damageCoefficientPerStack = 4f;
        private SkillLocator skillLocator;
        private InputBankTest inputBank;
        private void Awake()
        {
            // Starts disabled, so OnEnable, which needs body, runs only when the component is
            // enabled later rather than at creation.
            this.enabled = false;
        }
        private void OnEnable()
        {
            if (body)
            {
                // Subscribes to server-side skill activations. OnDisable unsubscribes, so the
                // handler never outlives the component.
                body.onSkillActivatedServer += OnSkillActivated;
                skillLocator = body.GetComponent<SkillLocator>();
                inputBank = body.GetComponent<InputBankTest>();
                // Guarantees one ready buff when the behavior starts, without adding a second if
                // one is already present.
                if (!body.HasBuff(Trident.tridentReadyBuff)) body.AddBuff(Trident.tridentReadyBuff);
            }
        }

        private void OnDisable()
        {
            if (body)
            {
                body.onSkillActivatedServer -= OnSkillActivated;
                // Loops until no stacks remain, clearing every stack of the buff rather than just
                // one.
                while (body.HasBuff(Trident.tridentReadyBuff))
                {
                    body.RemoveBuff(Trident.tridentReadyBuff);
                }
            }
            inputBank = null;
            skillLocator = null;
        }

        private void OnSkillActivated(GenericSkill skill)
        {
            // Only the primary slot counts; with no SkillLocator, the left side is null. All other
            // skills are ignored.
            if ((skillLocator ? skillLocator.primary : null) == skill)
            {
                // Removing the buff before Fire makes it a single charge. Later primary
                // activations do nothing until a TridentOrb arrives and adds it back.
                if (body.GetBuffCount(Trident.tridentReadyBuff) > 0)
                {
                    body.RemoveBuff(Trident.tridentReadyBuff);
                    Fire();
                }
            }
        }

        private void Fire()
        {
            // The aim is read at the moment of activation. The owner passed below is this
            // component's GameObject, whose CharacterBody TridentReturn looks up to send the orb
            // back.
            Ray aim = GetAimRay();
            // Damage is the body's damage times 4 plus 4 per extra stack: with 3 stacks and 12
            // base damage, 12 * (4 + 4 * 2) = 144. The crit roll happens once here at throw time.
            ProjectileManager.instance.FireProjectile(Trident.tridentProjectile, aim.origin, Util.QuaternionSafeLookRotation(aim.direction), gameObject, body.damage * (damageCoefficientBase + damageCoefficientPerStack * (stack - 1)), 0f, Util.CheckRoll(body.crit, body.master), DamageColorIndex.Item);
        }

        private Ray GetAimRay()
        {
            // Without an InputBankTest, this falls back to the component's own position and
            // forward direction.
            if (inputBank)
            {
                return new Ray(inputBank.aimOrigin, inputBank.aimDirection);
            }
            return new Ray(transform.position, transform.forward);
        }
    }

    /// <summary>
    /// Projectile component that, on the server, sends the trident back to its owner as an orb when
    /// the projectile is disabled.
    /// </summary>
    public class TridentReturn : MonoBehaviour
    {
        private ProjectileController projectileController;

        private void Awake()
        {
            // Cached in Awake because the owner must still be readable during OnDisable.
            projectileController = GetComponent<ProjectileController>();
        }

        private void OnDisable()
        {
            // Only the server sends the orb. If the owner has no CharacterBody, is gone or is
            // dead, nothing is sent, and this throw never restores the ready buff.
            if (NetworkServer.active)
            {
                if (projectileController && projectileController.owner)
                {
                    var owner = projectileController.owner.GetComponent<CharacterBody>();
                    if (owner)
                    {
                        if (owner.healthComponent && owner.healthComponent.alive)
                        {
                            TridentOrb orb = new TridentOrb();
                            orb.origin = transform.position;
                            orb.target = Util.FindBodyMainHurtBox(owner);
                            OrbManager.instance.AddOrb(orb);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Orb that carries the trident from where the projectile ended to its owner's main hurtbox and
    /// re-arms the owner on arrival.
    /// </summary>
    public class TridentOrb : Orb
	{
		public override void Begin()
		{
			// Travels at 30 units per second with a 0.5 second minimum: 45 units away takes 1.5 s,
			// while 9 units gives 0.3, which is raised to 0.5.
			duration = distanceToTarget / 30f;
			if (duration <= 0.5f) duration = 0.5f;
			// The duration rides in genericFloat and the hurtbox reference is attached, so the
			// visual follows the owner and lasts as long as the orb; true transmits it to clients.
			EffectData effectData = new EffectData
			{
				origin = origin,
				genericFloat = duration
			};
			effectData.SetHurtBoxReference(target);
			EffectManager.SpawnEffect(SolreFen.Content.Trident.orbEffect, effectData, true);
		}

		public override void OnArrival()
		{
            // Each reference is checked because the owner may have died or despawned during the
            // flight; in that case no buff is restored.
            if (target)
            {
                if(target.healthComponent)
                {
                    if(target.healthComponent.body)
                    {
                        // Adds one stack per arriving orb, with no check for an existing buff as
                        // OnEnable has.
                        target.healthComponent.body.AddBuff(Trident.tridentReadyBuff);
                    }
                }
            }
        }


    }
}
