/*
 * Adds a common-tier item whose holder, on dealing damage, may throw a pie projectile along their
 * aim direction. Init builds everything in order: language, item, then a projectile prefab cloned
 * from a stock grenade and retuned, with a recoloured impact effect. After that it registers a
 * damage hook that reads the stack count, rolls a chance scaled by the hit's proc coefficient and
 * fires that prefab. The static prefab fields are shared between CreateProjectile and the hook, so
 * the prefab must exist before the hook runs. Display rules place the pie model on many survivor
 * bodies.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using SolreFen.Components;
using SolreFen.Modules;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace SolreFen.Content
{
    /// <summary>
    /// Item definition built on the generic ItemBase; the hook reads this item's ItemDef through
    /// the inherited instance member rather than through this object.
    /// </summary>
    public class AwesomePie : ItemBase<AwesomePie>
    {
        /// <summary>
        /// Set in CreateItemDisplayRules and used as the follower prefab by every display rule
        /// built there.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;
        /// <summary>
        /// Assigned in CreateProjectile and passed as projectilePrefab by the damage hook; it stays
        /// null until CreateProjectile has run.
        /// </summary>
        public static GameObject pieProjectile;
        /// <summary>
        /// Built in CreateProjectile, registered as an effect, and used as the impact effect of the
        /// pie's explosion.
        /// </summary>
        public static GameObject pieProjectileImpactEffect;

        public override string ItemName => "Freshly-Baked Pie";

        public override string ItemInternalName => "AwesomePie";

        public override string ItemLangTokenName => "PIE";

        public override string ItemPickupDesc => "Chance to throw fresh pies.";

        /// <summary>
        /// These numbers match the hook: a chance of 10 times the hit's proc coefficient, and
        /// damage of 3 times the hit per stack; change both places together.
        /// </summary>
        public override string ItemFullDescription => "<style=cIsDamage>10%</style> chance to throw a pie that deals <style=cIsDamage>300%</style> <style=cStack>(+300% per stack)</style> TOTAL damage.";

        public override string ItemLore => "";

        public override ItemTier Tier => ItemTier.Tier1;

        public override string CorruptsItem => "";

        /// <summary>
        /// Expression-bodied, so each read of ItemModel calls LoadAsset on the bundle again.
        /// </summary>
        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlPie");

        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texPieIcon");

        /// <summary>
        /// Order matters: CreateProjectile assigns pieProjectile before Hooks subscribes the
        /// handler that reads it.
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
            // WaitForCompletion blocks until each addressable is loaded, so both defs are real
            // objects when the helper receives them with this item's ItemDef and the count 1.
            Modules.Helpers.NewCraftableDef(Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/Fruit/Fruit.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/IgniteOnKill/IgniteOnKill.asset").WaitForCompletion(), ItemDef, 1);
        }

        /// <summary>
        /// Builds the thrown pie by cloning a stock grenade and retuning its impact explosion. It
        /// builds the impact visual from a cloned stock explosion effect with swapped materials and
        /// toggled children. It attaches a ghost model, and registers both the effect and the
        /// projectile with R2API's content system.
        /// </summary>
        private void CreateProjectile()
        {
            // Uses the default network registration of InstantiateClone, while the effect and
            // ghost clones below pass false so they are not registered as networked prefabs.
            pieProjectile = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoGrenadeProjectile.prefab").WaitForCompletion(), "RobPieProjectile");
            pieProjectile.AddComponent<RocketRotation>();
            pieProjectile.AddComponent<DelayedGravity>();

            // The grenade prefab is expected to carry these components; a missing one would leave
            // a null here and throw on the first field set below.
            ProjectileController projectileController = pieProjectile.GetComponent<ProjectileController>();
            ProjectileDamage projectileDamage = pieProjectile.GetComponent<ProjectileDamage>();
            ProjectileSimple projectileSimple = pieProjectile.GetComponent<ProjectileSimple>();
            ProjectileImpactExplosion projectileImpactExplosion = pieProjectile.GetComponent<ProjectileImpactExplosion>();
            projectileImpactExplosion.blastRadius = 5f;
            // The cloned explosion's visual settings are edited below by child index, so those
            // indices follow this prefab's hierarchy order.
            pieProjectileImpactEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Junk/Treebot/OmniExplosionVFXTreebotSeedPodMortar.prefab").WaitForCompletion(), "RobPieImpact", false);
            // Sets the sound the effect plays when it is spawned.
            pieProjectileImpactEffect.GetComponent<EffectComponent>().soundName = "sfx_rob_pie_impact";
            // The material is instantiated before editing, so setting its remap texture does not
            // change the shared asset used by other effects.
            Material mat = GameObject.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Loader/matOmniHitspark1Loader.mat").WaitForCompletion());
            mat.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampParent.png").WaitForCompletion());
            // Children 0 and 1 get the same edited material instance.
            pieProjectileImpactEffect.transform.GetChild(0).GetComponent<ParticleSystemRenderer>().material = mat;
            pieProjectileImpactEffect.transform.GetChild(1).GetComponent<ParticleSystemRenderer>().material = mat;
            pieProjectileImpactEffect.transform.GetChild(5).GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matOmniRing2.mat").WaitForCompletion();
            // Children 7, 9 and 12 are hidden here, and child 8 further down.
            pieProjectileImpactEffect.transform.GetChild(7).gameObject.SetActive(false);
            pieProjectileImpactEffect.transform.GetChild(9).gameObject.SetActive(false);
            pieProjectileImpactEffect.transform.GetChild(12).gameObject.SetActive(false);

            pieProjectileImpactEffect.GetComponentInChildren<Light>().color = new Color(1, 0.8039216f, 0, 1);
            // Reuses the variable for a second, separate material; children 0 and 1 keep the first
            // instance already assigned to them.
            mat = GameObject.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matOpaqueDustLight.mat").WaitForCompletion());
            mat.SetColor("_TintColor", new Color(0.7647059f, 0, 1, 1));
            mat.SetColor("_EmissionColor", new Color(0.5019608f, 0.09019608f, 0.54901963f, 1f));
            pieProjectileImpactEffect.transform.GetChild(2).GetComponent<ParticleSystemRenderer>().material = mat;
            // Enlarges child 2 by half again on every axis, e.g. a unit scale becomes 1.5.
            pieProjectileImpactEffect.transform.GetChild(2).localScale = Vector3.one * 1.5f;

            // Removes the OmniEffect component from the clone, so the SetActive calls that follow
            // decide which children are shown.
            GameObject.Destroy(pieProjectileImpactEffect.GetComponent<OmniEffect>());

            // Children 0 to 5, 10 and 11 are switched on; 8 is switched off, child 6 is left as
            // cloned, and the earlier hides of 7, 9 and 12 stand.
            pieProjectileImpactEffect.transform.GetChild(0).gameObject.SetActive(true);
            pieProjectileImpactEffect.transform.GetChild(1).gameObject.SetActive(true);
            pieProjectileImpactEffect.transform.GetChild(2).gameObject.SetActive(true);
            pieProjectileImpactEffect.transform.GetChild(3).gameObject.SetActive(true);
            pieProjectileImpactEffect.transform.GetChild(4).gameObject.SetActive(true);
            pieProjectileImpactEffect.transform.GetChild(5).gameObject.SetActive(true);
            pieProjectileImpactEffect.transform.GetChild(8).gameObject.SetActive(false);
            pieProjectileImpactEffect.transform.GetChild(10).gameObject.SetActive(true);
            pieProjectileImpactEffect.transform.GetChild(11).gameObject.SetActive(true);

            // The ghost is the visual that follows the projectile; ProjectileGhostController lets
            // the projectile drive it once SetGhostPrefab links it to the controller.
            GameObject pieGhost = PrefabAPI.InstantiateClone(RobAssets.mainAssetBundle.LoadAsset<GameObject>("PieGhost"), "RobPieGhost", false);
            pieGhost.AddComponent<ProjectileGhostController>();
            pieGhost.AddComponent<EnableOneRandomChild>();
            RobAssets.ConvertAllRenderersToHopooShader(pieGhost);
            Modules.Helpers.SetGhostPrefab(projectileController, pieGhost);

            // Registering the effect lets the explosion spawn it as its impactEffect.
            ContentAddition.AddEffect(pieProjectileImpactEffect);

            projectileImpactExplosion.lifetimeExpiredSound = RobAssets.CreateNetworkSoundEventDef("sfx_rob_pie_throw");
            projectileImpactExplosion.offsetForLifetimeExpiredSound = 0.1f;
            // With destroy-on-hit off, timerAfterImpact on and a zero after-impact lifetime, a hit
            // starts a timer that ends at once, so the blast goes off where the pie lands. A
            // lifetime of 12 seconds bounds a pie that hits nothing.
            projectileImpactExplosion.destroyOnEnemy = false;
            projectileImpactExplosion.destroyOnWorld = false;
            projectileImpactExplosion.timerAfterImpact = true;
            projectileImpactExplosion.falloffModel = RoR2.BlastAttack.FalloffModel.SweetSpot;
            projectileImpactExplosion.lifetime = 12;
            projectileImpactExplosion.lifetimeAfterImpact = 0;
            projectileImpactExplosion.lifetimeRandomOffset = 0;
            // A coefficient of 1 means the blast deals the full damage given at fire time: for a
            // 20-damage hit with 2 stacks, that is 120.
            projectileImpactExplosion.blastDamageCoefficient = 1;
            // Zero proc coefficient here and on the controller means the pie's own hits give the
            // hook a 10 × 0 = 0% roll, so a pie does not spawn further pies.
            projectileImpactExplosion.blastProcCoefficient = 0;
            // No child projectiles are spawned by the blast.
            projectileImpactExplosion.fireChildren = false;
            projectileImpactExplosion.childrenCount = 0;
            projectileImpactExplosion.childrenProjectilePrefab = null;
            projectileImpactExplosion.childrenDamageCoefficient = 0;
            projectileImpactExplosion.impactEffect = pieProjectileImpactEffect;

            projectileController.startSound = "";
            projectileController.procCoefficient = 0.0f;

            // Prefab defaults only; FireProjectileServer supplies damage, crit, force and colour
            // from the FireProjectileInfo built in the hook.
            projectileDamage.crit = false;
            projectileDamage.damage = 0;
            projectileDamage.damageColorIndex = DamageColorIndex.Default;
            projectileDamage.force = 0;

            ContentAddition.AddProjectile(pieProjectile);
        }

        private void CreateConfig(ConfigFile config)
        {
        }

        /// <summary>
        /// Loads the display model, adds an ItemDisplay whose renderer infos come from the helper,
        /// then maps each body or model name to a single parented rule. Each rule gives the child
        /// transform to attach to, plus a local position, rotation and scale. The childName must
        /// match a transform name that body's model exposes, or the pie is not attached there.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            // The ItemDisplay is added to the loaded prefab itself, so every rule below shares
            // that one configured object.
            ItemBodyModelPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayPie");
            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab);

            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();

            rules.Add("mdlCommandoDualies", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    // Offsets, angles and scale are in the parent transform's local space, so the
                    // numbers differ widely between skeletons.
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Head",
                    localPos = new Vector3(0, 0.37828F, -0.00001F),
                    localAngles = new Vector3(0F, 0F, 0F),
                    localScale = new Vector3(0.0797500014F, 0.0797500014F, 0.0797500014F)
                }
            });
            rules.Add("mdlHuntress", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "ThighR",
                    localPos = new Vector3(-0.10419F, 0.14945F, 0.07268F),
                    localAngles = new Vector3(4.05035F, 30.11378F, 100.932F),
                    localScale = new Vector3(0.05912F, 0.05912F, 0.05912F)
                }
            });

            rules.Add("mdlToolbot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Hip",
                    localPos = new Vector3(-0.59383F, 0.38539F, 1.48411F),
                    localAngles = new Vector3(354.2642F, 351.2072F, 147.1327F),
                    localScale = new Vector3(0.63697F, 0.63697F, 0.63697F)
                }
            });

            rules.Add("mdlEngi", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "CannonHeadR",
                    localPos = new Vector3(0, 0.01861F, 0.0931F),
                    localAngles = new Vector3(74.52697F, 180, 180F),
                    localScale = new Vector3(0.09299F, 0.09299F, 0.09299F)
                }
            });
            rules.Add("mdlMage", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.08007F, 0.29128F, -0.03731F),
                    localAngles = new Vector3(17.90203F, 335.5591F, 25.53785F),
                    localScale = new Vector3(0.04496F, 0.04496F, 0.04496F)
                }
            });

            rules.Add("mdlMerc", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "ClavicleR",
                    localPos = new Vector3(0.07168F, 0.10448F, -0.10009F),
                    localAngles = new Vector3(279.2579F, 0.00001F, 332.1362F),
                    localScale = new Vector3(0.07689F, 0.07689F, 0.07689F)
                }
            });

            rules.Add("mdlTreebot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FlowerBase",
                    localPos = new Vector3(-0.52454F, 0.5604F, 0),
                    localAngles = new Vector3(0F, 0F, 348.033F),
                    localScale = new Vector3(0.2677500271987915F, 0.2677500271987915F, 0.2677500271987915F)
                }
            });

            rules.Add("mdlLoader", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    // Loader's scale is non-uniform: the model is stretched along y (0.29487)
                    // compared with x and z (0.20373).
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "MechHandR",
                    localPos = new Vector3(0, 0.08609F, 0.02985F),
                    localAngles = new Vector3(0.16855F, 0F, 0F),
                    localScale = new Vector3(0.203730002F, 0.294869989F, 0.203730002F)
                }
            });

            rules.Add("mdlCroco", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "UpperArmR",
                    localPos = new Vector3(0.80725F, 2.26472F, 0.31656F),
                    localAngles = new Vector3(10.6713F, 329.1888F, 287.2493F),
                    localScale = new Vector3(1.01134002F, 1.01134002F, 1.01134002F)
                }
            });
            rules.Add("mdlCaptain", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "ThighL",
                    localPos = new Vector3(0.08273F, 0.33643F, 0.02572F),
                    localAngles = new Vector3(332.3598F, 337.3707F, 282.9324F),
                    localScale = new Vector3(0.11047F, 0.11047F, 0.11047F)
                }
            });
            rules.Add("mdlBandit2", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.08643F, -0.00976F, -0.17556F),
                    localAngles = new Vector3(312.4219F, 177.7703F, 175.3371F),
                    localScale = new Vector3(0.0487900004F, 0.0487900004F, 0.0487900004F)
                }
            });

            rules.Add("RobDriverBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.18012F, 0.05259F, -0.03364F),
                    localAngles = new Vector3(359.1773F, 191.7485F, 106.2844F),
                    localScale = new Vector3(0.0487900004F, 0.0487900004F, 0.0487900004F)
                }
            });

            rules.Add("RobRavagerBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Sword",
                    localPos = new Vector3(0.00001F, -0.15967F, -0.04171F),
                    localAngles = new Vector3(282.4446F, 336.3754F, 21.10846F),
                    localScale = new Vector3(0.0487900004F, 0.0487900004F, 0.0487900004F)
                }
            });

            // The large values here (scale about 7.2 against about 0.05 elsewhere) reflect this
            // body's parent transform scale rather than a larger pie.
            rules.Add("RobHunkBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(14.87735F, 10.22004F, -7.63679F),
                    localAngles = new Vector3(4.76658F, 53.92681F, 282.4793F),
                    localScale = new Vector3(7.21967F, 7.21967F, 7.21967F)
                }
            });

            rules.Add("RobBelmontBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.23021F, -0.07659F, -0.0993F),
                    localAngles = new Vector3(359.1773F, 191.7485F, 124.6783F),
                    localScale = new Vector3(0.06185F, 0.06185F, 0.06185F)
                }
            });

            // Uses exactly the same pelvis placement numbers as the entry above.
            rules.Add("RobDanteBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.23021F, -0.07659F, -0.0993F),
                    localAngles = new Vector3(359.1773F, 191.7485F, 124.6783F),
                    localScale = new Vector3(0.06185F, 0.06185F, 0.06185F)
                }
            });

            // Attaches to a transform named Muzzle rather than a bone.
            rules.Add("RocketRacBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Muzzle",
                    localPos = new Vector3(0.22959F, -0.01084F, -0.10252F),
                    localAngles = new Vector3(7.26587F, 181.5724F,  90.93324F),
                    localScale = new Vector3(0.06185F, 0.06185F, 0.06185F)
                }
            });

            rules.Add("Executioner2Body", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Gun",
                    localPos = new Vector3(0.06176F, 0.27819F, 0),
                    localAngles = new Vector3(0, 0, 49.03857F),
                    localScale = new Vector3(0.06952F, 0.06952F, 0.06952F)
                }
            });

            rules.Add("NemCommandoBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0, 1.81438F, -1.01009F),
                    localAngles = new Vector3(332.5974F, 0F, 0F),
                    localScale = new Vector3(0.41388F, 0.41388F, 0.41388F)
                }
            });

            rules.Add("ChirrBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.10636F, 0.6198F, 0.36443F),
                    localAngles = new Vector3(3.05622F, 142.962F, 70.08968F),
                    localScale = new Vector3(0.25959F, 0.25959F, 0.25959F)
                }
            });

            rules.Add("NemMercBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.18609F, 0.06135F, -0.06585F),
                    localAngles = new Vector3(15.82456F, 180F, 209.9806F),
                    localScale = new Vector3(0.05858F, 0.05858F, 0.05858F)
                }
            });

            return rules;
        }

        /// <summary>
        /// Subscribes to every HealthComponent.TakeDamage call, whatever the victim, so the handler
        /// filters by attacker and item count.
        /// </summary>
        public override void Hooks()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
        }

        /// <summary>
        /// Runs the normal damage first, then checks in order: an attacker exists, it has a body,
        /// the body has an inventory and a master, and the stack count is above zero. It then needs
        /// positive damage and a successful roll. Worked example: proc coefficient 0.5 gives 10 ×
        /// 0.5 = 5% chance, and a 40-damage hit with 3 stacks throws a pie worth 40 × 3 × 3 = 360
        /// damage.
        /// </summary>
        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // The original damage is applied before any pie is considered, so the roll happens
            // even if this hit killed the target.
            orig(self, damageInfo);

            // Hits with no attacker, or a destroyed one (Unity's bool check), are skipped.
            if (damageInfo.attacker)
            {
                CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                if (attackerBody)
                {
                    // The inventory supplies the stack count and the master is passed to
                    // CheckRoll, so both are required.
                    if (attackerBody.inventory && attackerBody.master)
                    {
                        int inventoryCount = attackerBody.inventory.GetItemCount(instance.ItemDef);
                        if (inventoryCount > 0)
                        {
                            // Zero or negative damage never throws a pie, and the master given to
                            // CheckRoll lets its luck affect the roll.
                            if (damageInfo.damage > 0f && Util.CheckRoll(10f * damageInfo.procCoefficient, attackerBody.master))
                            {
                                // The pie starts at the attacker's aim origin and flies along
                                // their aim direction at a forced speed of 60, not toward the
                                // victim. Crit is copied from the triggering hit, and the proc
                                // chain starts empty.
                                ProjectileManager.instance.FireProjectileServer(new FireProjectileInfo()
                                {
                                    crit = damageInfo.crit,
                                    damage = damageInfo.damage * 3f * inventoryCount,
                                    damageColorIndex = DamageColorIndex.Default,
                                    force = 20f,
                                    owner = attackerBody.gameObject,
                                    position = attackerBody.aimOrigin,
                                    procChainMask = default(ProcChainMask),
                                    projectilePrefab = pieProjectile,
                                    rotation = Util.QuaternionSafeLookRotation(attackerBody.inputBank.aimDirection),
                                    speedOverride = 60,
                                    _speedOverride = 60,
                                    useFuseOverride = false,
                                    useSpeedOverride = true
                                }, null, 0, 0d);
                            }
                        }
                    }
                }
            }
        }
    }
}
