/*
 * Gives a red-tier item that, when its holder deals damage, may either drop an exploding TNT
 * projectile at the victim or, when a config switch is on, fire an instant blast near the victim.
 * Init binds config, then builds the item, the projectile and the damage hook, in that order. The
 * TNT prefab and its impact effect are built once and kept in static fields, and the hook reads
 * them on every proc. The hook runs after the game's own damage handling. It rolls against the
 * hit's proc coefficient and scales the explosion by stack count and the attacker's damage stat.
 */
using BepInEx.Configuration;
using R2API;
using SolreFen.Modules;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace SolreFen.Content
{
    /// <summary>
    /// Singleton item built on ItemBase; the string overrides supply the item's name, pickup and
    /// description text, and Tier3 places it in the legendary tier.
    /// </summary>
    public class TNTBundle : ItemBase<TNTBundle>
    {
        public override string ItemName => "Bundle of TNT";
        public override string ItemInternalName => "BundleOfTNT";
        public override string ItemLangTokenName => "TNT";
        public override string ItemPickupDesc => "Dealing damage scatters TNT!";
        /// <summary>
        /// The 400% per stack in this text matches the 4f multiplier in the projectile path of the
        /// hook; the instant-blast path multiplies by 2f instead.
        /// </summary>
        public override string ItemFullDescription => "<style=cIsDamage>100%</style> chance when dealing damage to drop a stick of <style=cIsUtility>TNT</style> that explodes for <style=cIsDamage>400%</style> <style=cStack>(+400% per stack)</style> damage.";
        public override string ItemLore => "";
        public override ItemTier Tier => ItemTier.Tier3;
        public override string CorruptsItem => "";
        /// <summary>
        /// ItemModel and ItemIcon load from the asset bundle each time they are read rather than
        /// caching the result.
        /// </summary>
        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlTntBundle");
        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texTNTBundleIcon");
        /// <summary>
        /// Display model that every rule in CreateItemDisplayRules attaches; it is assigned there
        /// from ItemModel.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;
        /// <summary>
        /// Built once in CreateProjectile and passed to FireProjectileServer on every proc that
        /// uses the projectile path.
        /// </summary>
        public static GameObject tntProjectile;
        /// <summary>
        /// Clone of the grenade explosion effect, played when a TNT stick detonates.
        /// </summary>
        public static GameObject tntProjectileImpactEffect;

        /// <summary>
        /// Read through .Value inside the hook at each proc, so the chosen path is decided per hit
        /// rather than at startup.
        /// </summary>
        public static ConfigEntry<bool> highPerformanceRework;
        /// <summary>
        /// Read only while the impact effect is being built, so its value at that moment fixes the
        /// effect's sound.
        /// </summary>
        public static ConfigEntry<bool> enableSFX;

        /// <summary>
        /// Order matters: CreateProjectile reads enableSFX.Value, so CreateConfig must run first or
        /// that field would still be null when it is dereferenced.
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
        /// Registers three crafting entries that tie this item to the dynamite drone item, the
        /// missile item, red scrap and green scrap; each Addressables load blocks with
        /// WaitForCompletion until the def is available.
        /// </summary>
        protected override void CreateCraftableDef()
        {
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC3/Items/DronesDropDynamite/DronesDropDynamite.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Missile/Missile.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC3/Items/DronesDropDynamite/DronesDropDynamite.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Scrap/ScrapRed.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Scrap/ScrapGreen.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC3/Items/DronesDropDynamite/DronesDropDynamite.asset").WaitForCompletion(), 1);
        }

        private void CreateProjectile()
        {
            // Clones the Commando grenade prefab under a new name so the edits below do not touch
            // the original; the component lookups assume the grenade carries all four components.
            tntProjectile = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoGrenadeProjectile.prefab").WaitForCompletion(), "RobTNTProjectile");
            ProjectileController controller = tntProjectile.GetComponent<ProjectileController>();
            ProjectileDamage damageComp = tntProjectile.GetComponent<ProjectileDamage>();
            ProjectileSimple simpleComp = tntProjectile.GetComponent<ProjectileSimple>();
            ProjectileImpactExplosion explosionComp = tntProjectile.GetComponent<ProjectileImpactExplosion>();
            // Radius 8 is reused below to size the visual sphere, and the rework blast in the hook
            // also uses radius 8.
            explosionComp.blastRadius = 8;

            tntProjectileImpactEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/OmniExplosionVFXCommandoGrenade.prefab").WaitForCompletion(), "RobTNTImpact", false);

            // An empty sound name is written when SFX is off, so the cloned effect does not keep
            // the grenade's own sound.
            if (enableSFX.Value) tntProjectileImpactEffect.GetComponent<EffectComponent>().soundName = "sfx_rob_tnt_impact";
            else tntProjectileImpactEffect.GetComponent<EffectComponent>().soundName = "";

            // Scales the sphere to blastRadius * 0.25, which is 8 * 0.25 = 2 on each axis; the
            // second sphere child is switched off so only one ring shows.
            tntProjectileImpactEffect.transform.Find("Nova Sphere").transform.localScale = Vector3.one * explosionComp.blastRadius * 0.25f;
            tntProjectileImpactEffect.transform.Find("Nova Sphere (1)").gameObject.SetActive(false);

            // Builds the visible TNT model from the bundle. ProjectileGhostController lets the
            // projectile system drive it, its first child is shrunk to a quarter size, and its
            // renderers are switched to the game's standard shader.
            GameObject tntGhost = PrefabAPI.InstantiateClone(RobAssets.mainAssetBundle.LoadAsset<GameObject>("TNTGhost"), "RobTNTGhost", false);
            tntGhost.AddComponent<ProjectileGhostController>();
            tntGhost.transform.GetChild(0).localScale = Vector3.one * 0.25f;
            RobAssets.ConvertAllRenderersToHopooShader(tntGhost);
            // Replaces the grenade's ghost on the controller so the flying projectile shows the
            // TNT model.
            Helpers.SetGhostPrefab(controller, tntGhost);

            // Adds the cloned effect to the content registry so that it is in the effect catalog
            // when impactEffect plays it.
            ContentAddition.AddEffect(tntProjectileImpactEffect);

            explosionComp.lifetimeExpiredSound = Addressables.LoadAssetAsync<NetworkSoundEventDef>("RoR2/Base/Commando/nseCommandoGrenadeBounce.asset").WaitForCompletion();
            explosionComp.offsetForLifetimeExpiredSound = 0.1f;
            // With both destroy flags off, the stick bounces instead of bursting on contact;
            // timerAfterImpact then starts the short fuse on its first impact.
            explosionComp.destroyOnEnemy = false;
            explosionComp.destroyOnWorld = false;
            explosionComp.timerAfterImpact = true;

            explosionComp.falloffModel = BlastAttack.FalloffModel.Linear;
            // The stick explodes 0.75 s after its first impact, or at 12 s if it never touches
            // anything; the zero random offset keeps these timings fixed.
            explosionComp.lifetime = 12f;
            explosionComp.lifetimeAfterImpact = 0.75f;
            explosionComp.lifetimeRandomOffset = 0f;
            explosionComp.blastDamageCoefficient = 1f;
            // A zero proc coefficient on the blast means its hits roll 100 * 0 in the hook below,
            // and a zero chance never passes. TNT damage therefore cannot spawn more TNT.
            explosionComp.blastProcCoefficient = 0f;
            // Child projectiles are switched off and cleared, so the grenade's split behaviour, if
            // any, does not carry over.
            explosionComp.fireChildren = false;
            explosionComp.childrenCount = 0;
            explosionComp.childrenProjectilePrefab = null;
            explosionComp.childrenDamageCoefficient = 0f;
            // Detonation plays the cloned effect set up above instead of the grenade's original
            // explosion.
            explosionComp.impactEffect = tntProjectileImpactEffect;

            controller.startSound = "";
            controller.procCoefficient = 1f;

            damageComp.crit = false;
            // The prefab's damage and crit are placeholders; the FireProjectileInfo built in the
            // hook supplies the real damage and crit for each stick.
            damageComp.damage = 0f;
            damageComp.damageColorIndex = DamageColorIndex.Default;
            damageComp.force = 1500f;

            // Registration must come after every edit above, since the registered prefab is the
            // one the hook fires.
            ContentAddition.AddProjectile(tntProjectile);
        }

        /// <summary>
        /// Binds both settings under one section; it runs before any other setup because
        /// CreateProjectile and the hook read these entries.
        /// </summary>
        private void CreateConfig(ConfigFile config)
        {
            // Defaults to false, so the projectile path is used unless the setting is turned on.
            highPerformanceRework = Config.BindAndOptions(
                "Item: BundleOfTNT",
                "High Performance Rework",
                false,
                "If true, item no longer spawns TNT. Instead, it explodes instantly like Brilliant Behemoth, at a random distance away from the proc position to try and simulate the damage falloff of the TNT projectiles. Use this if the TNT spam is a performance concern.",
                false);

            // Defaults to true; because it is read only during CreateProjectile, it affects the
            // effect as built at load.
            enableSFX = Config.BindAndOptions(
                "Item: BundleOfTNT",
                "Enable SFX",
                true,
                "Set to false to disable the explosion SFX",
                true);
        }

        /// <summary>
        /// Maps body model names to a single ParentedPrefab rule each, attaching the display model
        /// to a named child transform with a local position, rotation and uniform scale.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            // ItemModel loads the prefab from the bundle, and the ItemDisplay added here goes onto
            // that loaded prefab before any rule references it.
            ItemBodyModelPrefab = ItemModel;
            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            // Fills the ItemDisplay's renderer list from the model's renderers so the game can
            // manage the attached model's materials.
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);

            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();

            // Every entry below follows this pattern; only the key, the child transform name and
            // the three vectors differ, and a key with no entry shows no model for that body.
            rules.Add("mdlCommandoDualies", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.00595F, -0.05929F, 0.22566F),
                    localAngles = new Vector3(54.556F, 40.95176F, 305.756F),
                    localScale = new Vector3(0.07975F, 0.07975F, 0.07975F)
                }
            });
            rules.Add("mdlHuntress", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0F, -0.08703F, 0.14618F),
                    localAngles = new Vector3(4.05035F, 30.11377F, 278.65F),
                    localScale = new Vector3(0.05912F, 0.05912F, 0.05912F)
                }
            });
            rules.Add("mdlToolbot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.15583F, 2.72121F, -0.46965F),
                    localAngles = new Vector3(0.48756F, 22.05969F, 268.7971F),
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
                    localPos = new Vector3(0F, -0.03894F, -0.0076F),
                    localAngles = new Vector3(0F, 0F, 0F),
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
                    localPos = new Vector3(0.12002F, 0.3797F, -0.15628F),
                    localAngles = new Vector3(5.17962F, 332.7354F, 92.43581F),
                    localScale = new Vector3(0.04496F, 0.04496F, 0.04496F)
                }
            });
            rules.Add("mdlMerc", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.02208F, 0.07495F, 0.12644F),
                    localAngles = new Vector3(357.6615F, 16.34547F, 271.8424F),
                    localScale = new Vector3(0.07689F, 0.07689F, 0.07689F)
                }
            });
            rules.Add("mdlTreebot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Eye",
                    localPos = new Vector3(-0.01561F, 0.80158F, 0.3284F),
                    localAngles = new Vector3(4.73331F, 31.66467F, 283.3323F),
                    localScale = new Vector3(0.13783F, 0.13783F, 0.13783F)
                }
            });
            rules.Add("mdlLoader", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "MechHandL",
                    localPos = new Vector3(0F, 0.23896F, 0.0303F),
                    localAngles = new Vector3(332.3132F, 0F, 0F),
                    localScale = new Vector3(0.14219F, 0.14219F, 0.14219F)
                }
            });
            rules.Add("mdlCroco", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Head",
                    localPos = new Vector3(-0.09623F, 3.35012F, 1.49062F),
                    localAngles = new Vector3(0.80864F, 24.04765F, 268.1885F),
                    localScale = new Vector3(0.86606F, 0.86606F, 0.86606F)
                }
            });
            rules.Add("mdlCaptain", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "HandL",
                    localPos = new Vector3(0.003F, 0.23917F, 0.00304F),
                    localAngles = new Vector3(336.2979F, 45F, 0F),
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
                    localPos = new Vector3(0.26075F, -0.03148F, -0.0308F),
                    localAngles = new Vector3(18.09916F, 180F, 187.8967F),
                    localScale = new Vector3(0.04879F, 0.04879F, 0.04879F)
                }
            });
            rules.Add("RobDriverBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.23055F, 0.03596F, -0.03267F),
                    localAngles = new Vector3(42.27256F, 180F, 180F),
                    localScale = new Vector3(0.04879F, 0.04879F, 0.04879F)
                }
            });
            rules.Add("RobRavagerBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Sword",
                    localPos = new Vector3(0F, -0.15891F, -0.01772F),
                    localAngles = new Vector3(27.05436F, 180F, 180F),
                    localScale = new Vector3(0.04879F, 0.04879F, 0.04879F)
                }
            });
            // Offsets and scale here are far larger than in the other entries, so this body's
            // Chest transform works on a different scale from the rest.
            rules.Add("RobHunkBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(2.63505F, -5.59836F, -22.80815F),
                    localAngles = new Vector3(339.8856F, 56.34206F, 354.8722F),
                    localScale = new Vector3(4.21019F, 4.21019F, 4.21019F)
                }
            });
            // This entry and the next two share identical transform values under different keys.
            rules.Add("RobBelmontBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.23751F, 0.03448F, 0.12381F),
                    localAngles = new Vector3(22.23837F, 49.10057F, 194.0074F),
                    localScale = new Vector3(0.04738F, 0.04738F, 0.04738F)
                }
            });
            rules.Add("RobDanteBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.23751F, 0.03448F, 0.12381F),
                    localAngles = new Vector3(22.23837F, 49.10057F, 194.0074F),
                    localScale = new Vector3(0.04738F, 0.04738F, 0.04738F)
                }
            });
            rules.Add("RocketRacBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.23751F, 0.03448F, 0.12381F),
                    localAngles = new Vector3(22.23837F, 49.10057F, 194.0074F),
                    localScale = new Vector3(0.04738F, 0.04738F, 0.04738F)
                }
            });
            rules.Add("Executioner2Body", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.25118F, -0.0075F, 0.00241F),
                    localAngles = new Vector3(17.83035F, 180F, 163.0085F),
                    localScale = new Vector3(0.04957F, 0.04957F, 0.04957F)
                }
            });
            rules.Add("NemCommandoBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.18887F, -0.00058F, 1.03965F),
                    localAngles = new Vector3(359.9614F, 348.6438F, 89.80801F),
                    localScale = new Vector3(0.35303F, 0.35303F, 0.35303F)
                }
            });
            rules.Add("ChirrBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "ShoulderL",
                    localPos = new Vector3(0.27618F, 0.37767F, 0),
                    localAngles = new Vector3(11.86533F, 176.0856F, 161.5931F),
                    localScale = new Vector3(0.16852F, 0.16852F, 0.16852F)
                }
            });
            // The last entry; the dictionary is returned whole and the base class is left to apply
            // it.
            rules.Add("NemMercBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.25606F, 0.10018F, -0.07686F),
                    localAngles = new Vector3(15.82455F, 180F, 171.8965F),
                    localScale = new Vector3(0.05858F, 0.05858F, 0.05858F)
                }
            });
            return rules;
        }

        /// <summary>
        /// Subscribes once; every TakeDamage call on every HealthComponent then passes through
        /// HealthComponent_TakeDamage.
        /// </summary>
        public override void Hooks()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
        }

        /// <summary>
        /// Runs the normal damage first, then decides whether the attacker's stack produces an
        /// explosion. TNT blasts pass through this same hook, but their zero proc coefficient stops
        /// any chain.
        /// </summary>
        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Calling orig first lets the hit land before any TNT is spawned, and the proc logic
            // below runs even if this hit killed the target.
            orig(self, damageInfo);

            // Damage with no attacker, such as environmental damage, never procs; Unity's object
            // check also rejects attackers that are already destroyed.
            if (damageInfo.attacker)
            {
                CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                if (attackerBody)
                {
                    // The master is required because CheckRoll uses it to apply the attacker's
                    // luck; bodies without an inventory cannot hold the item.
                    if (attackerBody.inventory && attackerBody.master)
                    {
                        int itemCount = attackerBody.inventory.GetItemCount(ItemDef);
                        if (itemCount > 0)
                        {
                            // Proc chance is 100% scaled by the hit's proc coefficient: a hit with
                            // coefficient 0.5 procs half the time, and one with coefficient 0
                            // never does. Zero-damage hits are skipped outright.
                            if (damageInfo.damage > 0f && Util.CheckRoll(100f * damageInfo.procCoefficient, attackerBody.master))
                            {
                                if (highPerformanceRework.Value)
                                {
                                    // Picks a random direction and a distance between 3 and 8
                                    // units from the hit point, so linear falloff over the 8-unit
                                    // radius reduces the damage the target takes.
                                    Vector3 procPosition = damageInfo.position + (Random.onUnitSphere * Random.Range(3f, 8f));
                                    // When the damaged object has a body, the offset is taken from
                                    // its core position instead of the raw hit position.
                                    if (self && self.body) procPosition = self.body.corePosition + (Random.onUnitSphere * Random.Range(3f, 8f));

                                    // Damage is 2 * stacks * attacker damage; for 3 stacks and a
                                    // damage stat of 12 that is 2 * 3 * 12 = 72 at the blast
                                    // centre. The crit is copied from the triggering hit, and
                                    // procCoefficient 0 prevents chaining.
                                    BlastAttack attack = new BlastAttack()
                                    {
                                        attacker = attackerBody.gameObject,
                                        attackerFiltering = AttackerFiltering.NeverHitSelf,
                                        baseDamage = 2f * itemCount * attackerBody.damage,
                                        baseForce = 100,
                                        bonusForce = Vector3.zero,
                                        crit = damageInfo.crit,
                                        damageColorIndex = DamageColorIndex.Void,
                                        damageType = DamageType.Generic,
                                        falloffModel = BlastAttack.FalloffModel.Linear,
                                        impactEffect = EffectIndex.Invalid,
                                        inflictor = attackerBody.gameObject,
                                        losType = BlastAttack.LoSType.NearestHit,
                                        position = procPosition,
                                        procChainMask = default(ProcChainMask),
                                        procCoefficient = 0f,
                                        radius = 8,
                                        teamIndex = attackerBody.teamComponent.teamIndex
                                    };
                                    // The blast is applied directly, so nothing exists afterwards
                                    // and no projectile is simulated.
                                    attack.Fire();

                                    // Plays a stock explosion effect at the same offset point so
                                    // the instant blast is visible; it is spawned with transmit
                                    // set to true.
                                    EffectManager.SpawnEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFXQuick"), new EffectData
                                    {
                                        origin = procPosition,
                                        rotation = Quaternion.identity,
                                        scale = 4,
                                    }, true);
                                }
                                else
                                {
                                    // The stick spawns at the hit point, or at the victim's core
                                    // position when a body exists, and then flies off in a random
                                    // direction.
                                    Vector3 procPosition = damageInfo.position;
                                    if (self && self.body) procPosition = self.body.corePosition;

                                    // Damage is 4 * stacks * attacker damage; for 3 stacks and a
                                    // damage stat of 12, each stick deals 4 * 3 * 12 = 144. The
                                    // crit is rolled fresh from the attacker's crit chance rather
                                    // than copied from the hit.
                                    FireProjectileInfo fireProjectileInfo = new FireProjectileInfo
                                    {
                                        crit = Util.CheckRoll(attackerBody.crit, 0f, null),
                                        damage = 4f * itemCount * attackerBody.damage,
                                        damageColorIndex = DamageColorIndex.Void,
                                        force = 2000f,
                                        owner = attackerBody.gameObject,
                                        position = procPosition,
                                        procChainMask = default(ProcChainMask),
                                        projectilePrefab = tntProjectile,
                                        rotation = Quaternion.Euler(new Vector3(Random.Range(0f, 360f), Random.Range(0f, 360f), Random.Range(0f, 360f))),
                                        speedOverride = 10,
                                        _speedOverride = 10,
                                        useFuseOverride = false,
                                        useSpeedOverride = true
                                    };

                                    // The stick is spawned through the server-side projectile call
                                    // with no target; its blast later enters the hook again but
                                    // fails the roll because its proc coefficient is 0.
                                    ProjectileManager.instance.FireProjectileServer(fireProjectileInfo, null, 0, 0.0);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
