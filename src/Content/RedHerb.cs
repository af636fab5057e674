/*
 * Defines a common-tier item that, on every heal flagged nonRegen, multiplies the healed amount by
 * one plus 8% per effective copy in the healed body's inventory and spawns a red-tinted spore
 * effect at the body's core. Init first builds the shared effect prefab, then runs config,
 * language, item creation and hook registration in that order, so the static procEffect is ready
 * before the Heal hook can fire. CreateItemDisplayRules builds the rules that attach a display
 * model to a bone on each listed character. All per-heal work happens inside the hook, which then
 * hands the scaled amount on to the original Heal.
 */
using RoR2;
using R2API;
using RoR2.Projectile;
using UnityEngine;
using SolreFen.Modules;
using SolreFen.Content;
using BepInEx.Configuration;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using static RoR2.MasterCatalog;

namespace SolreFen.Content
{
    public class RedHerb : ItemBase<RedHerb>
    {
        public override string ItemName => "Red Herb";

        public override string ItemInternalName => "RedHerb";

        public override string ItemLangTokenName => "REDHERB";

        public override string ItemPickupDesc => "Slightly boost the strength of healing.";

        /// <summary>
        /// The 8% in this text is plain text; the real factor is the 0.08f in HealthComponent_Heal,
        /// so changing one means changing the other by hand. cIsHealing and cStack are RoR2 text
        /// styles, with the stack note nested inside the healing style.
        /// </summary>
        public override string ItemFullDescription => "<style=cIsHealing>Heal +8%<style=cStack>(+8% per stack)</style></style> more.";

        public override string ItemLore => "";

        public override ItemTier Tier => ItemTier.Tier1;

        public override string CorruptsItem => "";

        /// <summary>
        /// Expression-bodied, so every read calls LoadAsset on the bundle again rather than
        /// returning a stored field.
        /// </summary>
        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlRedHerb");
        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texRedHerbIcon");

        /// <summary>
        /// Display model attached to characters. It is set and given an ItemDisplay in
        /// CreateItemDisplayRules, and every rule there uses this same object as its
        /// followerPrefab.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;
        /// <summary>
        /// Red spore burst spawned for each boosted heal. It is static and stays null until Init
        /// runs, and the Heal hook instantiates it without a null check, so Init must finish
        /// building it before the hook is registered.
        /// </summary>
        public static GameObject procEffect;

        public override void Init(ConfigFile config)
        {
            // Renderers on the pickup model are converted here, before CreateItem is called later
            // in this method.
            RobAssets.ConvertAllRenderersToHopooShader(ItemModel, 10f);
            // WaitForCompletion blocks until the addressable material has loaded. Instantiating a
            // copy means the red tint below changes only this copy, not the shared mushroom spore
            // material.
            Material mushroomSpore = GameObject.Instantiate<Material>(Addressables.LoadAssetAsync<Material>("RoR2/Base/Mushroom/matMushroomSpore.mat").WaitForCompletion());
            mushroomSpore.SetColor("_TintColor", Color.red);
            // Cloned so the edits below never touch the bundle's GreenHerbProcEffect asset. The
            // false argument tells R2API not to register the clone for networking, so spawned
            // copies are plain local objects.
            procEffect = PrefabAPI.InstantiateClone(RobAssets.mainAssetBundle.LoadAsset<GameObject>("GreenHerbProcEffect"), "RobGreenHerbProcEffect", false);
            // Assumes the clone's root object carries a ParticleSystemRenderer. Swapping in the
            // tinted material is what makes the effect red.
            procEffect.GetComponent<ParticleSystemRenderer>().material = mushroomSpore;
            // Added to the prefab so every instantiated copy inherits it and removes itself after
            // 8 seconds; the hook never destroys the copies it spawns.
            procEffect.AddComponent<DestroyOnTimer>().duration = 8f;
            // Shrinks the whole effect to a quarter of its authored size, e.g. a scale of (1, 1,
            // 1) becomes (0.25, 0.25, 0.25).
            procEffect.transform.localScale *= 0.25f;
            // Order matters: Hooks comes last so no heal can reach HealthComponent_Heal before
            // procEffect has been built.
            CreateConfig(config);
            CreateLang();
            CreateItem();
            Hooks();
        }



        private void CreateConfig(ConfigFile config)
        {

        }

        /// <summary>
        /// Returns one ParentedPrefab rule per character, keyed by model name (mdl...) or body name
        /// (...Body). Each rule attaches ItemBodyModelPrefab to the named child transform of that
        /// character's model, using localPos as a position offset, localAngles as Euler rotation in
        /// degrees, and localScale as scale.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            // The loaded bundle asset itself is edited from here on; unlike procEffect, it is not
            // cloned first.
            ItemBodyModelPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayRedHerb");
            RobAssets.ConvertAllRenderersToHopooShader(ItemBodyModelPrefab, 10f);

            // The ItemDisplay component receives renderer info built from the prefab by
            // Utils.ItemDisplaySetup; the false flag is passed through as given.
            var itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);

            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();

