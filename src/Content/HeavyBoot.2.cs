/*
 * Makes a tier-3 item that reacts to its holder's landings, footsteps and incoming hits. Init
 * binds the SFX setting, registers text and the item, builds a trimmed ground-slam effect, and
 * then installs three On hooks that read enableSFX and groundImpactEffect. Each time a holder
 * passes from airborne to grounded, it fires a zero-damage stun blast whose radius grows with
 * stack count, and only the authoritative side fires it. In TakeDamage, a hit whose inflictor
 * carries a ProjectileDotZone destroys that inflictor, fires a fixed 5m stun blast and raises a
 * death event credited to the holder. Fall damage to holders is rejected. Display rules attach the
 * boot model to the feet of each listed body.
 */
using System;
using R2API;
using RoR2;
using RoR2.Orbs;
using SolreFen.Modules;
using UnityEngine;
using BepInEx.Configuration;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using RoR2.Projectile;

namespace SolreFen.Content
{
    /// <summary>
    /// The hooks reach this item's ItemDef through instance, so they can only count stacks once the
    /// item has been created.
    /// </summary>
    public class HeavyBoot : ItemBase<HeavyBoot>
    {
        //The Item model that gets attached to your character's Item Display Point.
        public static GameObject ItemBodyModelPrefab;

        /// <summary>
        /// Shared impact-effect prefab. CreateEffects builds it once, and both the landing blast
        /// and the DoT-zone branch of TakeDamage spawn it. It stays null until CreateEffects has
        /// run.
        /// </summary>
        internal static GameObject groundImpactEffect;

        /// <summary>
        /// Every footstep, landing and zone destruction reads this setting, so a change takes
        /// effect on the next sound. It controls only the sounds, never the blasts or the visual
        /// effect.
        /// </summary>
        public static ConfigEntry<bool> enableSFX;

        public override string ItemName => "Heavy-Duty Boots";

        public override string ItemInternalName => "HeavyBoot";

        public override string ItemLangTokenName => "HEAVY_BOOT";

        public override string ItemPickupDesc => "Destroy DoT zones and stun nearby enemies when landing.";

        /// <summary>
        /// The 8m base and +1m per stack match the radius computed in
        /// BaseCharacterMain_FixedUpdate. The zone-destruction blast in TakeDamage uses its own
        /// fixed 5m radius, which does not grow with stacks.
        /// </summary>
        public override string ItemFullDescription => "Destroy <style=cIsDamage>DoT zones</style> and <style=cIsUtility>stun</style> nearby enemies in a <style=cIsDamage>8m</style> <style=cStack>(+1m per stack)</style> radius when landing. Negates <style=cIsHealth>fall damage</style>. Destroying a <style=cIsDamage>DoT zone</style> triggers any <style=cIsDamage>On-Kill</style> effects you have.";

        public override string ItemLore => "";

        public override ItemTier Tier => ItemTier.Tier3;

        public override string CorruptsItem => "";

        /// <summary>
        /// Both asset properties are expression-bodied, so the bundle lookup by name runs again
        /// every time the property is read.
        /// </summary>
        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlHeavyBoot");

        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texHeavyBootIcon");

        /// <summary>
        /// Order matters here. Hooks runs last because every handler reads enableSFX.Value and
        /// spawns groundImpactEffect, and both are only assigned by CreateConfig and CreateEffects
        /// earlier in this sequence.
        /// </summary>
        public override void Init(ConfigFile config)
        {
            CreateConfig(config);
            CreateLang();
            CreateItem();
            CreateEffects();
            // Once these hooks are installed they run for every body, not just holders. Each
            // handler checks the item count itself before doing anything.
            Hooks();
        }

        /// <summary>
        /// Calls Helpers.NewCraftableDef twice, each time with two item assets, this ItemDef and a
        /// count of 1. Both calls share the Thorns asset and differ only in the first asset.
        /// </summary>
        protected override void CreateCraftableDef()
        {
            // WaitForCompletion blocks until each Addressables load finishes, so the ItemDefs are
            // fully loaded when passed on.
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC3/Items/CritAtLowerElevation/CritAtLowerElevation.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Thorns/Thorns.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/FallBoots/FallBoots.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Thorns/Thorns.asset").WaitForCompletion(), ItemDef, 1);
        }

