/*
 * Sets up a proc item whose stack count is checked on every damage event to fire a stationary fire
 * pillar at the hit point. Init builds the config, language and item, then CreateProjectile clones
 * the game's fire tornado projectile and its ghost, enlarges the hit box and restyles the visuals,
 * and keeps the clone in a static field. Hooks then wraps HealthComponent.TakeDamage. After the
 * normal damage is applied, the attacker's stack count and the hit's proc coefficient decide
 * whether that stored projectile is fired, with damage scaled by stacks. Crafting recipes and
 * per-body display placements come from overrides of the base item class.
 */
using BepInEx.Configuration;
using SolreFen.Modules;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using R2API;
using static UnityEngine.ParticleSystemRenderer;
using static RoR2.CharacterModel;

namespace SolreFen.Content
{
    /// <summary>
    /// The damage hook reads the item definition through the static instance inherited from
    /// ItemBase&lt;Arcfire&gt;, not through a field of this object.
    /// </summary>
    public class Arcfire : ItemBase<Arcfire>
    {
        public override string ItemName => "Arcfire Tome";

        public override string ItemInternalName => "Arcfire";

        public override string ItemLangTokenName => "ARCFIRE";

        public override string ItemPickupDesc => "Chance to blast enemies with a flame pillar.";

        /// <summary>
        /// These percentages are written by hand and must agree with the hook. The damage
        /// multiplier there is 2.5 + 2.5 × stacks, so 1 stack gives 5.0 (500%) and 2 stacks give
        /// 7.5 (750%), which is the +250% per stack. The 8% is the chance at a proc coefficient of
        /// 1. The style tags are the game's rich-text styles that colour each part.
        /// </summary>
        public override string ItemFullDescription => "<style=cIsDamage>8%</style> chance on hit to strike an enemy with a <style=cIsUtility>flame pillar</style>, dealing <style=cIsDamage>500%</style> <style=cStack>(+250% per stack)</style> TOTAL damage over time.";

        public override string ItemLore => "";

        public override ItemTier Tier => ItemTier.Tier2;

        public override string CorruptsItem => "";

