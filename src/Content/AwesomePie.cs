/*
 * Adds a common-tier item: on each damaging hit, its holder rolls a chance to throw a pie that
 * explodes on impact. Init builds the config, language entries, item, projectile and damage hook
 * in that order, and the hook needs the static pieProjectile and the item definition that the
 * earlier steps create. The projectile is a network-registered clone of the Commando grenade,
 * retuned to explode on first contact. It pairs with a recoloured clone of a seed-pod impact
 * effect and a ghost model from the mod's bundle. Each throw takes its damage and crit from the
 * hit that triggered it, not from the prefab.
 */
using RoR2;
using SolreFen.Modules;
using UnityEngine;
using R2API;
using UnityEngine.AddressableAssets;
using SolreFen.Components;
using RoR2.Projectile;
using BepInEx.Configuration;
using UnityEngine.Networking;
using RoR2.Orbs;
using UnityEngine.Rendering.PostProcessing;

namespace SolreFen.Content
{
    public class AwesomePie : ItemBase<AwesomePie>
    {
        /// <summary>
        /// Display model shown on character bodies, loaded from the bundle and given an ItemDisplay
        /// component each time CreateItemDisplayRules runs.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;
        /// <summary>
        /// Static, so the damage hook can fire the prefab that CreateProjectile built without
        /// needing a reference to this instance.
        /// </summary>
        public static GameObject pieProjectile;
        /// <summary>
        /// Impact visual that the projectile spawns when it detonates; it is also registered as an
        /// effect so it can be spawned at runtime.
        /// </summary>
        public static GameObject pieProjectileImpactEffect;

        public override string ItemName => "Freshly-Baked Pie";

        public override string ItemInternalName => "AwesomePie";

        public override string ItemLangTokenName => "PIE";

        public override string ItemPickupDesc => "Chance to throw fresh pies.";

        /// <summary>
        /// The 10% chance and the 300% per stack written here match the constants used in
        /// HealthComponent_TakeDamage; change them together.
        /// </summary>
        public override string ItemFullDescription => "<style=cIsDamage>10%</style> chance to throw a pie that deals <style=cIsDamage>300%</style> <style=cStack>(+300% per stack)</style> TOTAL damage.";

        public override string ItemLore => "";

        public override ItemTier Tier => ItemTier.Tier1;

        public override string CorruptsItem => "";

        /// <summary>
        /// Expression-bodied, so every read of ItemModel calls LoadAsset again rather than
        /// returning a cached object.
        /// </summary>
        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlPie");

        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texPieIcon");

        /// <summary>
        /// The order matters: CreateItem must produce ItemDef before Hooks installs a handler that
        /// reads instance.ItemDef, and CreateProjectile must fill pieProjectile before any hit can
        /// fire one.
        /// </summary>
        public override void Init(ConfigFile config)
        {
            CreateConfig(config);
            CreateLang();
            CreateItem();
            CreateProjectile();
            Hooks();
        }

        protected override void CreateCraftableDef()
        {
            // Passes the base game's Fruit equipment asset and IgniteOnKill item asset, with this
            // item's ItemDef and a count of 1, to the mod's craftable-definition helper;
            // WaitForCompletion blocks until each asset has loaded.
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/Fruit/Fruit.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/IgniteOnKill/IgniteOnKill.asset").WaitForCompletion(), ItemDef, 1);
        }