        /// <summary>
        /// Derives a smaller, quieter, fixed-lifetime impact effect from an existing slam prefab
        /// and registers it for later spawning.
        /// </summary>
        private void CreateEffects()
        {
            // Clones the stock ground-slam prefab under a new name so the loaded asset itself is
            // not edited. The false argument tells PrefabAPI not to register the clone as a
            // network object.
            groundImpactEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/BeetleGuard/BeetleGuardGroundSlam.prefab").WaitForCompletion(), "RobHeavyBootGroundImpact", false);
            // Halves the debris, 3D debris and decal pieces. Each Find path must match the source
            // hierarchy exactly, or Find returns null and the chained call throws during Init.
            groundImpactEffect.transform.Find("ParticleInitial/Debris, 3D").localScale *= 0.5f;
            groundImpactEffect.transform.Find("ParticleInitial/Debris").localScale *= 0.5f;
            groundImpactEffect.transform.Find("ParticleInitial/Decal").localScale *= 0.5f;
            // Switches off the large and small spikes, the flash and the dust by deactivating
            // them, so they stay in the hierarchy but do not render.
            groundImpactEffect.transform.Find("ParticleInitial/Spikes, Large").gameObject.SetActive(false);
            groundImpactEffect.transform.Find("ParticleInitial/Spikes, Small").gameObject.SetActive(false);
            groundImpactEffect.transform.Find("ParticleInitial/Flash").gameObject.SetActive(false);
            groundImpactEffect.transform.Find("ParticleInitial/Dust").gameObject.SetActive(false);
            // Stretches the shader alpha animation to a timeMax of 5, the same value as the
            // DestroyOnTimer duration set below.
            groundImpactEffect.GetComponentInChildren<AnimateShaderAlpha>().timeMax = 5;
            // Screen shake amplitude drops to 30% of the source value.
            groundImpactEffect.GetComponent<ShakeEmitter>().wave.amplitude *= 0.3f;
            // Removes DestroyOnParticleEnd so the instance's lifetime no longer depends on its
            // particles finishing. The timer added next destroys each spawned instance after a
            // fixed 5 seconds instead.
            UnityEngine.Object.Destroy(groundImpactEffect.GetComponent<DestroyOnParticleEnd>());
            groundImpactEffect.AddComponent<DestroyOnTimer>().duration = 5;
            // Runs only after all edits, so RobAssets.AddNewEffectDef receives the trimmed prefab
            // that the hooks later pass to EffectManager.SpawnEffect.
            RobAssets.AddNewEffectDef(groundImpactEffect);
        }

        private void CreateConfig(ConfigFile config)
        {
            // Binds the "Enable SFX" entry under the "Item: HeavyBoot" section with a default of
            // true, and keeps the result in the static field the hooks read.
            enableSFX = SolreFen.Modules.Config.BindAndOptions("Item: HeavyBoot", "Enable SFX", true, "Set to false to disable the step SFX", true);
        }