            rules.Add("mdlCommandoDualies", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.16537f, 0.00785f, 0.0095f),
                    localAngles = new Vector3(36.43333f, 187.6172f, 168.7276f),
                    localScale = new Vector3(0.10204f, 0.10204f, 0.10204f)
                }
            });
            rules.Add("mdlHuntress", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "ThighR",
                    localPos = new Vector3(-0.11777f, 0.15886f, 0.08133f),
                    localAngles = new Vector3(14.53963f, 70.52999f, 169.2922f),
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
                    localPos = new Vector3(-0.22188f, 0.33967f, -1.40785f),
                    localAngles = new Vector3(32.14161f, 72.97913f, 170.7497f),
                    localScale = new Vector3(0.63697f, 0.63697f, 0.63697f)
                }
            });
            rules.Add("mdlEngi", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "CannonHeadL",
                    localPos = new Vector3(0f, 0.10238f, 0.10749f),
                    localAngles = new Vector3(74.52695f, 180f, 180f),
                    localScale = new Vector3(0.11157f, 0.11157f, 0.11157f)
                }
            });
            rules.Add("mdlMage", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.08007f, 0.29128f, -0.03731f),
                    localAngles = new Vector3(337.3507f, 293.446f, 347.1901f),
                    localScale = new Vector3(0.04496f, 0.04496f, 0.04496f)
                }
            });
            rules.Add("mdlMerc", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "ClavicleL",
                    localPos = new Vector3(-0.07168f, 0.10448f, -0.10009f),
                    localAngles = new Vector3(279.2579f, -3E-05f, 0.568f),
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
                    localPos = new Vector3(-0.05716f, 0.26731f, 0.38952f),
                    localAngles = new Vector3(357.3348f, 227.4197f, 359.8409f),
                    localScale = new Vector3(0.68226f, 0.68226f, 0.68226f)
                }
            });
            rules.Add("mdlLoader", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    // Scale is not uniform here: Y is 0.29487 against 0.20373 on X and Z,
                    // stretching the model by about 45% along its local Y axis.
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "MechHandL",
                    localPos = new Vector3(0f, -0.01255f, 0.02956f),
                    localAngles = new Vector3(0.16855f, 0f, 0f),
                    localScale = new Vector3(0.20373f, 0.29487f, 0.20373f)
                }
            });
            rules.Add("mdlCroco", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "UpperArmL",
                    localPos = new Vector3(-0.80725f, 2.26472f, 0.31656f),
                    localAngles = new Vector3(7.15948f, 199.9649f, 251.0641f),
                    localScale = new Vector3(1.01134f, 1.01134f, 1.01134f)
                }
            });
            rules.Add("mdlCaptain", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "ThighR",
                    localPos = new Vector3(0.08273f, 0.33643f, 0.02572f),
                    localAngles = new Vector3(0.89284f, 272.1765f, 300.2867f),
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
                    localPos = new Vector3(0.11702f, -0.00808f, -0.17253f),
                    localAngles = new Vector3(359.4606f, 255.1041f, 158.1623f),
                    localScale = new Vector3(0.04879f, 0.04879f, 0.04879f)
                }
            });
            // From here on, entries are keyed by body name instead of model name; both forms go
            // into the same dictionary.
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
                    // These offsets and the 7.30642 scale are far larger than those in other
                    // Pelvis rules. Because the values are local to this rig's child transform,
                    // they only fit this body and should not be copied to other entries.
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(14.20281f, -11.28066f, 3.87107f),
                    localAngles = new Vector3(358.0841f, 140.9444f, 175.1545f),
                    localScale = new Vector3(7.30642f, 7.30642f, 7.30642f)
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
            rules.Add("RobDanteBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.13009f, -0.02323f, 0.11719f),
                    localAngles = new Vector3(332.7116f, 275.8087f, 298.6124f),
                    localScale = new Vector3(0.0817f, 0.0817f, 0.0817f)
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
                    localPos = new Vector3(0.06176f, 0.27819f, 0f),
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
            // Every rule in the dictionary points at the same ItemBodyModelPrefab object.
            return rules;
        }

        public override void Hooks()
        {
            // A MonoMod On-hook. Every call to HealthComponent.Heal now goes through
            // HealthComponent_Heal, which must call orig for any healing to happen at all.
            On.RoR2.HealthComponent.Heal += HealthComponent_Heal;
        }

        private float HealthComponent_Heal(On.RoR2.HealthComponent.orig_Heal orig, HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            // Only heals flagged nonRegen are boosted. Heals passed with nonRegen false go to orig
            // untouched and spawn no effect.
            if (nonRegen)
            {
                // Unity objects convert to false once destroyed, so these checks skip a destroyed
                // body or inventory as well as null references.
                if (self && self.body && self.body.inventory)
                {
                    // Counts effective copies of this item's ItemDef. A count of zero or less
                    // leaves the amount unchanged and spawns nothing.
                    int itemCount = self.body.inventory.GetItemCountEffective(instance.ItemDef);
                    if (itemCount > 0)
                    {
                        // Linear stacking with no cap. For example, 1 copy heals 108%; 3 copies
                        // give 1 + 0.24 = 1.24, so a heal of 50 becomes 62; 25 copies give 1 + 2 =
                        // 3, tripling the heal.
                        amount *= 1f + 0.08f * itemCount;
                        // Parented to the HealthComponent's object so the effect follows the
                        // character. A new copy spawns for every boosted heal, and each one
                        // removes itself after 8 seconds through its DestroyOnTimer.
                        GameObject effect = GameObject.Instantiate(procEffect, self.transform);
                        // The world position is set after parenting, which moves the effect from
                        // the object's origin to the body's core point.
                        effect.transform.position = self.body.corePosition;
                    }
                }
            }
            // Always calls orig, with either the scaled or the untouched amount and the same
            // procChainMask and nonRegen, and returns whatever orig returns.
            return orig(self, amount, procChainMask, nonRegen);
        }
    }
}
