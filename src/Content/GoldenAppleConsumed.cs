/*
 * Defines the spent form of the golden apple, which has no tier and adds no behaviour to a body,
 * and turns it back into a fresh apple at the start of each stage. Init sets up config, language,
 * the item and its hook in that order. The hook on SceneDirector.Start goes through every player's
 * inventory before the director itself starts, swapping each permanent consumed copy for one
 * GoldenApple item and queuing a transform notification for each swap. CreateItemDisplayRules
 * loads one display prefab into a static field and gives every listed character model its own
 * placement for it.
 */
using SolreFen.Modules;
using R2API;
using RoR2;
using UnityEngine;
using BepInEx.Configuration;

namespace SolreFen.Content
{
    public class GoldenAppleConsumed : ItemBase<GoldenAppleConsumed>
    {
        /// <summary>
        /// Assigned only in CreateItemDisplayRules and used as the followerPrefab by every rule
        /// there, so it is null until that method has run.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;

        public override string ItemName => "Golden Apple (Consumed)";
        public override string ItemInternalName => "GoldenAppleConsumed";
        public override string ItemLangTokenName => "GOLDEN_APPLE_CONSUMED";
        public override string ItemPickupDesc => "An apple a day keeps Dr. Death away..";
        public override string ItemFullDescription => "";
        public override string ItemLore => "";
        public override ItemTier Tier => ItemTier.NoTier;
        public override string CorruptsItem => "";
        /// <summary>
        /// An expression-bodied property, so each read calls LoadAsset again instead of returning a
        /// cached object.
        /// </summary>
        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlGoldenAppleConsumed");
        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texGoldenAppleConsumedIcon");

        /// <summary>
        /// Hooks is called last, so the stage-start swap is only attached once the item has been
        /// created.
        /// </summary>
        public override void Init(ConfigFile config)
        {
            CreateConfig(config);
            CreateLang();
            CreateItem();
            Hooks();
        }
        private void CreateConfig(ConfigFile config)
        {}

        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            ItemBodyModelPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayGoldenAppleConsumed");
            // The ItemDisplay component is added to the loaded prefab itself, so every display
            // spawned from it carries the renderer setup that comes from Utils.ItemDisplaySetup.
            var itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);
            // Keys mix model names such as mdlCommandoDualies with body names such as
            // RobDriverBody, and each key gets exactly one parented rule.
            var rules =  new ItemDisplayRuleDict();

