/*
 * Restores spent golden apples. At the start of each scene, every player's consumed-apple items
 * are swapped one for one back into GoldenApple items, with one transform notification per unit.
 * Init runs config, language, item and hook setup in a fixed order. The item itself has no tier,
 * an empty description and lore, and a model and icon loaded by name from the shared asset bundle.
 * CreateItemDisplayRules loads one display prefab into the static ItemBodyModelPrefab and builds a
 * table of per-body placements that all reuse that prefab.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;
using UnityEngine;
using static SolreFen.Modules.Utils;

namespace SolreFen.Content
{
    /// <summary>
    /// Item settings are read-only property overrides. NoTier keeps the item out of the tiered drop
    /// pools, so players hold it only when code grants it.
    /// </summary>
    public class GoldenAppleConsumed : ItemBase<GoldenAppleConsumed>
    {
        public override string ItemName => "Golden Apple (Consumed)";
        public override string ItemInternalName => "GoldenAppleConsumed";
        public override string ItemLangTokenName => "GOLDEN_APPLE_CONSUMED";
        public override string ItemPickupDesc => "An apple a day keeps Dr. Death away..";

        public override string ItemFullDescription => "";
        public override string ItemLore => "";
        public override ItemTier Tier => ItemTier.NoTier;

        /// <summary>
        /// These properties are expression-bodied, so each read does a fresh LoadAsset lookup by
        /// name in mainAssetBundle instead of caching the result.
        /// </summary>
        public override GameObject ItemModel => Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlGoldenAppleConsumed");
        public override Sprite ItemIcon => Modules.RobAssets.mainAssetBundle.LoadAsset<Sprite>("texGoldenAppleConsumedIcon");

        /// <summary>
        /// Set by CreateItemDisplayRules and shared as followerPrefab by every display rule, so
        /// editing this prefab changes the apple on all bodies at once.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;

        /// <summary>
        /// An empty string, so the item names no item to corrupt.
        /// </summary>
        public override string CorruptsItem => "";

        /// <summary>
        /// Steps run in the order config, language, item, hooks. The SceneDirector hook is attached
        /// only after CreateItem has run, so the handler can read ItemDef.
        /// </summary>
        public override void Init(ConfigFile config)
        {
            CreateConfig(config);
            CreateLang();
            CreateItem();
            Hooks();
        }

        /// <summary>
        /// Has no body, so the item reads no configuration entries.
        /// </summary>
        private void CreateConfig(ConfigFile config)
        {
            
        }
        
        /// <summary>
        /// Builds the display table. The prefab gets an ItemDisplay whose renderer infos come from
        /// ItemDisplaySetup. Each body name then maps to a one-element rule array that places that
        /// prefab on a named child transform.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            // The static field is assigned here, so it stays null until this method runs.
            ItemBodyModelPrefab = Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayGoldenAppleConsumed");
            var itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = ItemDisplaySetup(ItemBodyModelPrefab, false);
            var rules = new ItemDisplayRuleDict();

            // localPos, localAngles and localScale are in the space of the named child, so
            // changing one entry moves the apple only on that body.
            rules.Add("mdlCommandoDualies",
                new[]
                {
                    new ItemDisplayRule
                    {
                        // ParentedPrefab instantiates followerPrefab as a child of the childName
                        // transform; every rule in this table uses this type.
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "Chest",
                        localPos = new Vector3(0.12378f, 0.47513f, -0.13126f),
                        localAngles = new Vector3(335.2147f, 28.56007f, 322.9463f),
                        localScale = new Vector3(0.09383f, 0.09383f, 0.09383f)
                    }
                });

            // Huntress, Mage, Bandit2 and most of the modded bodies below use Pelvis, so the apple
            // sits at the hip rather than on the chest.
            rules.Add("mdlHuntress",
                new[]
                {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "Pelvis",
                        localPos = new Vector3(-0.13198f, -0.06015f, 0.07731f),
                        localAngles = new Vector3(348.1247f, 183.9512f, 169.1908f),
                        localScale = new Vector3(0.08593f, 0.08593f, 0.08593f)
                    }
                });

            // Values vary widely between bodies, for example scale 0.43225 here against 0.09383 on
            // mdlCommandoDualies. A rule copied to another body needs its own numbers.
            rules.Add("mdlToolbot",
                new[]
                {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "Chest",
                        localPos = new Vector3(-2.00683f, 2.84552f, -1.52223f),
                        localAngles = new Vector3(0f,  352.2848f, 0f),
                        localScale = new Vector3(0.43225f, 0.43225f, 0.43225f)
                    }
                });

            // childName picks the attachment point. Here it is CannonHeadL rather than a torso
            // bone, so the apple follows that part.
            rules.Add("mdlEngi",
                new[]
                {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "CannonHeadL",
                        localPos = new Vector3(0.09522f, 0.31052f, 0.24853f),
                        localAngles = new Vector3(90f, 36.47523f, 0f),
                        localScale = new Vector3(0.06413f, 0.06413f, 0.06413f)
                    }
                });

            rules.Add("mdlMage",
                new[]
                {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "Pelvis",
                        localPos = new Vector3(-0.14269f, -0.07705f, 0.05994f),
                        localAngles = new Vector3(353.0836f, 190.8891f, 180f),
                        localScale = new Vector3(0.05892f, 0.05892f, 0.05892f)
                    }
                });

            rules.Add("mdlMerc",
                new[]
                {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "ClavicleL",
                        localPos = new Vector3(0, 0.17305f, -0.13412f),
                        localAngles = new Vector3(276.5095f, 0f, 0f),
                        localScale = new Vector3(0.06806f, 0.06806f, 0.06806f)
                    }
                });

            rules.Add("mdlTreebot",
                new[]
                {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "FlowerBase",
                        localPos = new Vector3(-0.53153f, 0.12352f, 0.28028f),
                        localAngles = new Vector3(0f, 40.3068f, 0f),
                        localScale = new Vector3(0.14983f, 0.14983f, 0.14983f)
                    }
                });

            rules.Add("mdlLoader",
                new[]
                {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "Chest",
                        localPos = new Vector3(0.15177f, 0.2778f, -0.32351f),
                        localAngles = new Vector3(327.4828f, 185.3851f, 48.80928f),
                        localScale = new Vector3(0.08468f, 0.08468f, 0.08468f)
                    }
                });

            // Attached at Head with scale 1.2937, more than ten times the mdlCommandoDualies
            // scale.
            rules.Add("mdlCroco",
                new[]
                {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "Head",
                        localPos = new Vector3(0, -1.52284f, 1.85544f),
                        localAngles = new Vector3(64.55589f, 180f, 180f),
                        localScale = new Vector3(1.2937f, 1.2937f, 1.2937f)
                    }
                });

            rules.Add("mdlCaptain",
                new[]
                {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "Chest",
                        localPos = new Vector3(0.14199f, 0.39158f, -0.24602f),
                        localAngles = new Vector3(2.68429f, 275.5086f, 334.0983f),
                        localScale = new Vector3(0.11424f, 0.11424f, 0.11424f)
                    }
                });

            rules.Add("mdlBandit2",
                  new[]
                  {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "Pelvis",
                        localPos = new Vector3(0.17341f, -0.00001f, -0.18934f),
                        localAngles = new Vector3(0.00001f, 355.1638f, 180f),
                        localScale = new Vector3(0.07049f, 0.07049f, 0.07049f)
                    }
                  });

            // From here on the keys are body names rather than mdl model names.
            rules.Add("RobDriverBody",
                new[]
                {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "Pelvis",
                        localPos = new Vector3(-0.13405f, 0.0262f, -0.13385f),
                        localAngles = new Vector3(355.7555f, 137.7591f, 193.558f),
                        localScale = new Vector3(0.0655f, 0.0655f, 0.0655f)
                    }
                });

            rules.Add("RobRavagerBody",
                new[]
                {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "Pelvis",
                        localPos = new Vector3(-0.22731f, 0.02031f, -0.14571f),
                        localAngles = new Vector3(4.73584f, 152.6472f, 164.5445f),
                        localScale = new Vector3(0.08236f, 0.08236f, 0.08236f)
                    }
                });

            rules.Add("RobHunkBody",
                new[]
                {
                    new ItemDisplayRule
                    {
                        // Uses the Stomach child and the largest scale in the table, 6.83168.
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "Stomach",
                        localPos = new Vector3(-18.49792f, 14.87638f, -13.15592f),
                        localAngles = new Vector3(0f, 0f, 348.4494f),
                        localScale = new Vector3(6.83168f, 6.83168f, 6.83168f)
                    }
                });

            // RobBelmontBody and RobDanteBody carry identical position, angle and scale values,
            // but they are separate entries. Editing one does not change the other.
            rules.Add("RobBelmontBody",
                new[]
                {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "Pelvis",
                        localPos = new Vector3(-0.06555f, 0.01065f, -0.21775f),
                        localAngles = new Vector3(355.7555f, 137.7591f, 193.558f),
                        localScale = new Vector3(0.0845f, 0.0845f, 0.0845f)
                    }
                });

            rules.Add("RobDanteBody",
                new[]
                {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "Pelvis",
                        localPos = new Vector3(-0.06555f, 0.01065f, -0.21775f),
                        localAngles = new Vector3(355.7555f, 137.7591f, 193.558f),
                        localScale = new Vector3(0.0845f, 0.0845f, 0.0845f)
                    }
                });

            rules.Add("RocketRacBody",
                new[]
                {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "Pelvis",
                        localPos = new Vector3(-0.07834f, -0.08148f, 0.1445f),
                        localAngles = new Vector3(336.0034f, 208.1766f, 164.3669f),
                        localScale = new Vector3(0.07968f, 0.07968f, 0.07968f)
                    }
                });

            rules.Add("Executioner2Body",
                new[]
                {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "Pelvis",
                        localPos = new Vector3(-0.14337f, -0.04779f, -0.13103f),
                        localAngles = new Vector3(346.4568f, 38.64721f, 180f),
                        localScale = new Vector3(0.05453f, 0.05453f, 0.05453f)
                    }
                });

            rules.Add("NemCommandoBody",
                new[]
                {
                    new ItemDisplayRule
                    {
                        // Attached to the SwordChargeEffect child instead of a skeleton bone.
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "SwordChargeEffect",
                        localPos = new Vector3(-0.53533f, 5.03044f, 0.13166f),
                        localAngles = new Vector3(0f, 244.5352f, 0f),
                        localScale = new Vector3(0.41003f, 0.41003f, 0.41003f)
                    }
                });

            // Also uses Head, like mdlCroco, but with a scale of 0.24239.
            rules.Add("ChirrBody",
                new[]
                {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "Head",
                        localPos = new Vector3(0f, 0.28522f, 0.43569f),
                        localAngles = new Vector3(77.96349f, 0f, 0f),
                        localScale = new Vector3(0.24239f, 0.24239f, 0.24239f)
                    }
                });

            rules.Add("NemMercBody",
                new[]
                {
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = ItemBodyModelPrefab,
                        childName = "Pelvis",
                        localPos = new Vector3(0.25568f, 0.06121f, 0.01799f),
                        localAngles = new Vector3(343.6226f, 180f, 180f),
                        localScale = new Vector3(0.06146f, 0.06146f, 0.06146f)
                    }
                });
            // Bodies absent from the returned table get no display rule for this item.
            return rules;
        }

        /// <summary>
        /// Attaches the handler to SceneDirector.Start, so it runs each time a scene director
        /// starts.
        /// </summary>
        public override void Hooks()
        {
            On.RoR2.SceneDirector.Start += SceneDirector_Start;
        }

        /// <summary>
        /// Example: a player holding 3 consumed apples loops 3 times. Each pass removes 1 consumed
        /// apple, gives 1 GoldenApple and sends one notification. The player ends with 0 consumed,
        /// 3 more golden apples and 3 notifications.
        /// </summary>
        private void SceneDirector_Start(On.RoR2.SceneDirector.orig_Start orig, SceneDirector self)
        {
            // Walks every player controller in the static instances list; players without a master
            // or inventory are skipped.
            foreach (var instance in PlayerCharacterMasterController.instances)
            {
                if (instance != null)
                {
                    // Unity's bool conversion also rejects destroyed master or inventory objects,
                    // not only null references.
                    if (instance.master && instance.master.inventory)
                    {
                        // The count is read once before the loop, so removals inside the loop do
                        // not change the number of passes.
                        var itemCount = instance.master.inventory.GetItemCountPermanent(ItemDef);
                        if (itemCount > 0)
                        {
                            // Converts one unit per pass so that each apple gets its own
                            // notification.
                            for (int i = 0; i < itemCount; i++)
                            {
                                instance.master.inventory.RemoveItemPermanent(ItemDef, 1);
                                instance.master.inventory.GiveItemPermanent(GoldenApple.instance.ItemDef, 1);
                                // Shows a transform popup from this item to GoldenApple, reusing
                                // the RegeneratingScrapRegen transformation style.
                                CharacterMasterNotificationQueue.SendTransformNotification(instance.master, ItemDef.itemIndex, GoldenApple.instance.ItemDef.itemIndex, CharacterMasterNotificationQueue.TransformationType.RegeneratingScrapRegen);
                            }
                        }
                    }
                }
            }
            // The original Start runs only after all player inventories have been converted.
            orig(self);
        }
    }
}
