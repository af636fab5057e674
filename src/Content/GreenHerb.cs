/*
 * Adds a common-tier item that heals anyone who carries it for part of the damage they deal. Init
 * prepares the spore burst effect first, then runs the config, language, item registration and
 * hook steps in that order. CreateItemDisplayRules loads one shared display prefab, stores it in a
 * static field and places that same prefab on each supported body. The TakeDamage hook lets the
 * original damage run, then finds the attacker's stack count and heals them for one percent per
 * stack of the damage amount.
 */
using BepInEx.Configuration;
using R2API;
using SolreFen.Modules;
using RoR2;
using RoR2.ContentManagement;
using System;
using SolreFen.Components;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace SolreFen.Content
{
    /// <summary>
    /// The hook reads the item definition through instance, which comes from
    /// ItemBase&lt;GreenHerb&gt; rather than from this class, so it only works once the base has
    /// set up that singleton and its ItemDef.
    /// </summary>
    public class GreenHerb : ItemBase<GreenHerb>
    {
        /// <summary>
        /// Every display rule below uses this one prefab as its followerPrefab. Each call to
        /// CreateItemDisplayRules overwrites it.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;
        /// <summary>
        /// Built once in Init as a clone with the spore material, an eight-second self-destruct
        /// timer and a sound that plays whenever an instance wakes.
        /// </summary>
        public static GameObject procEffect;

        public override String ItemName => "Green Herb";

        public override String ItemInternalName => "GreenHerb";

        public override String ItemLangTokenName => "GREENHERB";

        public override String ItemPickupDesc => "Heal for a percentage of the damage you deal.";

        /// <summary>
        /// The percentages here must match the factor 0.01f * itemCount in the hook. For example,
        /// three stacks give 1% + 1% + 1% = 3%, the same as 0.01 * 3.
        /// </summary>
        public override String ItemFullDescription => "<style=cIsHealing>Heal</style> for <style=cIsHealing>1%<style=cStack>(+1% per stack)</style></style> of the <style=cIsDamage>damage</style> you deal.";

        public override String ItemLore => "";

        public override ItemTier Tier => ItemTier.Tier1;

        public override String CorruptsItem => "";

        /// <summary>
        /// As an expression-bodied property, this calls LoadAsset every time ItemModel is read
        /// rather than caching a field.
        /// </summary>
        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlGreenHerb");

        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texGreenHerbIcon");

        public override void Init(ConfigFile config)
        {
            // Converts the renderers on the model asset before the item is registered, so the
            // pickup is set up with the converted materials.
            RobAssets.ConvertAllRenderersToHopooShader(ItemModel, 10f);

            // WaitForCompletion blocks until the game's spore material is loaded. Instantiate then
            // makes a copy, so assigning it to the effect leaves the shared base material
            // untouched.
            Material sporeMat = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Mushroom/matMushroomSpore.mat").WaitForCompletion());

            // The false argument is passed for the clone's network registration. The effect is
            // built from the bundle prefab under its own name, so the bundle asset itself is not
            // changed.
            procEffect = PrefabAPI.InstantiateClone(RobAssets.mainAssetBundle.LoadAsset<GameObject>("GreenHerbProcEffect"), "RobGreenHerbProcEffect", false);
            // The root of the bundle prefab must carry a ParticleSystemRenderer. Otherwise
            // GetComponent returns null and this assignment throws, stopping the rest of Init.
            procEffect.GetComponent<ParticleSystemRenderer>().material = sporeMat;
            // Each spawned burst removes itself 8 seconds after it is created, so repeated procs
            // don't pile up objects.
            procEffect.AddComponent<DestroyOnTimer>().duration = 8f;
            // Shrinks the clone to 40% of the prefab's scale. For example, a scale of (1, 1, 1)
            // becomes (0.4, 0.4, 0.4).
            procEffect.transform.localScale *= 0.4f;
            // The sound is tied to Awake, so every instance of the effect plays it once when
            // spawned, with no separate audio call needed.
            procEffect.AddComponent<PlaySoundOnAwake>().soundString = "sfx_rob_herb_proc";

            // Hooks comes last, but the hook only reads instance.ItemDef when damage is dealt, so
            // the item definition just needs to exist by then.
            CreateConfig(config);
            CreateLang();
            CreateItem();
            Hooks();
        }

        private void CreateConfig(ConfigFile config)
        {

        }

        protected override void CreateCraftableDef()
        {
        }

        /// <summary>
        /// Builds the placement table for the worn model. It loads the display prefab, converts its
        /// shaders, attaches an ItemDisplay with its renderer info, then adds one ParentedPrefab
        /// rule for each body.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            ItemBodyModelPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayGreenHerb");
            RobAssets.ConvertAllRenderersToHopooShader(ItemBodyModelPrefab, 10f);

            // This adds the component to the loaded prefab asset itself, so calling this method
            // twice would leave that asset with two ItemDisplay components.
            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);

            // The dictionary starts with an empty default rule array, so only the bodies added
            // below get a placement.
            ItemDisplayRuleDict rules = new ItemDisplayRuleDict(Array.Empty<ItemDisplayRule>());
            // childName must match a child name on that body's model exactly. localPos,
            // localAngles and localScale are measured relative to that child, which makes every
            // number specific to one rig.
            rules.Add("mdlCommandoDualies", new[]
            {
                new ItemDisplayRule
                {
                    childName = "Pelvis",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(-0.13972f, 0.00171f, 0.05482f),
                    localAngles = new Vector3(36.43336f, 187.6172f, 188.3196f),
                    localScale = new Vector3(0.10204f, 0.10204f, 0.10204f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("mdlHuntress", new[]
            {
                new ItemDisplayRule
                {
                    childName = "ThighR",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(-0.10657f, 0.14861f, 0.03406f),
                    localAngles = new Vector3(10.88992f, 117.4438f, 183.4793f),
                    localScale = new Vector3(0.05912f, 0.05912f, 0.05912f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("mdlToolbot", new[]
            {
                new ItemDisplayRule
                {
                    childName = "Hip",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(-0.59383f, 0.38539f, 1.48411f),
                    localAngles = new Vector3(354.2642f, 351.2072f, 147.1327f),
                    localScale = new Vector3(0.63697f, 0.63697f, 0.63697f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("mdlEngi", new[]
            {
                new ItemDisplayRule
                {
                    childName = "CannonHeadR",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(0f, 0.10238f, 0.10749f),
                    localAngles = new Vector3(74.52695f, 180f, 180f),
                    localScale = new Vector3(0.11157f, 0.11157f, 0.11157f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("mdlMage", new[]
            {
                new ItemDisplayRule
                {
                    childName = "Chest",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(-0.08007f, 0.29128f, -0.03731f),
                    localAngles = new Vector3(17.90203f, 335.5591f, 25.53785f),
                    localScale = new Vector3(0.04496f, 0.04496f, 0.04496f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("mdlMerc", new[]
            {
                new ItemDisplayRule
                {
                    childName = "ClavicleR",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(0.07168f, 0.10448f, -0.10009f),
                    localAngles = new Vector3(279.2579f, 0.00001f, 332.1362f),
                    localScale = new Vector3(0.07689f, 0.07689f, 0.07689f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("mdlTreebot", new[]
            {
                new ItemDisplayRule
                {
                    childName = "FlowerBase",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(-0.29636f, 0.47273f, -0.03587f),
                    localAngles = new Vector3(344.1147f, 51.27088f, 355.8254f),
                    localScale = new Vector3(0.68226f, 0.68226f, 0.68226f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            // This is the only entry with a non-uniform scale: y is 0.29487 while x and z are
            // 0.20373, which stretches the herb along its local y axis.
            rules.Add("mdlLoader", new[]
            {
                new ItemDisplayRule
                {
                    childName = "MechHandR",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(0f, -0.01255f, 0.02956f),
                    localAngles = new Vector3(0.16855f, 0f, 0f),
                    localScale = new Vector3(0.20373f, 0.29487f, 0.20373f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("mdlCroco", new[]
            {
                new ItemDisplayRule
                {
                    childName = "UpperArmR",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(0.80725f, 2.26472f, 0.31656f),
                    localAngles = new Vector3(10.6713f, 329.1888f, 287.2493f),
                    localScale = new Vector3(1.01134f, 1.01134f, 1.01134f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("mdlCaptain", new[]
            {
                new ItemDisplayRule
                {
                    childName = "ThighL",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(0.08273f, 0.33643f, 0.02572f),
                    localAngles = new Vector3(332.3598f, 337.3707f, 282.9324f),
                    localScale = new Vector3(0.11047f, 0.11047f, 0.11047f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("mdlBandit2", new[]
            {
                new ItemDisplayRule
                {
                    childName = "Pelvis",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(0.08643f, -0.00976f, -0.17556f),
                    localAngles = new Vector3(312.4219f, 177.7703f, 175.3371f),
                    localScale = new Vector3(0.04879f, 0.04879f, 0.04879f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });

            // From here on the keys follow a body-name pattern rather than the mdl model names
            // used above, and each key string must match what the game looks up for that body.
            rules.Add("RobDriverBody", new[]
            {
                new ItemDisplayRule
                {
                    childName = "Pelvis",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(0.18012f, 0.05259f, -0.03364f),
                    localAngles = new Vector3(359.1773f, 191.7485f, 106.2844f),
                    localScale = new Vector3(0.04879f, 0.04879f, 0.04879f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("RobRavagerBody", new[]
            {
                new ItemDisplayRule
                {
                    childName = "Sword",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(0.00001f, -0.15967f, -0.04171f),
                    localAngles = new Vector3(282.4446f, 336.3754f, 21.10846f),
                    localScale = new Vector3(0.04879f, 0.04879f, 0.04879f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("RobHunkBody", new[]
            {
                new ItemDisplayRule
                {
                    // These numbers are about two orders of magnitude larger than the other Pelvis
                    // entries (scale 7.30642 against about 0.05). Values tuned for one rig can't
                    // be copied to another.
                    childName = "Pelvis",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(11.07623f, -10.39215f, 5.90215f),
                    localAngles = new Vector3(339.6903f, 32.72413f, 184.4903f),
                    localScale = new Vector3(7.30642f, 7.30642f, 7.30642f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("RobBelmontBody", new[]
            {
                new ItemDisplayRule
                {
                    childName = "Pelvis",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(0.23021f, -0.07659f, -0.0993f),
                    localAngles = new Vector3(359.1773f, 191.7485f, 124.6783f),
                    localScale = new Vector3(0.06185f, 0.06185f, 0.06185f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("RobDanteBody", new[]
            {
                new ItemDisplayRule
                {
                    childName = "Chest",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(0.13679f, 0.01453f, 0.09589f),
                    localAngles = new Vector3(300.6f, 162.5281f, 33.27406f),
                    localScale = new Vector3(0.0817f, 0.0817f, 0.0817f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("RocketRacBody", new[]
            {
                new ItemDisplayRule
                {
                    childName = "Muzzle",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(0.22959f, -0.01084f, -0.10252f),
                    localAngles = new Vector3(7.26587f, 181.5724f, 90.93324f),
                    localScale = new Vector3(0.06185f, 0.06185f, 0.06185f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("Executioner2Body", new[]
            {
                new ItemDisplayRule
                {
                    childName = "Gun",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(0.06176f, 0.27819f, 0f),
                    localAngles = new Vector3(0f, 0f, 49.03857f),
                    localScale = new Vector3(0.06952f, 0.06952f, 0.06952f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("NemCommandoBody", new[]
            {
                new ItemDisplayRule
                {
                    childName = "Chest",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(0f, 1.81438f, -1.01009f),
                    localAngles = new Vector3(332.5974f, 0f, 0f),
                    localScale = new Vector3(0.41388f, 0.41388f, 0.41388f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("ChirrBody", new[]
            {
                new ItemDisplayRule
                {
                    childName = "Chest",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(0.10636f, 0.6198f, 0.36443f),
                    localAngles = new Vector3(3.05622f, 142.962f, 70.08968f),
                    localScale = new Vector3(0.25959f, 0.25959f, 0.25959f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });
            rules.Add("NemMercBody", new[]
            {
                new ItemDisplayRule
                {
                    childName = "Pelvis",
                    followerPrefab = ItemBodyModelPrefab,
                    localPos = new Vector3(-0.18609f, 0.06135f, -0.06585f),
                    localAngles = new Vector3(15.82456f, 180f, 209.9806f),
                    localScale = new Vector3(0.05858f, 0.05858f, 0.05858f),
                    ruleType = ItemDisplayRuleType.ParentedPrefab
                }
            });


            // The caller receives the full table of 21 bodies.
            return rules;
        }

        public override void Hooks()
        {
            // Each call subscribes the handler once more, so running Hooks twice would run the
            // heal twice per hit and double it.
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
        }

        /// <summary>
        /// Wraps the game's damage handling. The heal is computed from the damageInfo after the
        /// original method has run.
        /// </summary>
        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Calling orig first applies the damage before any healing, and the heal below cannot
            // stop or alter that hit.
            orig(self, damageInfo);

            // Unity's bool conversion treats a destroyed attacker object as false, so damage from
            // missing or destroyed sources is skipped.
            if (damageInfo.attacker)
            {
                CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();

                if (attackerBody)
                {
                    // Attackers with no inventory or no master are skipped, which leaves out any
                    // body that cannot hold items this way.
                    if (attackerBody.inventory && attackerBody.master)
                    {
                        int itemCount = attackerBody.inventory.GetItemCount(instance.ItemDef);

                        // With zero stacks nothing happens, so this hook costs nothing extra
                        // beyond the lookups for anyone without the item.
                        if (itemCount > 0 )
                        {
                            // Zero or negative damage produces no heal, which also keeps the
                            // amount passed to Heal from being negative.
                            if (damageInfo.damage > 0f)
                            {
                                // The heal scales linearly with stacks and damage. For example,
                                // four stacks and a 250-damage hit give 0.01 * 4 * 250 = 10
                                // health.
                                attackerBody.healthComponent.Heal(0.01f * itemCount * damageInfo.damage, default, true);
                            }
                        }
                    }
                }
            }
        }
    }
}