        private void CreateProjectile()
        {
            // The true argument asks PrefabAPI to register the clone for networking, which a
            // projectile spawned by the server needs. The effect and ghost clones below pass
            // false.
            pieProjectile = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoGrenadeProjectile.prefab").WaitForCompletion(), "RobPieProjectile", true);
            pieProjectile.AddComponent<RocketRotation>();
            pieProjectile.AddComponent<DelayedGravity>();
            // These components come with the cloned grenade prefab, and the settings below
            // overwrite their values instead of adding new components.
            ProjectileController projectileController = pieProjectile.GetComponent<ProjectileController>();
            ProjectileDamage projectileDamage = pieProjectile.GetComponent<ProjectileDamage>();
            ProjectileSimple projectileSimple = pieProjectile.GetComponent<ProjectileSimple>();
            ProjectileImpactExplosion projectileImpactExplosion = pieProjectile.GetComponent<ProjectileImpactExplosion>();
            // A blast radius of 5 units; with the linear falloff set below, targets near the edge
            // take less damage than those at the centre.
            projectileImpactExplosion.blastRadius = 5f;


            pieProjectileImpactEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Junk/Treebot/OmniExplosionVFXTreebotSeedPodMortar.prefab").WaitForCompletion(), "RobPieImpact", false);
            // The EffectComponent plays this sound event each time the effect is spawned, so the
            // impact sound comes with the visual.
            pieProjectileImpactEffect.GetComponent<EffectComponent>().soundName = "sfx_rob_pie_impact";

            // Material.Instantiate makes a copy, so changing its texture does not alter the base
            // game's shared Loader hitspark material.
            Material newMat = Material.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Loader/matOmniHitspark1Loader.mat").WaitForCompletion());
            newMat.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampParent.png").WaitForCompletion());

            // Children are addressed by index, so this code relies on the child order of the
            // cloned explosion prefab; a different hierarchy would put materials on the wrong
            // particle systems or fail at GetChild.
            pieProjectileImpactEffect.transform.GetChild(0).GetComponent<ParticleSystemRenderer>().material = newMat;
            pieProjectileImpactEffect.transform.GetChild(1).GetComponent<ParticleSystemRenderer>().material = newMat;
            pieProjectileImpactEffect.transform.GetChild(5).GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matOmniRing2.mat").WaitForCompletion();

            // These three children stay inactive in the finished effect, because the activation
            // pass below never turns them back on.
            pieProjectileImpactEffect.transform.GetChild(7).gameObject.SetActive(false);
            pieProjectileImpactEffect.transform.GetChild(9).gameObject.SetActive(false);
            pieProjectileImpactEffect.transform.GetChild(12).gameObject.SetActive(false);

            // GetComponentInChildren without includeInactive skips the children disabled just
            // above, so the Light it recolours must sit on an object that is still active.
            pieProjectileImpactEffect.GetComponentInChildren<Light>().color = new Color(1f, 0.8039216f, 0f, 1f);

            // Reuses the variable for a second copied material; children 0 and 1 keep the first
            // material, since their renderers already hold a reference to it.
            newMat = Material.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matOpaqueDustLight.mat").WaitForCompletion());
            newMat.SetColor("_TintColor", new Color(0.7647059f, 0f, 1f, 1f));
            newMat.SetColor("_EmissionColor", new Color(0.5019608f, 0.09019608f, 0.54901963f, 1f));

            pieProjectileImpactEffect.transform.GetChild(2).GetComponent<ParticleSystemRenderer>().material = newMat;
            // Enlarges only child 2, the particle system that got the tinted dust material.
            pieProjectileImpactEffect.transform.GetChild(2).localScale = Vector3.one * 1.5f;

            // With the OmniEffect component removed, the explicit SetActive calls that follow
            // decide which children show.
            GameObject.Destroy(pieProjectileImpactEffect.GetComponent<OmniEffect>());
            
            // Sets each child's active state explicitly, so the visible set no longer depends on
            // the source prefab's defaults. Children 7, 9 and 12 stay off from above, and child 8
            // is switched off here.
            pieProjectileImpactEffect.transform.GetChild(0).gameObject.SetActive(true);
            pieProjectileImpactEffect.transform.GetChild(1).gameObject.SetActive(true);
            pieProjectileImpactEffect.transform.GetChild(2).gameObject.SetActive(true);
            pieProjectileImpactEffect.transform.GetChild(3).gameObject.SetActive(true);
            pieProjectileImpactEffect.transform.GetChild(4).gameObject.SetActive(true);
            pieProjectileImpactEffect.transform.GetChild(5).gameObject.SetActive(true);
            pieProjectileImpactEffect.transform.GetChild(8).gameObject.SetActive(false);
            pieProjectileImpactEffect.transform.GetChild(10).gameObject.SetActive(true);
            pieProjectileImpactEffect.transform.GetChild(11).gameObject.SetActive(true);

            // The ghost is the visual that follows the projectile. ProjectileGhostController lets
            // the projectile drive its transform, and EnableOneRandomChild is added alongside it.
            GameObject pieProjectileGhost = PrefabAPI.InstantiateClone(RobAssets.mainAssetBundle.LoadAsset<GameObject>("PieGhost"), "RobPieGhost", false);
            pieProjectileGhost.AddComponent<ProjectileGhostController>();
            pieProjectileGhost.AddComponent<EnableOneRandomChild>();
            RobAssets.ConvertAllRenderersToHopooShader(pieProjectileGhost);

            // Hands the ghost to the mod's helper together with the projectile's controller, which
            // is how the projectile gets its visual.
            Helpers.SetGhostPrefab(projectileController, pieProjectileGhost);
            // Registers the effect before the prefab is referenced as an impact effect, so it
            // exists in the effect catalog when a pie detonates.
            ContentAddition.AddEffect(pieProjectileImpactEffect);

            // The throw sound is attached as the lifetime-expired sound, played 0.1 seconds into
            // the explosion's timer. It is created as a network sound event so all clients hear
            // it.
            projectileImpactExplosion.lifetimeExpiredSound = RobAssets.CreateNetworkSoundEventDef("sfx_rob_pie_throw");
            projectileImpactExplosion.offsetForLifetimeExpiredSound = 0.1f;
            // The projectile is not destroyed outright on contact with an enemy or the world, so
            // the impact must go through the explosion timer.
            projectileImpactExplosion.destroyOnEnemy = false;
            projectileImpactExplosion.destroyOnWorld = false;
            // With timerAfterImpact on and lifetimeAfterImpact at 0, the first impact starts a
            // zero-length timer, so the pie detonates right away; a pie that never hits anything
            // detonates when the 12-second lifetime ends.
            projectileImpactExplosion.timerAfterImpact = true;
            projectileImpactExplosion.falloffModel = BlastAttack.FalloffModel.Linear;
            projectileImpactExplosion.lifetime = 12f;
            projectileImpactExplosion.lifetimeAfterImpact = 0;
            projectileImpactExplosion.lifetimeRandomOffset = 0;
            // A coefficient of 1 makes the blast deal the projectile's full damage, the value set
            // per throw in HealthComponent_TakeDamage, before linear falloff.
            projectileImpactExplosion.blastDamageCoefficient = 1f;
            // Together with the controller's procCoefficient of 0, pie blasts carry no proc
            // coefficient. The hook's roll then has a 0% chance on pie hits, so pies never throw
            // more pies.
            projectileImpactExplosion.blastProcCoefficient = 0;
            // Turns off the grenade's child projectiles, so one detonation produces one blast.
            projectileImpactExplosion.fireChildren = false;
            projectileImpactExplosion.childrenCount = 0;
            projectileImpactExplosion.childrenProjectilePrefab = null;
            projectileImpactExplosion.childrenDamageCoefficient = 0f;
            // Points the explosion at the custom effect built above instead of the grenade's own
            // impact visual.
            projectileImpactExplosion.impactEffect = pieProjectileImpactEffect;

            // Empty start sound, so the grenade's launch sound is not played; the throw sound
            // comes from the lifetime-expired sound instead.
            projectileController.startSound = "";
            projectileController.procCoefficient = 0f;

            // These prefab defaults are placeholders: when the pie is fired, the
            // FireProjectileInfo values for crit, damage, colour and force are applied in their
            // place.
            projectileDamage.crit = false;
            projectileDamage.damage = 0f;
            projectileDamage.damageColorIndex = DamageColorIndex.Default;
            projectileDamage.force = 0f;

            // Registers the prefab with the content system only after every component has been
            // configured, so the registered prefab carries all the settings above.
            ContentAddition.AddProjectile(pieProjectile);
        }