        /// <summary>
        /// This property is expression-bodied, so every read calls LoadAsset again rather than
        /// returning a cached object. ItemIcon below works the same way.
        /// </summary>
        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlArcfire");

        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texArcfireIcon");
        /// <summary>
        /// Display prefab that CreateItemDisplayRules fills in. Every rule there uses it as
        /// followerPrefab.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;
        /// <summary>
        /// Static so the damage hook can fire it without holding a reference to this object. It
        /// stays null until CreateProjectile runs.
        /// </summary>
        public static GameObject fireProjectile;
        /// <summary>
        /// Visual-only ghost, paired with fireProjectile through Helpers.SetGhostPrefab. Restyling
        /// it changes the look of the pillar but not its hit box.
        /// </summary>
        public static GameObject fireProjectileGhost;
        /// <summary>
        /// The order matters. CreateProjectile runs before Hooks, so fireProjectile is already set
        /// by the time any hit can reach the damage hook.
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
        /// Registers five recipes. Each combines BonusGoldPackOnKill with a second fire-themed
        /// ingredient and passes this item's ItemDef as the third argument. WaitForCompletion
        /// blocks until each Addressables load has finished, so every def is available
        /// synchronously here.
        /// </summary>
        protected override void CreateCraftableDef()
        {
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/BonusGoldPackOnKill/BonusGoldPackOnKill.asset").WaitForCompletion(),
                Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/IgniteOnKill/IgniteOnKill.asset").WaitForCompletion(),
                ItemDef
                );
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/BonusGoldPackOnKill/BonusGoldPackOnKill.asset").WaitForCompletion(),
                Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ExplodeOnDeath/ExplodeOnDeath.asset").WaitForCompletion(),
                ItemDef
                );
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/BonusGoldPackOnKill/BonusGoldPackOnKill.asset").WaitForCompletion(),
                Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ElementalRings/FireRing.asset").WaitForCompletion(),
                ItemDef
                );
            // Unlike the other four recipes, this one loads its second ingredient as an
            // EquipmentDef rather than an ItemDef.
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/BonusGoldPackOnKill/BonusGoldPackOnKill.asset").WaitForCompletion(),
                Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/FireBallDash/FireBallDash.asset").WaitForCompletion(),
                ItemDef
                );
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/BonusGoldPackOnKill/BonusGoldPackOnKill.asset").WaitForCompletion(),
                Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC1/StrengthenBurn/StrengthenBurn.asset").WaitForCompletion(),
                ItemDef
                );
        }

        void CreateProjectile()
        {
            // InstantiateClone copies the game's fire tornado prefab under a new name. The true
            // flag registers the copy for networking. All edits below touch only this copy, so the
            // loaded prefab itself is left unchanged.
            fireProjectile = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ElementalRings/FireTornado.prefab").WaitForCompletion().InstantiateClone("RobArcfireProjectile", true);
            // Scales the damage hit box to 8 on each axis, which widens the area the pillar can
            // hit. Transform.Find returns null when the child name is absent, so a renamed child
            // would throw here.
            fireProjectile.transform.Find("HitBox").localScale = new Vector3(8, 8, 8);
            fireProjectileGhost = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ElementalRings/FireTornadoGhost.prefab").WaitForCompletion().InstantiateClone("RobArcfireProjectileGhost", true);
            // The ghost edits from here on are purely visual. The core mesh is flattened and
            // widened, and each named particle renderer gets a material taken from another game
            // asset. Each Find path must match the ghost's hierarchy exactly, including the comma
            // in "TornadoMeshCore, Wide" and the slash in the nested paths.
            fireProjectileGhost.transform.Find("TornadoMeshCore").localScale = new Vector3(3, 3, 0.5f);
            fireProjectileGhost.transform.Find("TornadoMeshCore").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matFirePillarParticle.mat").WaitForCompletion();
            fireProjectileGhost.transform.Find("TornadoMeshCore, Wide").localPosition = new Vector3(0, -1, 0);
            fireProjectileGhost.transform.Find("TornadoMeshCore, Wide").localScale = new Vector3(0.5f, 0.5f, 2);
            fireProjectileGhost.transform.Find("TornadoMeshCore, Wide").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/DLC2/Chef/matChefOilPoolFire.mat").WaitForCompletion();
            fireProjectileGhost.transform.Find("InitialBurst/RuneRings").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/Mage/matMageFirebolt.mat").WaitForCompletion();
            fireProjectileGhost.transform.Find("InitialBurst/TornadoBurst").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/DLC3/DroneScrapper/matDroneScrapperHitSpark.mat").WaitForCompletion();
            // Pairs the restyled ghost with the projectile clone. Both must already be built and
            // edited, which is why this call follows all the changes above.
            Helpers.SetGhostPrefab(fireProjectile, fireProjectileGhost);

            // Registers the clone as content so the game recognises it when FireProjectileServer
            // later receives it as projectilePrefab.
            R2API.ContentAddition.AddProjectile(fireProjectile);
        }
        #region config
        void CreateConfig(ConfigFile config)
        {

        }
        #endregion
        #region display rules
        /// <summary>
        /// Adds an ItemDisplay component to the loaded display prefab, with renderer infos from
        /// Utils.ItemDisplaySetup. It then maps each body model name to one parented rule. Every
        /// rule attaches the same prefab to a named child transform, and the position, angles and
        /// scale are read in that child's local space.
        /// </summary>
        public override R2API.ItemDisplayRuleDict CreateItemDisplayRules()
        {
            ItemBodyModelPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayArcfire");

            var itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab);

            var rules = new R2API.ItemDisplayRuleDict();
            rules.Add("mdlCommandoDualies", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Head",
                    localPos = new Vector3(0f, 0.37828F, -0.00001F),
                    localAngles = new Vector3(0F, 0F, 0F),
                    localScale = new Vector3(0.07975F, 0.07975F, 0.07975F)
                }
            });
            rules.Add("mdlHuntress", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "ThighR",
                    localPos = new Vector3(-0.10419F, 0.14945F, 0.07268F),
                    localAngles = new Vector3(4.05035F, 30.11378F, 100.932F),
                    localScale = new Vector3(0.05912F, 0.05912F, 0.05912F)
                }
            });
            rules.Add("mdlToolbot", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Hip",
                    localPos = new Vector3(-0.59383F, 0.38539F, 1.48411F),
                    localAngles = new Vector3(354.2642F, 351.2072F, 147.1327F),
                    localScale = new Vector3(0.63697F, 0.63697F, 0.63697F)
                }
            });
            rules.Add("mdlEngi", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "CannonHeadR",
                    localPos = new Vector3(0, 0.01861F, 0.0931F),
                    localAngles = new Vector3(74.52697F, 180, 180),
                    localScale = new Vector3(0.09299F, 0.09299f, 0.09299f)
                }
            });
            rules.Add("mdlMage", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.08007F, 0.29128F, -0.03731F),
                    localAngles = new Vector3(17.90203F, 335.5591F, 25.53785F),
                    localScale = new Vector3(0.04496F, 0.04496F, 0.04496F)
                }
            });
            rules.Add("mdlMerc", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "ClavicleR",
                    localPos = new Vector3(0.07168F, 0.10448F, -0.10009F),
                    localAngles = new Vector3(279.2579F, 0.00001F, 332.1362F),
                    localScale = new Vector3(0.07689F, 0.07689f, 0.07689f)
                }
            });
            rules.Add("mdlTreebot", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FlowerBase",
                    localPos = new Vector3(-0.52454F, 0.5604F, 0),
                    localAngles = new Vector3(0F, 0F, 348.033F),
                    localScale = new Vector3(0.26775F, 0.26775F, 0.26775F)
                }
            });
            rules.Add("mdlLoader", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    // The scale here is not uniform. Y is 0.29487 while X and Z are 0.20373, so on
                    // this body the display is stretched along the hand child's Y axis.
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "MechHandR",
                    localPos = new Vector3(0, 0.08609F, 0.02985F),
                    localAngles = new Vector3(0.16855F, 0F, 0F),
                    localScale = new Vector3(0.20373F, 0.29487f, 0.20373f)
                }
            });
            rules.Add("mdlCroco", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "UpperArmR",
                    localPos = new Vector3(0.80725F, 2.26472F, 0.31656F),
                    localAngles = new Vector3(10.6713F, 329.1888F, 287.2493F),
                    localScale = new Vector3(1.01134F, 1.01134F, 1.01134F)
                }
            });
            rules.Add("mdlCaptain", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "ThighL",
                    localPos = new Vector3(0.08273F, 0.33643F, 0.02572F),
                    localAngles = new Vector3(332.3598F, 337.3707F, 282.9324F),
                    localScale = new Vector3(0.11047F, 0.11047F, 0.11047F)
                }
            });
            rules.Add("mdlBandit2", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.08643F, -0.00976F, -0.17556F),
                    localAngles = new Vector3(312.4219F, 177.7703F, 175.3371F),
                    localScale = new Vector3(0.04879F, 0.04879F, 0.04879F)
                }
            });
            rules.Add("RobDriverBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.18012F, 0.05259F, -0.03364F),
                    localAngles = new Vector3(359.1773F, 191.7485F, 106.2844F),
                    localScale = new Vector3(0.04879F, 0.04879F, 0.04879F)
                }
            });
            rules.Add("RobRavagerBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Sword",
                    localPos = new Vector3(0.00001F, -0.15967F, -0.04171F),
                    localAngles = new Vector3(282.4446F, 336.3754F, 21.10846F),
                    localScale = new Vector3(0.04879F, 0.04879F, 0.04879F)
                }
            });
            rules.Add("RobHunkBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    // These values are in the Chest child's local space. A scale of about 7.2
                    // here, against roughly 0.05 to 1 elsewhere, shows this body's child uses very
                    // different units, so values from other entries cannot be reused for it.
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(14.87735F, 10.22004F, -7.63679F),
                    localAngles = new Vector3(4.76658F, 53.92681F, 282.4793F),
                    localScale = new Vector3(7.21967F, 7.21967F, 7.21967F)
                }
            });
            rules.Add("RobBelmontBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.23021F, -0.07659F, -0.0993F),
                    localAngles = new Vector3(359.1773F, 191.7485F, 124.6783F),
                    localScale = new Vector3(0.06185F, 0.06185F, 0.06185F)
                }
            });
            rules.Add("RobDanteBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    // Uses exactly the same offsets, angles and scale as the RobBelmontBody entry
                    // above. The two are separate literals, so editing one leaves the other
                    // unchanged.
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.23021F, -0.07659F, -0.0993F),
                    localAngles = new Vector3(359.1773F, 191.7485F, 124.6783F),
                    localScale = new Vector3(0.06185F, 0.06185F, 0.06185F)
                }
            });
            rules.Add("RocketRacBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Muzzle",
                    localPos = new Vector3(0.22959F, -0.01084F, -0.10252F),
                    localAngles = new Vector3(7.26587F, 181.5724F, 90.93324F),
                    localScale = new Vector3(0.06185F, 0.06185F, 0.06185F)
                }
            });
            rules.Add("Executioner2Body", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Gun",
                    localPos = new Vector3(0.06176F, 0.27819F, 0F),
                    localAngles = new Vector3(0F, 0F, 49.03857F),
                    localScale = new Vector3(0.06952F, 0.06952F, 0.06952F)
                }
            });
            rules.Add("NemCommandoBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0, 1.81438F, -1.01009F),
                    localAngles = new Vector3(332.5974F, 0, 0),
                    localScale = new Vector3(0.41388F, 0.41388F, 0.41388F)
                }
            });
            rules.Add("ChirrBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.10636F, 0.6198F, 0.36443F),
                    localAngles = new Vector3(3.05622F, 142.962F, 70.08968F),
                    localScale = new Vector3(0.25959F, 0.25959F, 0.25959F)
                }
            });
            rules.Add("NemMercBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.18609F, 0.06135F, -0.06585F),
                    localAngles = new Vector3(15.82456F, 180F, 209.9806F),
                    localScale = new Vector3(0.05858F, 0.05858F, 0.05858F)
                }
            });
            return rules;
        }

        #endregion

        #region hooks
        /// <summary>
        /// The MonoMod On hook wraps every HealthComponent.TakeDamage call in the game, not only
        /// hits from holders of this item. The checks in the handler filter out everything else.
        /// </summary>
        public override void Hooks()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
        }

        /// <summary>
        /// The handler passes through a fixed series of gates before rolling the proc. The attacker
        /// must exist and have a CharacterBody with both inventory and master. The attacker must
        /// also hold at least one stack, and the hit must have dealt positive damage.
        /// </summary>
        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // The original damage is applied first, so any pillar is spawned after the hit lands.
            // Calling orig is required; without it, damage to every HealthComponent would be
            // dropped.
            orig(self, damageInfo);
            // Unity's implicit bool check treats a destroyed attacker as absent too, so damage
            // with no source, or with a destroyed one, never procs.
            if (damageInfo.attacker)
            {
                CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                if (attackerBody)
                {
                    // The master is needed because Util.CheckRoll takes it to apply the attacker's
                    // luck. The inventory supplies the stack count.
                    if (attackerBody.inventory && attackerBody.master)
                    {
                        int itemCount = attackerBody.inventory.GetItemCount(instance.ItemDef);

                        if (itemCount > 0)
                        {
                            // Hits with zero damage are skipped. The pillar's damage is a multiple
                            // of the hit's damage, so it would deal 0 × multiplier = 0. Hits in a
                            // chain that a pillar already started are skipped too.
                            if(damageInfo.damage > 0f && !damageInfo.procChainMask.HasProc(ProcType.Rings))
                            {
                                // The chance is 8 percent times the hit's proc coefficient. A hit
                                // with coefficient 1.0 rolls at 8%, a hit with 0.5 rolls at 4%,
                                // and a hit with 0 never procs. Stack count does not change the
                                // chance; stacks only raise the damage.
                                if (Util.CheckRoll(8f * damageInfo.procCoefficient, attackerBody.master))
                                {
                                    // Pillar damage is the triggering hit's damage times 2.5 + 2.5
                                    // × stacks, so a 100-damage hit with 3 stacks gives 100 × 10 =
                                    // 1000. The pillar spawns at the hit position, copies the
                                    // hit's crit flag and faces the attacker's aim direction.
                                    // Because useSpeedOverride is true with a speed of 0, it stays
                                    // where it spawned instead of travelling. It carries the hit's
                                    // proc chain, marked with the rings' proc the pillar comes from.
                                    ProcChainMask procChainMask = damageInfo.procChainMask;
                                    procChainMask.AddProc(ProcType.Rings);
                                    ProjectileManager.instance.FireProjectileServer(new FireProjectileInfo
                                    {
                                        crit = damageInfo.crit,
                                        damage = damageInfo.damage * (2.5f + (2.5f * itemCount)),
                                        damageColorIndex = DamageColorIndex.Default,
                                        force = 0f,
                                        owner = attackerBody.gameObject,
                                        position = damageInfo.position,
                                        procChainMask = procChainMask,
                                        projectilePrefab = fireProjectile,
                                        rotation = Util.QuaternionSafeLookRotation(attackerBody.inputBank.aimDirection),
                                        speedOverride = 0f,
                                        _speedOverride = 0f,
                                        useFuseOverride = false,
                                        useSpeedOverride = true,
                                    });
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
