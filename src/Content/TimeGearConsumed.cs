/*
 * Defines the drained time gear item and restores it at each stage. TimeGearEffect.BOOM swaps a
 * body's time gears for this item. A hook on SceneDirector.Start swaps every player's drained
 * gears back to time gears, with a transform notification, before the stage's director starts.
 * Init sets up language, then the item, then that hook. The display rules attach one shared prefab
 * to the chest or a limb of each listed model, each with its own position, angles and uniform
 * scale.
 */
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using R2API;
using BepInEx.Configuration;
using SolreFen.Modules;

namespace SolreFen.Content
{
    public class TimeGearConsumed : ItemBase<TimeGearConsumed>
    {
        /// <summary>
        /// Assigned in CreateItemDisplayRules and used as the followerPrefab of every rule there.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;

        public override string ItemName => "Time Gear (Drained)";

        public override string ItemInternalName => "TimeGearConsumed";

        public override string ItemLangTokenName => "TIME_GEAR_CONSUMED";

        public override string ItemPickupDesc => "It's out of energy..";

        public override string ItemFullDescription => "";

        public override string ItemLore => "";

        /// <summary>
        /// This item has no rarity tier; it is gained through the swap in TimeGearEffect.BOOM.
        /// </summary>
        public override ItemTier Tier => ItemTier.NoTier;

        public override string CorruptsItem => "";

        /// <summary>
        /// ItemModel and ItemIcon load their asset from the bundle again on every read; neither
        /// property stores the result.
        /// </summary>
        public override GameObject ItemModel => SolreFen.Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlTimeGearConsumed");

        public override Sprite ItemIcon => SolreFen.Modules.RobAssets.mainAssetBundle.LoadAsset<Sprite>("texTimeGearConsumedIcon");

        /// <summary>
        /// Runs config, language, item creation and hook registration in sequence. The hook handler
        /// reads TimeGearConsumed.instance.ItemDef and TimeGear.instance.ItemDef each time a stage
        /// starts.
        /// </summary>
        public override void Init(ConfigFile config)
        {
            CreateConfig(config);
            CreateLang();
            CreateItem();
            Hooks();
        }

        /// <summary>
        /// Takes the config file but reads no settings from it.
        /// </summary>
        private void CreateConfig(ConfigFile config)
        {

        }

        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            // Loads the display prefab and adds an ItemDisplay whose renderer infos come from
            // Modules.Utils.ItemDisplaySetup; every rule below reuses this one prefab.
            ItemBodyModelPrefab = SolreFen.Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayTimeGearConsumed");

            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Modules.Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);

            // Starts with an empty rule array; each Add below registers one rule array under a
            // model or body name, used as the key exactly as written.
            ItemDisplayRuleDict rules = new ItemDisplayRuleDict(new ItemDisplayRule[0]);