        private void CreateConfig(ConfigFile config)
        {
        }

        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            // Loads the display prefab and adds an ItemDisplay whose renderer infos come from the
            // mod's Utils helper, so the base game can render the attached model.
            ItemBodyModelPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayPie");
            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab);

            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();

            // Each entry maps a model or body name to one parented rule, which attaches the
            // display prefab to the named child transform at the given local position, rotation
            // and scale. Names that match no loaded body simply go unused.
            rules.Add("mdlCommandoDualies", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Head",
                    localPos = new Vector3(0, 0.37828f, -0.00001f),
                    localAngles = new Vector3(0, 0, 0),
                    localScale = new Vector3(0.07975f, 0.07975f, 0.07975f)
                }
            });

            rules.Add("mdlHuntress", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "ThighR",
                    localPos = new Vector3(-0.10419f, 0.14945f, 0.07268f),
                    localAngles = new Vector3(4.05035f, 30.11378f, 100.932f),
                    localScale = new Vector3(0.05912f, 0.05912f, 0.05912f)
                }
            });

            rules.Add("mdlToolbot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Hip",
                    localPos = new Vector3(-0.59383f, 0.38539f, 1.48411f),
                    localAngles = new Vector3(354.2642f, 351.2072f, 147.1327f),
                    localScale = new Vector3(0.63697f, 0.63697f, 0.63697f)
                }
            });

            rules.Add("mdlEngi", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "CannonHeadR",
                    localPos = new Vector3(0, 0.01861f, 0.0931f),
                    localAngles = new Vector3(74.52697f, 180f, 180f),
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
                    localPos = new Vector3(-0.08007f, 0.29128f, -0.03731f),
                    localAngles = new Vector3(17.90203f, 335.5591f, 25.53785f),
                    localScale = new Vector3(0.04496f, 0.04496f, 0.04496f)
                }
            });

            rules.Add("mdlMerc", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "ClavicleR",
                    localPos = new Vector3(0.07168f, 0.10448f, -0.10009f),
                    localAngles = new Vector3(279.2579f, 0.00001f, 332.1362f),
                    localScale = new Vector3(0.07689f, 0.07689f, 0.07689f)
                }
            });

            rules.Add("mdlTreebot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FlowerBase",
                    localPos = new Vector3(-0.52454f, 0.5604f, 0),
                    localAngles = new Vector3(0, 0, 348.033f),
                    localScale = new Vector3(0.26775f, 0.26775f, 0.26775f)
                }
            });

            rules.Add("mdlLoader", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    // The Loader's scale is the only non-uniform one, stretching the model along
                    // its local Y axis.
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "MechHandR",
                    localPos = new Vector3(0, 0.08609f, 0.02985f),
                    localAngles = new Vector3(0.16855f, 0, 0),
                    localScale = new Vector3(0.20373f, 0.29487f, 0.20373f)
                }
            });

            rules.Add("mdlCroco", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "UpperArmR",
                    localPos = new Vector3(0.80725f, 2.26472f, 0.31656f),
                    localAngles = new Vector3(10.6713f, 329.1888f, 287.2493f),
                    localScale = new Vector3(1.01134f, 1.01134f, 1.01134f)
                }
            });

            rules.Add("mdlCaptain", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "ThighL",
                    localPos = new Vector3(0.08273f, 0.33643f, 0.02572f),
                    localAngles = new Vector3(332.3598f, 337.3707f, 282.9324f),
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
                    localPos = new Vector3(0.08643f, -0.00976f, -0.17556f),
                    localAngles = new Vector3(312.4219f, 177.7703f, 175.3371f),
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
                    localPos = new Vector3(0.18012f, 0.05259f, -0.03364f),
                    localAngles = new Vector3(359.1773f, 191.7485f, 106.2844f),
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
                    localPos = new Vector3(0.00001f, -0.15967f, -0.04171f),
                    localAngles = new Vector3(282.4446f, 336.3754f, 21.10846f),
                    localScale = new Vector3(0.04879f, 0.04879f, 0.04879f)
                }
            });

            rules.Add("RobHunkBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    // This body's offsets and scale are far larger than the rest, which suggests a
                    // much smaller scale on its Chest transform.
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(14.87735f, 10.22004f, -7.63679f),
                    localAngles = new Vector3(4.76658f, 53.92681f, 282.4793f),
                    localScale = new Vector3(7.21967f, 7.21967f, 7.21967f)
                }
            });

            rules.Add("RobBelmontBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.23021f, -0.07659f, -0.0993f),
                    localAngles = new Vector3(359.1773f, 191.7485f, 124.6783f),
                    localScale = new Vector3(0.06185f, 0.06185f, 0.06185f)
                }
            });

            // Uses the same Pelvis placement values as the RobBelmontBody entry above.
            rules.Add("RobDanteBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.23021f, -0.07659f, -0.0993f),
                    localAngles = new Vector3(359.1773f, 191.7485f, 124.6783f),
                    localScale = new Vector3(0.06185f, 0.06185f, 0.06185f)
                }
            });

            rules.Add("RocketRacBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Muzzle",
                    localPos = new Vector3(0.22959f, -0.01084f, -0.10252f),
                    localAngles = new Vector3(7.26587f, 181.5724f, 90.93324f),
                    localScale = new Vector3(0.06185f, 0.06185f, 0.06185f)
                }
            });

            rules.Add("Executioner2Body", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Gun",
                    localPos = new Vector3(0.06176f, 0.27819f, 0),
                    localAngles = new Vector3(0f, 0f, 49.03857f),
                    localScale = new Vector3(0.06952f, 0.06952f, 0.06952f)
                }
            });

            rules.Add("NemCommandoBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0f, 1.81438f, -1.01009f),
                    localAngles = new Vector3(332.5974f, 0f, 0f),
                    localScale = new Vector3(0.41388f, 0.41388f, 0.41388f)
                }
            });

            rules.Add("ChirrBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.10636f, 0.6198f, 0.36443f),
                    localAngles = new Vector3(3.05622f, 142.962f, 70.08968f),
                    localScale = new Vector3(0.25959f, 0.25959f, 0.25959f)
                }
            });

            rules.Add("NemMercBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.18609f, 0.06135f, -0.06585f),
                    localAngles = new Vector3(15.82456f, 180f, 209.9806f),
                    localScale = new Vector3(0.05858f, 0.05858f, 0.05858f)
                }
            });

            return rules;
        }

        public override void Hooks()
        {
            // Wraps the base game's TakeDamage through MonoMod's On hooks, so every damage event
            // passes through the handler below.
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
        }

        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Runs the original damage first, so the victim takes the triggering hit before any
            // pie is thrown, and the rest of the handler only adds to it.
            orig(self, damageInfo);

            // Unity's implicit bool check also catches attackers that have been destroyed; damage
            // with no attacker, such as environmental damage, never throws a pie.
            if (damageInfo.attacker)
            {
                var attackerCharacterBody = damageInfo.attacker.GetComponent<CharacterBody>();
                if (attackerCharacterBody)
                {
                    // An inventory is needed to count the item, and a master is needed because
                    // CheckRoll takes it for the roll.
                    if (attackerCharacterBody.inventory && attackerCharacterBody.master)
                    {
                        // Stacks are counted through the singleton instance's ItemDef, so the item
                        // must be created before any hit reaches this point.
                        int count = attackerCharacterBody.inventory.GetItemCount(instance.ItemDef);
                        if (count > 0)
                        {
                            // The chance scales with the hit's proc coefficient: a coefficient of
                            // 1.0 gives 10%, 0.5 gives 5%, and 0 never rolls. Passing the master
                            // lets the roll apply that master's luck. Zero-damage hits are
                            // excluded.
                            if(damageInfo.damage > 0f && Util.CheckRoll(10f * damageInfo.procCoefficient, attackerCharacterBody.master))
                            {
                                // ProjectileManager is a singleton, so the pie is fired through
                                // the shared manager instead of by instantiating the prefab
                                // directly.
                                var projectileManager = ProjectileManager.instance;
                                FireProjectileInfo fireProjectileInfo = new FireProjectileInfo();
                                fireProjectileInfo.crit = damageInfo.crit;
                                // Damage is 300% of the triggering hit per stack: a 12-damage hit
                                // with 2 stacks throws a pie dealing 12 × 3 × 2 = 72.
                                fireProjectileInfo.damage = damageInfo.damage * 3f * count;
                                fireProjectileInfo.damageColorIndex = DamageColorIndex.Default;
                                // Force is set here rather than taken from the prefab, whose own
                                // force was left at 0.
                                fireProjectileInfo.force = 20f;
                                fireProjectileInfo.owner = attackerCharacterBody.gameObject;
                                // The pie starts at the attacker's aim origin, not at the victim.
                                fireProjectileInfo.position = attackerCharacterBody.aimOrigin;
                                // A fresh proc chain mask, so the triggering hit's chain is not
                                // carried into the pie.
                                fireProjectileInfo.procChainMask = default(ProcChainMask);
                                fireProjectileInfo.projectilePrefab = pieProjectile;
                                // Aims along the attacker's input aim direction, so pies fly where
                                // the holder is looking, whatever they just hit.
                                fireProjectileInfo.rotation = Util.QuaternionSafeLookRotation(attackerCharacterBody.inputBank.aimDirection);
                                // The 60 units-per-second speed applies only because
                                // useSpeedOverride is true; the fuse override is off, so the
                                // prefab's timers are used.
                                fireProjectileInfo.speedOverride = 60f;
                                fireProjectileInfo.useFuseOverride = false;
                                fireProjectileInfo.useSpeedOverride = true;

                                // Fires with no client-authority owner, a prediction id of 0 and
                                // no fast-forward time.
                                projectileManager.FireProjectileServer(fireProjectileInfo, null, 0, 0d);
                            }
                        }
                    }
                }
            }
        }
    }
}