        //Item Display stuff
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            // Loads the display model, attaches an ItemDisplay and fills its renderer infos from
            // Utils.ItemDisplaySetup. Every rule below points at this same prefab.
            ItemBodyModelPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayHeavyBoot");
            ItemDisplay itemDisp = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisp.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);
            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();
            // Each key is a model or body name. Each ParentedPrefab rule attaches the prefab to
            // the named child transform with the given local position, rotation and scale. Bodies
            // with two feet get one rule per foot, using the same prefab.
            rules.Add("mdlCommandoDualies", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(0f, 0.01142F, 0.14001F),
                    localAngles = new Vector3(90F, 180F, 0F),
                    localScale = new Vector3(0.07975F, 0.07975F, 0.07975F),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(0.01597F, 0.01142F, 0.14002F),
                    localAngles = new Vector3(90F, 180F, 0F),
                    localScale = new Vector3(0.07975F, 0.07975F, 0.07975F),
                },
            });
            rules.Add("mdlHuntress", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(0f, 0.01142F, 0.14001F),
                    localAngles = new Vector3(90F, 180F, 0F),
                    localScale = new Vector3(0.07975F, 0.07975F, 0.07975F),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(0.01597F, 0.01142F, 0.14002F),
                    localAngles = new Vector3(90F, 180F, 0F),
                    localScale = new Vector3(0.07975F, 0.07975F, 0.07975F),
                },
            });
            // This body gets a single rule on Chest instead of foot rules, and its scale is
            // several times larger than the foot entries.
            rules.Add("mdlToolbot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-2.30851F, -0.48211F, -1.31618F),
                    localAngles = new Vector3(30.06449F, 180F, 0F),
                    localScale = new Vector3(0.44979F, 0.44979F, 0.44979F),
                },
            });
            rules.Add("mdlEngi", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(-0.01528F, -0.01791F, 0.13993F),
                    localAngles = new Vector3(87.19126F, 277.8088F, 97.81805F),
                    localScale = new Vector3(0.11452F, 0.09554F, 0.11606F),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(0.04003F, -0.0222F, 0.13996F),
                    localAngles = new Vector3(75.2774F, 88.54637F, 268.497F),
                    localScale = new Vector3(0.11452F, 0.09554F, 0.11606F),
                },
            });
            rules.Add("mdlMage", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(0f, 0.09255F, 0.16649F),
                    localAngles = new Vector3(54.08081F, 0.00001F, 180F),
                    localScale = new Vector3(0.05253F, 0.05253F, 0.05253F),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(0f, 0.09255F, 0.16649F),
                    localAngles = new Vector3(54.08081F, 0.00001F, 180F),
                    localScale = new Vector3(0.05253F, 0.05253F, 0.05253F),
                },
            });
            rules.Add("mdlMerc", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(-0.02869F, 0.10466F, 0.18196F),
                    localAngles = new Vector3(55.62419F, 0.00001F, 188.2215F),
                    localScale = new Vector3(0.07099F, 0.07099F, 0.07099F),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(-0.00206F, 0.10543F, 0.18308F),
                    localAngles = new Vector3(55.6242F, 0F, 182.9099F),
                    localScale = new Vector3(0.07099F, 0.07099F, 0.07099F),
                },
            });
            // Four rules, one per foot child (FootFrontR, FootFrontL, FootBackL and FootBackR),
            // all with identical offsets, rotation and scale.
            rules.Add("mdlTreebot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootFrontR",
                    localPos = new Vector3(0.00005F, 1.65061F, -0.00936F),
                    localAngles = new Vector3(357.1827F, 0.00001F, 180F),
                    localScale = new Vector3(0.07975F, 0.07975F, 0.07975F),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootFrontL",
                    localPos = new Vector3(0.00005F, 1.65061F, -0.00936F),
                    localAngles = new Vector3(357.1827F, 0.00001F, 180F),
                    localScale = new Vector3(0.07975F, 0.07975F, 0.07975F),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootBackL",
                    localPos = new Vector3(0.00005F, 1.65061F, -0.00936F),
                    localAngles = new Vector3(357.1827F, 0.00001F, 180F),
                    localScale = new Vector3(0.07975F, 0.07975F, 0.07975F),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootBackR",
                    localPos = new Vector3(0.00005F, 1.65061F, -0.00936F),
                    localAngles = new Vector3(357.1827F, 0.00001F, 180F),
                    localScale = new Vector3(0.07975F, 0.07975F, 0.07975F),
                },
            });
            rules.Add("mdlLoader", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(0.00000F, 0.16023F, 0.18370F),
                    localAngles = new Vector3(38.49500F, 0.00001F, 180.00000F),
                    localScale = new Vector3(0.08680F, 0.08680F, 0.08680F),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(0.00000F, 0.16023F, 0.18370F),
                    localAngles = new Vector3(38.49500F, 0.00001F, 180.00000F),
                    localScale = new Vector3(0.08680F, 0.08680F, 0.08680F),
                },
            });
            rules.Add("mdlCroco", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(0.04967F, 1.13755F, 0.59806F),
                    localAngles = new Vector3(14.92914F, 356.0523F, 178.9815F),
                    localScale = new Vector3(0.60982F, 0.44298F, 0.70647F),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(0.04967F, 1.13755F, 0.59806F),
                    localAngles = new Vector3(14.89541F, 5.5761F, 181.4376F),
                    localScale = new Vector3(0.60982F, 0.44298F, 0.70647F),
                },
            });
            rules.Add("mdlCaptain", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(0.00000F, 0.23546F, 0.08960F),
                    localAngles = new Vector3(12.97737F, 0.00001F, 180.00000F),
                    localScale = new Vector3(0.07752F, 0.06760F, 0.07975F),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(-0.04239F, 0.19011F, 0.14550F),
                    localAngles = new Vector3(31.61905F, 0.00001F, 192.38050F),
                    localScale = new Vector3(0.07752F, 0.06760F, 0.07975F),
                },
            });
            rules.Add("mdlBandit2", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(0.00001F, 0.11327F, 0.17305F),
                    localAngles = new Vector3(51.89562F, 0.00001F, 180.00000F),
                    localScale = new Vector3(0.08383F, 0.08383F, 0.08383F),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(0.00001F, 0.11736F, 0.17827F),
                    localAngles = new Vector3(51.89562F, 0.00001F, 180.00000F),
                    localScale = new Vector3(0.08383F, 0.08383F, 0.08383F),
                },
            });
            // From here on the keys are body names rather than mdl model names. The rules
            // themselves follow the same two-foot pattern.
            rules.Add("RobDriverBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(0f, 0.12851f, -0.18644f),
                    localAngles = new Vector3(51.72847f, 180f, 180f),
                    localScale = new Vector3(0.0839f, 0.0839f, 0.0839f),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(0f, 0.12851f, -0.18644f),
                    localAngles = new Vector3(51.72847f, 180f, 180f),
                    localScale = new Vector3(0.0839f, 0.0839f, 0.0839f),
                },
            });
            rules.Add("RobRavagerBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(0.01536f, 0.12080f, -0.18833f),
                    localAngles = new Vector3(53.72737f, 180.00000f, 180.00000f),
                    localScale = new Vector3(0.08884f, 0.08884f, 0.08884f),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(0.01536f, 0.12080f, -0.18833f),
                    localAngles = new Vector3(53.72737f, 180.00000f, 180.00000f),
                    localScale = new Vector3(0.08884f, 0.08884f, 0.08884f),
                },
            });
            // Offsets and scales here are on the order of a hundred times those of the other
            // bodies. They match this body's own foot transforms and cannot be copied to others.
            rules.Add("RobHunkBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(-0.46139f, 8.04478f, 19.60025f),
                    localAngles = new Vector3(59.37134f, 329.0509f, 152.7066f),
                    localScale = new Vector3(7.09947f, 7.09947f, 7.83399f),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(-0.64168f, 6.05098f, 20.61267f),
                    localAngles = new Vector3(62.71674f, 349.9005f, 171.0046f),
                    localScale = new Vector3(7.09947f, 7.09947f, 7.83399f),
                },
            });
            rules.Add("RobBelmontBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(0f, 0.12851f, -0.18644f),
                    localAngles = new Vector3(51.72847f, 180f, 180f),
                    localScale = new Vector3(0.0839f, 0.0839f, 0.0839f),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(0f, 0.12851f, -0.18644f),
                    localAngles = new Vector3(51.72847f, 180f, 180f),
                    localScale = new Vector3(0.0839f, 0.0839f, 0.0839f),
                },
            });
            rules.Add("RobDanteBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(0f, 0.12851f, -0.18644f),
                    localAngles = new Vector3(51.72847f, 180f, 180f),
                    localScale = new Vector3(0.0839f, 0.0839f, 0.0839f),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(0f, 0.12851f, -0.18644f),
                    localAngles = new Vector3(51.72847f, 180f, 180f),
                    localScale = new Vector3(0.0839f, 0.0839f, 0.0839f),
                },
            });
            rules.Add("Executioner2Body", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(0.00173f, 0.11367f, 0.16814f),
                    localAngles = new Vector3(49.93196f, 0.91047f, 180.69680f),
                    localScale = new Vector3(0.08026f, 0.08026f, 0.08026f),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(0.00173f, 0.11367f, 0.16814f),
                    localAngles = new Vector3(49.93196f, 0.91047f, 180.69680f),
                    localScale = new Vector3(0.08026f, 0.08026f, 0.08026f),
                },
            });
            rules.Add("NemCommandoBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(0f, 0.56014f, -0.97512f),
                    localAngles = new Vector3(51.33981f, 180f, 180f),
                    localScale = new Vector3(0.35303f, 0.35303f, 0.35303f),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(0f, 0.56014f, -0.97512f),
                    localAngles = new Vector3(51.33981f, 180f, 180f),
                    localScale = new Vector3(0.35303f, 0.35303f, 0.35303f),
                },
            });
            // Three rules: FootR, FootL and a third child named FootB, each with its own rotation.
            rules.Add("ChirrBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(0.04043f, 0.63686f, 0.02816f),
                    localAngles = new Vector3(357.13200f, 86.23405f, 179.39520f),
                    localScale = new Vector3(0.16852f, 0.16852f, 0.16852f),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(-0.02530f, 0.63281f, -0.02968f),
                    localAngles = new Vector3(2.92043f, 259.21040f, 180.24970f),
                    localScale = new Vector3(0.16852f, 0.16852f, 0.16852f),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootB",
                    localPos = new Vector3(-0.02350f, 0.63271f, -0.04534f),
                    localAngles = new Vector3(359.26540f, 358.82250f, 182.83760f),
                    localScale = new Vector3(0.16852f, 0.16852f, 0.16852f),
                },
            });
            rules.Add("NemMercBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootR",
                    localPos = new Vector3(-0.01923f, 0.07719f, -0.22283f),
                    localAngles = new Vector3(58.44336f, 169.34530f, 164.98090f),
                    localScale = new Vector3(0.09195f, 0.09195f, 0.09195f),
                },
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FootL",
                    localPos = new Vector3(-0.01923f, 0.07719f, -0.22283f),
                    localAngles = new Vector3(63.42252f, 166.34370f, 162.35480f),
                    localScale = new Vector3(0.09195f, 0.09195f, 0.09195f),
                },
            });
            // The finished dictionary is returned as built. Nothing here checks that a listed
            // child name exists on the body it targets.
            return rules;
        }

        public override void Hooks()
        {
            // The footstep and FixedUpdate handlers add their behavior and then always call orig.
            // TakeDamage calls orig on every path except the DoT-zone branch.
            On.RoR2.FootstepHandler.Footstep_AnimationEvent += FootstepHandler_Footstep_AnimationEvent;
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            On.EntityStates.BaseCharacterMain.FixedUpdate += BaseCharacterMain_FixedUpdate;
        }

        /// <summary>
        /// On each footstep animation event of a non-flying holder, plays the step sound. The
        /// original footstep logic runs afterwards in every case.
        /// </summary>
        private void FootstepHandler_Footstep_AnimationEvent(On.RoR2.FootstepHandler.orig_Footstep_AnimationEvent orig, FootstepHandler self, AnimationEvent animationEvent)
        {
            // Unity null checks on the handler, its body and the body's inventory skip bodies
            // without them. Flying bodies are skipped even when they hold the item.
            if (self && self.body && self.bodyInventory && !self.body.isFlying)
            {
                if (self.bodyInventory.GetItemCountEffective(instance.ItemDef) > 0)
                {
                    // The sound is layered on top of the normal footstep, since orig still runs
                    // below regardless of this branch.
                    if (enableSFX.Value) Util.PlaySound("sfx_rob_heavyboot_step", self.gameObject);
                }
            }
            orig(self, animationEvent);
        }

        /// <summary>
        /// On the first update in which a holder becomes grounded, plays the landing sound, spawns
        /// the impact effect and fires the stun blast, all before the state's own FixedUpdate runs.
        /// </summary>
        private void BaseCharacterMain_FixedUpdate(On.EntityStates.BaseCharacterMain.orig_FixedUpdate orig, EntityStates.BaseCharacterMain self)
        {
            // States without a character motor skip straight to orig.
            if (self.hasCharacterMotor)
            {
                // True only on the transition from airborne to grounded, so standing on the ground
                // does not re-fire the blast every tick.
                if (self.isGrounded && !self.wasGrounded)
                {
                    // Flying bodies are excluded, as in the footstep hook, and bodies without an
                    // inventory are skipped.
                    if (self.characterBody && self.characterBody.inventory && !self.characterBody.isFlying)
                    {
                        // Uses GetItemCountEffective, while TakeDamage uses GetItemCount. The
                        // count here both gates the effect and sets its radius.
                        int count = self.characterBody.inventory.GetItemCountEffective(instance.ItemDef);
                        // A count of zero means no landing effect at all, and orig runs as usual.
                        if (count > 0)
                        {
                            // One extra meter per extra stack on an 8m base: 1 stack gives 8m, 3
                            // stacks give 10m.
                            float radius = 8 + (count - 1);
                            // The sound and effect run outside the authority check. The effect is
                            // spawned with transmit false, so it is shown locally on whichever
                            // machine runs this update rather than being sent across the network.
                            if (enableSFX.Value) Util.PlaySound("sfx_rob_heavyboot_land", self.gameObject);
                            EffectManager.SpawnEffect(groundImpactEffect, new EffectData { origin = self.transform.position, rotation = Quaternion.identity, scale = 1 }, false);
                            // Only the authoritative side fires the blast, so a landing applies
                            // its stun once rather than once per machine running this state.
                            if (self.isAuthority)
                            {
                                BlastAttack ba = new BlastAttack();
                                ba.radius = radius;
                                ba.procCoefficient = 1f;
                                ba.position = self.transform.position;
                                ba.attacker = self.gameObject;
                                ba.crit = false;
                                // Zero base damage plus NonLethal means the blast acts only
                                // through Stun1s and its upward bonus force. BypassArmor and
                                // BypassBlock keep armor and blocking from stopping it.
                                ba.baseDamage = 0;
                                // With no falloff, every target inside the radius gets the same
                                // effect. LoSType.None below skips the line-of-sight check, so
                                // targets behind cover are also reached.
                                ba.falloffModel = BlastAttack.FalloffModel.None;
                                ba.baseForce = 0f;
                                // Force is 1000 straight up, and baseForce is 0, so there is no
                                // outward push from the blast center.
                                ba.bonusForce = Vector3.up * 1000f;
                                // The team comes from the holder's object, and NeverHitSelf keeps
                                // the holder out of their own blast.
                                ba.teamIndex = TeamComponent.GetObjectTeam(ba.attacker);
                                ba.damageType = DamageType.NonLethal | DamageType.BypassArmor | DamageType.Stun1s | DamageType.BypassBlock;
                                ba.attackerFiltering = AttackerFiltering.NeverHitSelf;
                                ba.losType = BlastAttack.LoSType.None;
                                ba.Fire();
                            }
                        }
                    }
                }
            }
            // The original FixedUpdate runs after the landing logic on every path, whether or not
            // the item triggered.
            orig(self);
        }

        /// <summary>
        /// Applies two behaviors to holders. A hit whose inflictor carries a DoT zone destroys that
        /// inflictor and never reaches health, while fall damage is rejected.
        /// </summary>
        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Only hits that have an inflictor can be DoT zones. Hits without one go to the else
            // branch, which handles fall damage alone.
            if (damageInfo.inflictor)
            {
                CharacterBody body = self.body;
                if (body)
                {
                    if (body.inventory)
                    {
                        // The count only gates this branch. Nothing below scales with stacks, so
                        // the zone blast is 5m with one stack or ten.
                        int itemCount = body.inventory.GetItemCount(instance.ItemDef);
                        if (itemCount > 0)
                        {
                            // GetComponentInChildren checks the inflictor object itself before its
                            // children, so a zone component on the root or on any active child
                            // counts.
                            ProjectileDotZone pdz = damageInfo.inflictor.GetComponentInChildren<ProjectileDotZone>();
                            if (pdz)
                            {
                                // Both destroy calls are issued before the owner and position are
                                // read below. Unity's Object.Destroy defers the actual removal
                                // until the end of the frame.
                                UnityEngine.Object.Destroy(damageInfo.inflictor);
                                NetworkServer.Destroy(damageInfo.inflictor);
                                // Stays null unless the projectile has an owner that carries a
                                // HealthComponent. While it is null, the death event below is
                                // skipped.
                                HealthComponent onKillOwner = null;
                                // The owner comes from ProjectileController. A zone inflictor
                                // without one leaves onKillOwner null, but the blast still fires.
                                ProjectileController pc = damageInfo.inflictor.GetComponent<ProjectileController>();
                                if (pc)
                                {
                                    if (pc.owner)
                                    {
                                        if (pc.owner.GetComponent<HealthComponent>()) onKillOwner = pc.owner.GetComponent<HealthComponent>();
                                    }
                                }
                                if (enableSFX.Value) Util.PlaySound("sfx_rob_heavyboot_land", self.gameObject);
                                // Unlike the landing hook, transmit is true here, so the effect is
                                // sent to other clients instead of being shown only locally.
                                EffectManager.SpawnEffect(groundImpactEffect, new EffectData { origin = self.transform.position, rotation = Quaternion.identity, scale = 1 }, true);
                                // Configured like the landing blast except for its fixed 5m
                                // radius. It has no authority check, so it fires wherever this
                                // TakeDamage runs.
                                BlastAttack ba = new BlastAttack();
                                ba.radius = 5;
                                ba.procCoefficient = 1f;
                                // Centered on the holder, not on the destroyed zone, so the stun
                                // lands on enemies around the holder.
                                ba.position = self.transform.position;
                                ba.attacker = self.gameObject;
                                ba.crit = false;
                                ba.baseDamage = 0;
                                ba.falloffModel = BlastAttack.FalloffModel.None;
                                ba.baseForce = 0f;
                                ba.bonusForce = Vector3.up * 1000f;
                                ba.teamIndex = TeamComponent.GetObjectTeam(ba.attacker);
                                ba.damageType = DamageType.NonLethal | DamageType.BypassArmor | DamageType.Stun1s | DamageType.BypassBlock;
                                ba.attackerFiltering = AttackerFiltering.NeverHitSelf;
                                ba.losType = BlastAttack.LoSType.None;
                                ba.Fire();
                                // The death event uses the holder as attacker and the zone owner's
                                // HealthComponent as victim, so the holder's On-Kill effects
                                // trigger. No damage is applied to the owner by this, and its
                                // health is untouched.
                                if (onKillOwner)
                                {
                                    // A 1-damage Generic hit at the zone's position with an empty
                                    // proc chain. It only feeds the DamageReport and is never
                                    // passed to TakeDamage.
                                    DamageInfo killInfo = new DamageInfo
                                    {
                                        attacker = self.gameObject,
                                        crit = false,
                                        damage = 1,
                                        position = damageInfo.inflictor.transform.position,
                                        procCoefficient = 1,
                                        damageType = DamageType.Generic,
                                        damageColorIndex = DamageColorIndex.Default,
                                        procChainMask = new ProcChainMask()
                                    };
                                    DamageReport dr = new DamageReport(killInfo, onKillOwner, killInfo.damage, 0);
                                    // Raises the global death event directly, without the victim
                                    // actually dying.
                                    GlobalEventManager.instance.OnCharacterDeath(dr);
                                }
                                // Returning here skips orig, so the zone's hit never reaches the
                                // holder's health at all.
                                return;
                            }
                            else
                            {
                                // A holder hit by any other inflictor still has fall damage
                                // rejected here, using the same rule as the no-inflictor branch.
                                if (damageInfo.damageType.damageType.HasFlag(DamageType.FallDamage))
                                {
                                    // Marks the hit rejected and zeroes its damage and proc
                                    // coefficient. orig then receives the modified info at the end
                                    // of the method.
                                    damageInfo.rejected = true;
                                    damageInfo.damage = 0;
                                    damageInfo.procCoefficient = 0;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // No inflictor: only the fall-damage rule applies, with the same three changes as
                // above.
                CharacterBody body = self.body;
                if (body)
                {
                    if (body.inventory)
                    {
                        int itemCount = body.inventory.GetItemCount(instance.ItemDef);
                        if (itemCount > 0)
                        {
                            // HasFlag tests the FallDamage bit, so a hit that combines FallDamage
                            // with other flags is also rejected.
                            if (damageInfo.damageType.damageType.HasFlag(DamageType.FallDamage))
                            {
                                damageInfo.rejected = true;
                                damageInfo.damage = 0;
                                damageInfo.procCoefficient = 0;
                            }
                        }
                    }
                }
            }
            // Every path except the zone-destruction return reaches the original TakeDamage, with
            // damageInfo possibly marked rejected and zeroed.
            orig(self, damageInfo);
        }
    }
}
