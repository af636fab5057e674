/*
 * Defines a Tier 2 on-hit item that can drop a stationary flame pillar onto whatever was hit. Init
 * runs setup in a fixed order: it builds a modified fire-tornado projectile and its ghost, stores
 * them in static fields, and then hooks HealthComponent.TakeDamage. After each damage event, the
 * hook rolls a proc chance for an attacker holding the item and fires the stored pillar at the hit
 * point. The pillar's damage grows with the number of copies held. Display rules attach a bundled
 * model to many character rigs.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Projectile;
using SolreFen.Modules;
using UnityEngine;
using UnityEngine.AddressableAssets;
using static RoR2.DotController;
using UnityEngine.Networking;

namespace SolreFen.Content
{
    /// <summary>
    /// Passing the class itself as the type argument lets the damage hook reach the registered item
    /// through ItemBase&lt;Arcfire&gt;.instance without holding its own reference.
    /// </summary>
    public class Arcfire : ItemBase<Arcfire>
    {
        public override string ItemName => "Arcfire Tome";
        public override string ItemInternalName => "Arcfire";
        public override string ItemLangTokenName => "ARCFIRE";
        public override string ItemPickupDesc => "Chance to blast enemies with a flame pillar.";
        /// <summary>
        /// The numbers in this text match the hook's formula. One copy gives a multiplier of 2.5 +
        /// 2.5 × 1 = 5, shown as 500%. Each further copy adds 2.5, shown as +250% per stack.
        /// </summary>
        public override string ItemFullDescription => "<style=cIsDamage>8%</style> chance on hit to strike an enemy with a <style=cIsUtility>flame pillar</style>, dealing <style=cIsDamage>500%</style> <style=cStack>(+250% per stack)</style> TOTAL damage." ;
        public override string ItemLore => "";

        public override ItemTier Tier => ItemTier.Tier2;
        public override string CorruptsItem => "";

        /// <summary>
        /// These are expression-bodied properties, so LoadAsset runs again on every read rather
        /// than once. The asset names must exist in the main bundle for a model and icon to come
        /// back.
        /// </summary>
        public override GameObject ItemModel => Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlArcfire");
        public override Sprite ItemIcon => Modules.RobAssets.mainAssetBundle.LoadAsset<Sprite>("texArcfireIcon");

        /// <summary>
        /// Filled in by CreateItemDisplayRules. Every display rule below shares this one prefab as
        /// its follower.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;

        /// <summary>
        /// Assigned in CreateProjectile and read by the damage hook on each proc. It must be set
        /// before the first hit lands, or the hook would pass a null prefab.
        /// </summary>
        public static GameObject fireProjectile;
        /// <summary>
        /// Holds the visual-only ghost clone. It is kept alongside the projectile so it can be
        /// linked to it and have its child renderers restyled.
        /// </summary>
        public static GameObject fireProjectileGhost;

        /// <summary>
        /// CreateProjectile runs before Hooks. This way fireProjectile already exists by the time
        /// any TakeDamage call can reach the hook that fires it.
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
            // All five calls pair the BonusGoldPackOnKill item def with a different second def and
            // with this item's ItemDef. The fourth call loads an EquipmentDef instead of an
            // ItemDef. WaitForCompletion blocks until each Addressables load finishes, so every
            // def is ready before it is passed on.
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/BonusGoldPackOnKill/BonusGoldPackOnKill.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/IgniteOnKill/IgniteOnKill.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/BonusGoldPackOnKill/BonusGoldPackOnKill.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ExplodeOnDeath/ExplodeOnDeath.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/BonusGoldPackOnKill/BonusGoldPackOnKill.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ElementalRings/FireRing.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/BonusGoldPackOnKill/BonusGoldPackOnKill.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/FireBallDash/FireBallDash.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/BonusGoldPackOnKill/BonusGoldPackOnKill.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC1/StrengthenBurn/StrengthenBurn.asset").WaitForCompletion(), ItemDef, 1);
        }

        private void CreateProjectile()
        {
            // The base game's tornado prefab is cloned under a new name rather than edited, so the
            // game's own fire tornado is not changed. Passing true to R2API's InstantiateClone
            // registers the clone for networking.
            fireProjectile = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ElementalRings/FireTornado.prefab").WaitForCompletion(), "RobArcfireProjectile", true);
            // Scaling the HitBox child to 8 on every axis widens the area the pillar damages.
            // Transform.Find returns null when a child is missing, so a renamed child in the
            // source prefab would make this line throw.
            fireProjectile.transform.Find("HitBox").localScale = new Vector3(8, 8, 8);

            fireProjectileGhost = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ElementalRings/FireTornadoGhost.prefab").WaitForCompletion(), "RobArcfireProjectileGhost", true);

            // Squashing this core to 0.5 on z while widening x and y to 3 reshapes the tornado's
            // look toward a pillar. These changes touch only the ghost, so they do not change what
            // the projectile hits.
            fireProjectileGhost.transform.Find("TornadoMeshCore").localScale = new Vector3(3, 3, .5f);
            fireProjectileGhost.transform.Find("TornadoMeshCore").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matFirePillarParticle.mat").WaitForCompletion();

            // Lowering the wide core by one unit sets it nearer the ground under the pillar. The
            // next line stretches it to 2 on z and shrinks x and y to 0.5.
            fireProjectileGhost.transform.Find("TornadoMeshCore, Wide").localPosition = new Vector3(0,-1,0);
            fireProjectileGhost.transform.Find("TornadoMeshCore, Wide").localScale = new Vector3(.5f, .5f, 2);
            fireProjectileGhost.transform.Find("TornadoMeshCore, Wide").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/DLC2/Chef/matChefOilPoolFire.mat").WaitForCompletion();

            // Both InitialBurst children get materials taken from other game assets. The paths
            // below must resolve, or WaitForCompletion yields no usable material.
            fireProjectileGhost.transform.Find("InitialBurst/RuneRings").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/Mage/matMageFirebolt.mat").WaitForCompletion();
            fireProjectileGhost.transform.Find("InitialBurst/TornadoBurst").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/DLC3/DroneScrapper/matDroneScrapperHitSpark.mat").WaitForCompletion();

            // Links the restyled ghost to the projectile. Without this, the two edited clones
            // would stay separate objects.
            Helpers.SetGhostPrefab(fireProjectile, fireProjectileGhost);
            // Registers the clone with R2API's content system, so the game knows about it before
            // FireProjectileServer is asked to spawn it.
            ContentAddition.AddProjectile(fireProjectile);
        }

        private void CreateConfig(ConfigFile config)
        {
        }

        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            // The display model is a separate bundle asset from the pickup model. The ItemDisplay
            // component is added to it at runtime, and its renderer infos are built from the
            // prefab's own renderers.
            ItemBodyModelPrefab = Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayArcfire");
            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);

            // Each key names a body or model. Each value holds one ParentedPrefab rule that
            // attaches the shared display prefab to a named child transform, with a position,
            // rotation and scale tuned by hand for that rig.
            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();
            rules.Add("mdlCommandoDualies", new ItemDisplayRule[]{new ItemDisplayRule{ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "Head",localPos = new Vector3(0f, 0.37828f, -0.00001f),localAngles = new Vector3(0f, 0f, 0f),localScale = new Vector3(0.07975f, 0.07975f, 0.07975f)}});
            rules.Add("mdlHuntress", new ItemDisplayRule[]{new ItemDisplayRule{ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "ThighR",localPos = new Vector3(-0.10419f, 0.14945f, 0.07268f),localAngles = new Vector3(4.05035f, 30.11378f, 100.932f),localScale = new Vector3(0.05912f, 0.05912f, 0.05912f)}});
            rules.Add("mdlToolbot", new ItemDisplayRule[]{new ItemDisplayRule{ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "Hip",localPos = new Vector3(-0.59383f, 0.38539f, 1.48411f),localAngles = new Vector3(354.2642f, 351.2072f, 147.1327f),localScale = new Vector3(0.63697f, 0.63697f, 0.63697f)}});
            rules.Add("mdlEngi", new ItemDisplayRule[]{new ItemDisplayRule{ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "CannonHeadR",localPos = new Vector3(0f, 0.01861f, 0.0931f),localAngles = new Vector3(74.52697f, 180f, 180f),localScale = new Vector3(0.09299f, 0.09299f, 0.09299f)}});
            rules.Add("mdlMage", new ItemDisplayRule[]{new ItemDisplayRule{ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "Chest",localPos = new Vector3(-0.08007f, 0.29128f, -0.03731f),localAngles = new Vector3(17.90203f, 335.5591f, 25.53785f),localScale = new Vector3(0.04496f, 0.04496f, 0.04496f)}});
            rules.Add("mdlMerc", new ItemDisplayRule[]{new ItemDisplayRule{ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "ClavicleR",localPos = new Vector3(0.07168f, 0.10448f, -0.10009f),localAngles = new Vector3(279.2579f, 0.00001f, 332.1362f),localScale = new Vector3(0.07689f, 0.07689f, 0.07689f)}});
            rules.Add("mdlTreebot", new ItemDisplayRule[]{new ItemDisplayRule{ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "FlowerBase",localPos = new Vector3(-0.52454f, 0.5604f, 0f),localAngles = new Vector3(0f, 0f, 348.033f),localScale = new Vector3(0.26775f, 0.26775f, 0.26775f)}});
            // This scale is not uniform: y is 0.29487 against 0.20373 on x and z, so the model is
            // stretched along that axis on this rig.
            rules.Add("mdlLoader", new ItemDisplayRule[]{new ItemDisplayRule{ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "MechHandR",localPos = new Vector3(0f, 0.08609f, 0.02985f),localAngles = new Vector3(0.16855f, 0f, 0f),localScale = new Vector3(0.20373f, 0.29487f, 0.20373f)}});
            rules.Add("mdlCroco", new ItemDisplayRule[]{new ItemDisplayRule{ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "UpperArmR",localPos = new Vector3(0.80725f, 2.26472f, 0.31656f),localAngles = new Vector3(10.6713f, 329.1888f, 287.2493f),localScale = new Vector3(1.01134f, 1.01134f, 1.01134f)}});
            rules.Add("mdlCaptain", new ItemDisplayRule[]{new ItemDisplayRule{ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "ThighL",localPos = new Vector3(0.08273f, 0.33643f, 0.02572f),localAngles = new Vector3(332.3598f, 337.3707f, 282.9324f),localScale = new Vector3(0.11047f, 0.11047f, 0.11047f)}});
            rules.Add("mdlBandit2", new ItemDisplayRule[]{new ItemDisplayRule{ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "Pelvis",localPos = new Vector3(0.08643f, -0.00976f, -0.17556f),localAngles = new Vector3(312.4219f, 177.7703f, 175.3371f),localScale = new Vector3(0.04879f, 0.04879f, 0.04879f)}});
            rules.Add("RobDriverBody", new ItemDisplayRule[]{new ItemDisplayRule
                {ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "Pelvis",localPos = new Vector3(0.18012f, 0.05259f, -0.03364f),localAngles = new Vector3(359.1773f, 191.7485f, 106.2844f),localScale = new Vector3(0.04879f, 0.04879f, 0.04879f)}});
            rules.Add("RobRavagerBody", new ItemDisplayRule[]{new ItemDisplayRule
                {ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "Sword",localPos = new Vector3(0.00001f, -0.15967f, -0.04171f),localAngles = new Vector3(282.4446f, 336.3754f, 21.10846f),localScale = new Vector3(0.04879f, 0.04879f, 0.04879f)}});
            // These position and scale values are about a hundred times those of the other
            // entries. They only fit a rig whose Chest transform works on a matching scale.
            rules.Add("RobHunkBody", new ItemDisplayRule[]{new ItemDisplayRule
                {ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "Chest",localPos = new Vector3(14.87735f, 10.22004f, -7.63679f),localAngles = new Vector3(4.76658f, 53.92681f, 282.4793f),localScale = new Vector3(7.21967f, 7.21967f, 7.21967f)}});
            rules.Add("RobBelmontBody", new ItemDisplayRule[]{new ItemDisplayRule
                {ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "Pelvis",localPos = new Vector3(0.23021f, -0.07659f, -0.0993f),localAngles = new Vector3(359.1773f, 191.7485f, 124.6783f),localScale = new Vector3(0.06185f, 0.06185f, 0.06185f)}});
            // These values are the same as the RobBelmontBody entry above, so both rigs place the
            // model identically on Pelvis.
            rules.Add("RobDanteBody", new ItemDisplayRule[]{new ItemDisplayRule
                {ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "Pelvis",localPos = new Vector3(0.23021f, -0.07659f, -0.0993f),localAngles = new Vector3(359.1773f, 191.7485f, 124.6783f),localScale = new Vector3(0.06185f, 0.06185f, 0.06185f)}});
            rules.Add("RocketRacBody", new ItemDisplayRule[]{new ItemDisplayRule
                {ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "Muzzle",localPos = new Vector3(0.22959f, -0.01084f, -0.10252f),localAngles = new Vector3(7.26587f, 181.5724f, 90.93324f),localScale = new Vector3(0.06185f, 0.06185f, 0.06185f)}});
            rules.Add("Executioner2Body", new ItemDisplayRule[]{new ItemDisplayRule
                {ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "Gun",localPos = new Vector3(0.06176f, 0.27819f, 0),localAngles = new Vector3(0f, 0f, 49.03857f),localScale = new Vector3(0.06952f, 0.06952f, 0.06952f)}});
            rules.Add("NemCommandoBody", new ItemDisplayRule[]{new ItemDisplayRule
                {ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "Chest",localPos = new Vector3(0f, 1.81438f, -1.01009f),localAngles = new Vector3(332.5974f, 0f, 0f),localScale = new Vector3(0.41388f, 0.41388f, 0.41388f)}});
            rules.Add("ChirrBody", new ItemDisplayRule[]{new ItemDisplayRule
                {ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "Chest",localPos = new Vector3(0.10636f, 0.6198f, 0.36443f),localAngles = new Vector3(3.05622f, 142.962f, 70.08968f),localScale = new Vector3(0.25959f, 0.25959f, 0.25959f)}});
            rules.Add("NemMercBody", new ItemDisplayRule[]{new ItemDisplayRule
                {ruleType = ItemDisplayRuleType.ParentedPrefab,followerPrefab = ItemBodyModelPrefab,childName = "Pelvis",localPos = new Vector3(-0.18609f, 0.06135f, -0.06585f),localAngles = new Vector3(15.82456f, 180f, 209.9806f),localScale = new Vector3(0.05858f, 0.05858f, 0.05858f)}});

            return rules;
        }

        public override void Hooks()
        {
            // This is a MonoMod On-hook, so it runs on every HealthComponent.TakeDamage call in
            // the game, whoever the attacker or victim is.
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
        }

        /// <summary>
        /// Wraps TakeDamage. The caller's damage is applied first, and only then is a pillar
        /// considered, using the same DamageInfo.
        /// </summary>
        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // The original runs before the roll. Nothing after it checks whether the hit did
            // damage, killed the target or was blocked; the pillar logic only reads fields of
            // damageInfo.
            orig(self, damageInfo);
            // These Unity truthiness checks cover damage with no attacker, an attacker without a
            // CharacterBody, or a body with no inventory or master. In all these cases the hook
            // does nothing more. The master is required because the roll below is made against it.
            if (damageInfo.attacker)
            {
                CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                if (attackerBody)
                {
                    if (attackerBody.inventory && attackerBody.master)
                    {
                        // A count of zero ends the hook here, so bodies without the item never
                        // roll.
                        int itemCount = attackerBody.inventory.GetItemCount(ItemBase<Arcfire>.instance.ItemDef);
                        if (itemCount > 0)
                        {
                            // Proc chance is 8% scaled by the hit's proc coefficient. A 0.5
                            // coefficient gives a 4% roll and a 0 coefficient can never proc.
                            // Passing the master lets the roll apply that master's luck. Hits of
                            // zero or less damage are skipped, so no zero-damage pillars are
                            // spawned, and so are hits in a chain that a pillar already started.
                            if (damageInfo.damage > 0f && !damageInfo.procChainMask.HasProc(ProcType.Rings) && Util.CheckRoll(8f * damageInfo.procCoefficient, attackerBody.master))
                            {
                                // Pillar damage is the triggering hit's damage times (2.5 + 2.5 ×
                                // copies held), so one copy gives 5× and three copies give 10×. A
                                // crit hit passes its crit flag on, so the pillar is a crit too. It
                                // carries the hit's proc chain, marked with the rings' proc.
                                ProcChainMask procChainMask = damageInfo.procChainMask;
                                // The mark goes on the mask handed to the pillar. The pillar's own
                                // hits then fail the Rings check above and cannot spawn further
                                // pillars. Any other hit already tagged with Rings is skipped the
                                // same way.
                                procChainMask.AddProc(ProcType.Rings);
                                // With speedOverride 0 and useSpeedOverride true, the pillar stays
                                // at damageInfo.position instead of moving like the tornado it was
                                // cloned from. Force is 0, so it does not push targets. Its
                                // rotation follows the attacker's aim direction through
                                // QuaternionSafeLookRotation, which handles a zero-length
                                // direction.
                                ProjectileManager.instance.FireProjectileServer(new FireProjectileInfo
                                {
                                    crit = damageInfo.crit,
                                    damage = damageInfo.damage * (2.5f + (2.5f * (float)itemCount)),
                                    damageColorIndex = DamageColorIndex.Default,
                                    force = 0f,
                                    owner = attackerBody.gameObject,
                                    position = damageInfo.position,
                                    procChainMask = procChainMask,
                                    projectilePrefab = fireProjectile,
                                    rotation = Util.QuaternionSafeLookRotation(attackerBody.inputBank.aimDirection),
                                    speedOverride = 0f,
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