			rules.Add("mdlCommandoDualies", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					// ParentedPrefab attaches a copy of the prefab to the child transform named by
					// childName. The position, angles and scale are local to that child, so their
					// sizes depend on each rig's own scale.
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",
					localPos = new Vector3(0.12378F, 0.47513F, -0.13126F),
					localAngles = new Vector3(335.2147F, 28.56007F, 322.9463F),
					localScale = new Vector3(0.09383F, 0.09383F, 0.09383F)
				}
			});
			rules.Add("mdlHuntress", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Pelvis",
					localPos = new Vector3(-0.13198F, -0.06015F, 0.07731F),
					localAngles = new Vector3(348.1247F, 183.9512F, 169.1908F),
					localScale = new Vector3(0.08593F, 0.08593F, 0.08593F)
				}
			});
			rules.Add("mdlToolbot", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",
					localPos = new Vector3(-2.00683F, 2.84552F, -1.52223F),
					localAngles = new Vector3(0F, 352.2848F, 0F),
					localScale = new Vector3(0.43225F, 0.43225F, 0.43225F)
				}
			});
			rules.Add("mdlEngi", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "CannonHeadL",
					localPos = new Vector3(0.09522F, 0.31052F, 0.24853F),
					localAngles = new Vector3(90F, 36.47523F, 0F),
					localScale = new Vector3(0.06413F, 0.06413F, 0.06413F)
				}
			});
			rules.Add("mdlMage", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Pelvis",
					localPos = new Vector3(-0.14269F, -0.07705F, 0.05994F),
					localAngles = new Vector3(353.0836F, 190.8891F, 180F),
					localScale = new Vector3(0.05892F, 0.05892F, 0.05892F)
				}
			});
			rules.Add("mdlMerc", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "ClavicleL",
					localPos = new Vector3(0F, 0.17305F, -0.13412F),
					localAngles = new Vector3(276.5095F, 0F, 0F),
					localScale = new Vector3(0.06806F, 0.06806F, 0.06806F)
				}
			});
			rules.Add("mdlTreebot", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "FlowerBase",
					localPos = new Vector3(-0.53153F, 0.12352F, 0.28028F),
					localAngles = new Vector3(0F, 40.3068F, 0F),
					localScale = new Vector3(0.14983F, 0.14983F, 0.14983F)
				}
			});
			rules.Add("mdlLoader", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",
					localPos = new Vector3(0.15177F, 0.2778F, -0.32351F),
					localAngles = new Vector3(327.4828F, 185.3851F, 48.80928F),
					localScale = new Vector3(0.08468F, 0.08468F, 0.08468F)
				}
			});
			// This rig needs a scale near 1.29, far larger than the roughly 0.06 to 0.09 used for
			// the humanoid pelvis and chest slots.
			rules.Add("mdlCroco", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Head",
					localPos = new Vector3(0F, -1.52284F, 1.85544F),
					localAngles = new Vector3(64.55589F, 180F, 180F),
					localScale = new Vector3(1.2937F, 1.2937F, 1.2937F)
				}
			});
			rules.Add("mdlCaptain", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",
					localPos = new Vector3(0.14199F, 0.39158F, -0.24602F),
					localAngles = new Vector3(2.68429F, 275.5086F, 334.0983F),
					localScale = new Vector3(0.11424F, 0.11424F, 0.11424F)
				}
			});
			rules.Add("mdlBandit2", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Pelvis",
					localPos = new Vector3(0.17341F, -0.00001F, -0.18934F),
					localAngles = new Vector3(0.00001F, 355.1638F, 180F),
					localScale = new Vector3(0.07049F, 0.07049F, 0.07049F)
				}
			});
			// RobDriverBody, RobBelmontBody and RobDanteBody share the same pelvis angles. Only
			// Belmont and Dante also share position and scale.
			rules.Add("RobDriverBody", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Pelvis",
					localPos = new Vector3(-0.13405F, 0.02620F, -0.13385F),
					localAngles = new Vector3(355.75550F, 137.75910F, 193.55800F),
					localScale = new Vector3(0.06550F, 0.06550F, 0.06550F)
				}
			});
			rules.Add("RobRavagerBody", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Pelvis",
					localPos = new Vector3(-0.22731F, 0.02031F, -0.14571F),
					localAngles = new Vector3(4.73584F, 152.6472F, 164.5445F),
					localScale = new Vector3(0.08236F, 0.08236F, 0.08236F)
				}
			});
			rules.Add("RobHunkBody", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					// The Stomach child here takes a scale above 6 and offsets in the tens, which
					// shows how strongly local units differ between rigs.
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Stomach",
					localPos = new Vector3(-18.49792F, 14.87638F, -13.15592F),
					localAngles = new Vector3(0F, 0F, 348.4494F),
					localScale = new Vector3(6.83168F, 6.83168F, 6.83168F)
				}
			});
			rules.Add("RobBelmontBody", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Pelvis",
					localPos = new Vector3(-0.06555F, 0.01065F, -0.21775F),
					localAngles = new Vector3(355.75550F, 137.75910F, 193.55800F),
					localScale = new Vector3(0.08450F, 0.08450F, 0.08450F)
				}
			});
			rules.Add("RobDanteBody", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Pelvis",
					localPos = new Vector3(-0.06555F, 0.01065F, -0.21775F),
					localAngles = new Vector3(355.75550F, 137.75910F, 193.55800F),
					localScale = new Vector3(0.08450F, 0.08450F, 0.08450F)
				}
			});
			rules.Add("RocketRacBody", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Pelvis",
					localPos = new Vector3(-0.07834F, -0.08148F, 0.14450F),
					localAngles = new Vector3(336.0034F, 208.1766F, 164.3669F),
					localScale = new Vector3(0.07968F, 0.07968F, 0.07968F)
				}
			});
			rules.Add("Executioner2Body", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Pelvis",
					localPos = new Vector3(-0.14337F, -0.04779F, -0.13103F),
					localAngles = new Vector3(346.4568F, 38.64721F, 180F),
					localScale = new Vector3(0.05453F, 0.05453F, 0.05453F)
				}
			});
			// NemCommandoBody attaches the apple to the child named SwordChargeEffect rather than
			// to a body part name like the other entries.
			rules.Add("NemCommandoBody", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "SwordChargeEffect",
					localPos = new Vector3(-0.53533F, 5.03044F, 0.13166F),
					localAngles = new Vector3(0F, 244.5352F, 0F),
					localScale = new Vector3(0.41003F, 0.41003F, 0.41003F)
				}
			});
			rules.Add("ChirrBody", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Head",
					localPos = new Vector3(0F, 0.28522F, 0.43569F),
					localAngles = new Vector3(77.96349F, 0F, 0F),
					localScale = new Vector3(0.24239F, 0.24239F, 0.24239F)
				}
			});
			rules.Add("NemMercBody", new ItemDisplayRule[]
			{
				new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Pelvis",
					localPos = new Vector3(0.25568F, 0.06121F, 0.01799F),
					localAngles = new Vector3(343.6226F, 180F, 180F),
					localScale = new Vector3(0.06146F, 0.06146F, 0.06146F)
				}
			});
            // Every rule above points at the same ItemBodyModelPrefab, so changing that prefab
            // changes the apple on every character.
            return rules;
        }

        public override void Hooks()
        {
            // The swap runs every time any SceneDirector starts, which means once per stage load.
            On.RoR2.SceneDirector.Start += SceneDirector_Start;
        }

        /// <summary>
        /// The swap happens before orig(self), so inventories already hold fresh apples when the
        /// scene director's own Start runs.
        /// </summary>
        private void SceneDirector_Start(On.RoR2.SceneDirector.orig_Start orig, RoR2.SceneDirector self)
        {
            foreach (PlayerCharacterMasterController controller in PlayerCharacterMasterController.instances) {
                if (controller == null) continue;
                // Players without a master or inventory are skipped, so a controller with no body
                // yet doesn't stop the loop for the other players.
                if (!controller.master || !controller.master.inventory) continue;
                // Only permanent copies are counted and removed, and instance is this item's
                // shared singleton.
                int consumedCount = controller.master.inventory.GetItemCountPermanent(instance.ItemDef);
                if (consumedCount <= 0) continue;
                // One copy is swapped per pass. For example, 3 consumed apples give three passes,
                // which leave 0 consumed, add 3 GoldenApple items and send three notifications.
                for (int i = 0; i < consumedCount; i++) {
                    controller.master.inventory.RemoveItemPermanent(instance.ItemDef, 1);
                    controller.master.inventory.GiveItemPermanent(GoldenApple.instance.ItemDef, 1);
                    // The notification reuses the regenerating scrap transformation type, so
                    // players see the consumed-to-fresh change as a transform.
                    CharacterMasterNotificationQueue.SendTransformNotification(controller.master, instance.ItemDef.itemIndex, GoldenApple.instance.ItemDef.itemIndex, CharacterMasterNotificationQueue.TransformationType.RegeneratingScrapRegen);
                }
            }
            orig(self);
        }

        /// <summary>
        /// Holding consumed apples gives a body nothing per stack, because the item only matters
        /// when the stage-start hook swaps it.
        /// </summary>
        public override void AddBehavior(ref CharacterBody body, int stack)
        {
        }
    }
}