            // Every rule is ParentedPrefab: the prefab is attached to the named child transform of
            // the model, then offset by localPos, rotated by localAngles in degrees and scaled
            // evenly by localScale.
            rules.Add("mdlCommandoDualies", new RoR2.ItemDisplayRule[]
               {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(-0F, 0.36284F, -0.19364F),
                            localAngles = new Vector3(0F, 90F, 27.90765F),
                            localScale = new Vector3(0.03405F, 0.03405F, 0.03405F)
                        }
               });
            // Sits on the chest like Commando's, but tilted about the X axis (about 341 degrees)
            // instead of Z.
            rules.Add("mdlHuntress", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(0.02887F, 0.02978F, -0.12968F),
                            localAngles = new Vector3(340.7566F, 90F, 0F),
                            localScale = new Vector3(0.03424F, 0.03424F, 0.03424F)
                        }
                       });
            // The scale is about eight times Commando's (0.26641 against 0.03405), and the offsets
            // grow with it.
            rules.Add("mdlToolbot", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(0F, 0.97002F, -2.39463F),
                            localAngles = new Vector3(0F, 90F, 341.9506F),
                            localScale = new Vector3(0.26641F, 0.26641F, 0.26641F)
                        }
                       });
            // Chest mount with only a small Z tilt of about 3 degrees on top of the shared
            // 90-degree Y turn.
            rules.Add("mdlEngi", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(0F, 0.12579F, -0.35765F),
                            localAngles = new Vector3(0F, 90F, 3.12423F),
                            localScale = new Vector3(0.03719F, 0.03719F, 0.03719F)
                        }
                       });
            // Placed on LowerArmR instead of the chest and turned 90 degrees about Z, with almost
            // no offset.
            rules.Add("mdlMage", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "LowerArmR",
                            localPos = new Vector3(0F, 0F, -0.00893F),
                            localAngles = new Vector3(0F, 0F, 90F),
                            localScale = new Vector3(0.02381F, 0.02381F, 0.02381F)
                        }
                       });
            // The Z angle of about 318 degrees tilts it about 42 degrees the other way from
            // Commando's 28 degrees.
            rules.Add("mdlMerc", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(0F, -0.07358F, -0.24961F),
                            localAngles = new Vector3(0F, 90F, 317.8956F),
                            localScale = new Vector3(0.03221F, 0.03221F, 0.03221F)
                        }
                       });
            // Attached to LowerArmL with no rotation at all and only a small X offset.
            rules.Add("mdlTreebot", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "LowerArmL",
                            localPos = new Vector3(-0.07258F, -0.00001F, 0F),
                            localAngles = new Vector3(0F, 0F, 0F),
                            localScale = new Vector3(0.05626F, 0.05626F, 0.05626F)
                        }
                       });
            // Of the small-scale chest rules, this one sits furthest back, with localPos z about
            // -0.39.
            rules.Add("mdlLoader", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(0F, -0.04314F, -0.38678F),
                            localAngles = new Vector3(0F, 90F, 6.16408F),
                            localScale = new Vector3(0.04255F, 0.04255F, 0.04255F)
                        }
                       });
            // On LowerArmL with a Y offset of about 2.64 and a scale of 0.349, both large next to
            // the other arm mounts.
            rules.Add("mdlCroco", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "LowerArmL",
                            localPos = new Vector3(0.00002F, 2.64342F, -0.10295F),
                            localAngles = new Vector3(0F, 0F, 90F),
                            localScale = new Vector3(0.34937F, 0.34937F, 0.34937F)
                        }
                       });
            // Chest mount turned only by the 90-degree Y rotation that most chest rules share.
            rules.Add("mdlCaptain", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(0.00001F, 0.16942F, -0.26694F),
                            localAngles = new Vector3(0F, 90F, 0F),
                            localScale = new Vector3(0.04119F, 0.04119F, 0.04119F)
                        }
                       });
            // Like Huntress, tilted about X (about 329 degrees) rather than Z.
            rules.Add("mdlBandit2", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(0.0043F, 0.21344F, -0.20058F),
                            localAngles = new Vector3(329.1943F, 90F, 0F),
                            localScale = new Vector3(0.02637F, 0.02637F, 0.02637F)
                        }
                       });
            // From here on the keys are body names rather than mdl model names.
            rules.Add("RobDriverBody", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(0F, 0.21073F, -0.2054F),
                            localAngles = new Vector3(0F, 90F, 352.7025F),
                            localScale = new Vector3(0.03694F, 0.03694F, 0.03694F)
                        }
                       });
            // No tilt beyond the shared 90-degree Y turn.
            rules.Add("RobRavagerBody", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(0F, 0.2695F, -0.18209F),
                            localAngles = new Vector3(0F, 90F, 0F),
                            localScale = new Vector3(0.03518F, 0.03518F, 0.03518F)
                        }
                       });
            // Hung on Stomach rather than Chest, with offsets in the tens and a scale of about
            // 1.39, far beyond the other rules, and turned about Y only.
            rules.Add("RobHunkBody", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Stomach",
                            localPos = new Vector3(-16.8006F, 14.25307F, -10.64606F),
                            localAngles = new Vector3(0F, 318.2327F, 0F),
                            localScale = new Vector3(1.38745F, 1.38745F, 1.38745F)
                        }
                       });
            // RobBelmontBody and RobDanteBody carry identical values, but each is a separate
            // literal, so changing one leaves the other as it is.
            rules.Add("RobBelmontBody", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(0.00002F, 0.45318F, -0.20919F),
                            localAngles = new Vector3(0F, 90F, 25.70526F),
                            localScale = new Vector3(0.02826F, 0.02826F, 0.02826F)
                        }
                       });
            rules.Add("RobDanteBody", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(0.00002F, 0.45318F, -0.20919F),
                            localAngles = new Vector3(0F, 90F, 25.70526F),
                            localScale = new Vector3(0.02826F, 0.02826F, 0.02826F)
                        }
                       });
            // Same angles and scale as RobBelmontBody, with the position lower (y 0.316) and
            // further back (z -0.275).
            rules.Add("RocketRacBody", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(0.00002F, 0.31647F, -0.27501F),
                            localAngles = new Vector3(0F, 90F, 25.70526F),
                            localScale = new Vector3(0.02826F, 0.02826F, 0.02826F)
                        }
                       });
            // Plain chest mount with the common 90-degree Y turn and no tilt.
            rules.Add("Executioner2Body", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(0F, 0.11844F, -0.23429F),
                            localAngles = new Vector3(0F, 90F, 0F),
                            localScale = new Vector3(0.02968F, 0.02968F, 0.02968F)
                        }
                       });
            // Large offsets (about -1.32, 0.87, -1.55) and a Y-only turn of about 330 degrees
            // place it well away from the chest origin.
            rules.Add("NemCommandoBody", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(-1.3211F, 0.87101F, -1.5491F),
                            localAngles = new Vector3(0F, 329.878F, 0F),
                            localScale = new Vector3(0.12494F, 0.12494F, 0.12494F)
                        }
                       });
            // The only rule on a leg, LowerLegB, turned 90 degrees about Z like the arm mounts.
            rules.Add("ChirrBody", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "LowerLegB",
                            localPos = new Vector3(0.0306F, 0.9744F, 0.05432F),
                            localAngles = new Vector3(0F, 0F, 90F),
                            localScale = new Vector3(0.08131F, 0.08131F, 0.08131F)
                        }
                       });
            // Last entry; tilted about X (about 331 degrees) like Huntress and Bandit2.
            rules.Add("NemMercBody", new RoR2.ItemDisplayRule[]
                       {
                        new RoR2.ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(0F, -0.00001F, -0.29392F),
                            localAngles = new Vector3(330.6733F, 90F, 0F),
                            localScale = new Vector3(0.04428F, 0.04428F, 0.04428F)
                        }
                       });
            return rules;
        }

        public override void Hooks()
        {
            // A MonoMod On hook, so every SceneDirector.Start first runs SceneDirector_Start,
            // which must call orig itself.
            On.RoR2.SceneDirector.Start += SceneDirector_Start;
        }

        private void SceneDirector_Start(On.RoR2.SceneDirector.orig_Start orig, SceneDirector self)
        {
            // Works on each player master's inventory, so no live body is needed for the restore.
            foreach (PlayerCharacterMasterController playerCharMaster in PlayerCharacterMasterController.instances)
            {
                if (playerCharMaster != null)
                {
                    // Masters without an inventory are skipped and get no notification.
                    if (playerCharMaster.master && playerCharMaster.master.inventory)
                    {
                        // The effective count is read once before the loop, so the loop runs a
                        // fixed number of times even as the held count drops.
                        int OriginalCount = playerCharMaster.master.inventory.GetItemCountEffective(TimeGearConsumed.instance.ItemDef);
                        // A player with no drained gears gets neither a notification nor any
                        // inventory change.
                        if (OriginalCount > 0)
                        {
                            // Sent once per player, before the swap, however many gears are
                            // restored.
                            CharacterMasterNotificationQueue.SendTransformNotification(playerCharMaster.master, TimeGearConsumed.instance.ItemDef.itemIndex, TimeGear.instance.ItemDef.itemIndex, CharacterMasterNotificationQueue.TransformationType.RegeneratingScrapRegen);


                            // Swaps one at a time; with 3 drained gears the loop runs 3 times and
                            // leaves 0 drained gears and 3 more time gears.
                            for (int i = 0; i < OriginalCount; i++)
                            {
                                playerCharMaster.master.inventory.RemoveItemPermanent(TimeGearConsumed.instance.ItemDef, 1);
                                playerCharMaster.master.inventory.GiveItemPermanent(TimeGear.instance.ItemDef, 1);
                            }
                        }
                    }
                }
            }
            // The original Start runs only after every player's gears have been restored.
            orig(self);
        }

    }
}
