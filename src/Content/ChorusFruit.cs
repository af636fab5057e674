/*
 * Defines a void item that gives player-controlled bodies a periodic heal and short random
 * teleport. Init builds the item, subscribes hooks and prepares a tinted warp particle prefab
 * shared through a static field. Two hooks keep a ChorusFruitBodyBehavior on every body whose
 * inventory holds at least one fruit: one fires on inventory change, the other when a body starts.
 * The behavior counts down a 20 second timer in FixedUpdate. When the timer runs out, the server
 * heals, every instance plays the sounds and the effect, and only the instance with authority over
 * the body moves it to a random ground node.
 */
using BepInEx.Configuration;
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using SolreFen.Modules;
using System;
using System.Collections.Generic;
using RoR2.Items;
using RoR2.Navigation;
using UnityEngine.AddressableAssets;

namespace SolreFen.Content
{
    public class ChorusFruit : ItemBase<ChorusFruit>
    {
        /// <summary>
        /// Display model used by every display rule; it is set, and given an ItemDisplay, each time
        /// CreateItemDisplayRules runs.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;

        /// <summary>
        /// Warp particle prefab built once in Init and spawned by ChorusFruitBodyBehavior at the
        /// start point and at the landing point of each warp.
        /// </summary>
        public static GameObject warpEffect;
        #region Item Data
        public override string ItemName => "Chorus Fruit";
        public override string ItemInternalName => "ChorusFruit";
        public override string ItemLangTokenName => "CHORUS_FRUIT";
        public override string ItemPickupDesc => "Occasionally heal and warp to a random point nearby. <style=cIsVoid>Corrupts all Perfect Apples.</style>";

        /// <summary>
        /// These numbers are only shown to players; the behavior uses its own constants (20 second
        /// cooldown, flat 20 heal, 5% per stack), so a change must be made in both places.
        /// </summary>
        public override string ItemFullDescription => "Every <style=cIsDamage>20</style> seconds, " +
                                                      "<style=cIsHealing>heal</style> for " +
                                                      "<style=cIsHealing>20</style> plus an additional " +
                                                      "<style=cIsHealing>5% <style=cStack>(+5% per stack)</style></style> of " +
                                                      "<style=cIsHealing>maximum health</style> and " +
                                                      "<color=#FF7F7F>teleport to a random point nearby</color>. " +
                                                      "<style=cIsVoid>Corrupts all Perfect Apples.</style>";

        public override string ItemLore => "...while at a glance, these fruits may resemble a common apple, it’s important to know the differences: looking for their deep, purple coloration, checking for the presence of barnacles (or other organisms) growing on or around the plant or its fruit, and listening for a faint humming or hissing after picking the fruit may very well be the difference between enjoying a plant or becoming a plant as you’re warped into the ground. Alternatively, cooking on a strong flame until the fruit pops will negate anomalous properties." +
                                          "\n\n- Interstellar Flora and Fauna Guide, Third Edition";

        public override ItemTier Tier => ItemTier.VoidTier2;

        public override string CorruptsItem => "PERFECT_APPLE";

        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlChorusFruit");
        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texChorusFruitIcon");
        #endregion
        /// <summary>
        /// Item creation and hook setup run first, and the effect prefab is built afterwards, so
        /// warpEffect stays null until Init has returned.
        /// </summary>
        public override void Init(ConfigFile config)
        {
            CreateConfig(config);
            CreateLang();
            CreateItem();
            Hooks();

            // The library material is loaded synchronously and copied, so the tint applied next
            // changes only this copy and not the shared asset.
            var mat = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/DLC1/ExtraLifeVoid/matHippoVoidFX.mat").WaitForCompletion());
            // Sets the shader's _TintColor on the copy: red 43/255, no green, full blue and full
            // alpha.
            mat.SetColor("_TintColor", new Color(43f / 255f, 0, 1, 1));

            // Clones the bundle prefab under its own name without network registration, so each
            // spawn in the behavior is a local object created separately on every instance.
            warpEffect = PrefabAPI.InstantiateClone(RobAssets.mainAssetBundle.LoadAsset<GameObject>("ChorusWarpEffect"), "RobChorusWarpEffect", false);
            warpEffect.GetComponent<ParticleSystemRenderer>().material = mat;
            // Every copy spawned from this prefab removes itself after 5 seconds; nothing else in
            // this code destroys the warp effects.
            warpEffect.AddComponent<DestroyOnTimer>().duration = 5;
        }

        private void CreateConfig(ConfigFile config)
        {

        }

        /// <summary>
        /// Adds an ItemDisplay to the bundle model and maps each character model name to one rule
        /// that parents the fruit to a named child transform with a fixed position, Euler rotation
        /// and uniform scale.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            ItemBodyModelPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlChorusFruit");
            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);

            ItemDisplayRuleDict rules = new ItemDisplayRuleDict(Array.Empty<ItemDisplayRule>());

            // The entries differ only in the key, the child transform and the offsets; to support
            // another body, add an entry with that body's model name and one of its child names.
            rules.Add("mdlCommandoDualies", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.16837F, -0.05929F, -0.09085F),
                    localAngles = new Vector3(325.9737F, 199.4642F, 136.4072F),
                    localScale = new Vector3(0.08269F, 0.08269F, 0.08269F)
                }
            });
            rules.Add("mdlHuntress", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.10643F, -0.0654F, 0.08517F),
                    localAngles = new Vector3(348.6043F, 176.3067F, 198.092F),
                    localScale = new Vector3(0.06911F, 0.06911F, 0.06911F)
                }
            });
            rules.Add("mdlToolbot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Hip",
                    localPos = new Vector3(0F, -0.38344F, -0.76843F),
                    localAngles = new Vector3(0F, 279.3901F, 180F),
                    localScale = new Vector3(0.33949F, 0.33949F, 0.33949F)
                }
            });
            rules.Add("mdlEngi", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "CannonHeadL",
                    localPos = new Vector3(0.17201F, 0.2533F, 0.16865F),
                    localAngles = new Vector3(90F, 48.98052F, 0F),
                    localScale = new Vector3(0.04056F, 0.04056F, 0.04056F)
                }
            });
            rules.Add("mdlMage", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.17754F, -0.05839F, -0.00001F),
                    localAngles = new Vector3(0F, 314.0591F, 180F),
                    localScale = new Vector3(0.04347F, 0.04347F, 0.04347F)
                }
            });
            rules.Add("mdlMerc", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.21217F, 0.03825F, 0.00001F),
                    localAngles = new Vector3(-0.00001F, 180F, 196.8509F),
                    localScale = new Vector3(0.04574F, 0.04574F, 0.04574F)
                }
            });
            rules.Add("mdlTreebot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FlowerBase",
                    localPos = new Vector3(-0.50793F, 0.08359F, 0F),
                    localAngles = new Vector3(0F, 160.7593F, 0F),
                    localScale = new Vector3(0.11781F, 0.11781F, 0.11781F)
                }
            });
            rules.Add("mdlLoader", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.24959F, 0.07604F, 0F),
                    localAngles = new Vector3(343.2204F, 93.83082F, 180F),
                    localScale = new Vector3(0.0882F, 0.0882F, 0.0882F)
                }
            });
            rules.Add("mdlCroco", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Head",
                    localPos = new Vector3(0F, 0.42223F, 2.11771F),
                    localAngles = new Vector3(76.86227F, 180F, 180F),
                    localScale = new Vector3(0.9898F, 0.9898F, 0.9898F)
                }
            });
            rules.Add("mdlCaptain", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.23284F, -0.08905F, -0.06271F),
                    localAngles = new Vector3(0F, 11.91195F, 180F),
                    localScale = new Vector3(0.0637F, 0.0637F, 0.0637F)
                }
            });
            rules.Add("mdlBandit2", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.09514F, -0.00001F, -0.18934F),
                    localAngles = new Vector3(-0.00001F, 180F, 180F),
                    localScale = new Vector3(0.05466F, 0.05466F, 0.05466F)
                }
            });
            rules.Add("RobDriverBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.17791F, 0.02325F, -0.09429F),
                    localAngles = new Vector3(346.106F, 222.7552F, 177.0635F),
                    localScale = new Vector3(0.05371F, 0.05371F, 0.05371F)
                }
            });
            rules.Add("RobRavagerBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.28276F, 0.03805F, 0F),
                    localAngles = new Vector3(14.72003F, 250.8776F, 148.2584F),
                    localScale = new Vector3(0.05864F, 0.05864F, 0.05864F)
                }
            });
            rules.Add("RobHunkBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-23.9779F, 0.56026F, -5.69519F),
                    localAngles = new Vector3(357.6165F, 32.15347F, 174.9013F),
                    localScale = new Vector3(5.35936F, 5.35936F, 5.35936F)
                }
            });
            rules.Add("RobBelmontBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.19304F, 0.03977F, -0.18251F),
                    localAngles = new Vector3(24.95075F, 142.6194F, 173.0884F),
                    localScale = new Vector3(0.07205F, 0.07205F, 0.07205F)
                }
            });
            rules.Add("RobDanteBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.19304F, 0.03977F, -0.18251F),
                    localAngles = new Vector3(24.95075F, 142.6194F, 173.0884F),
                    localScale = new Vector3(0.07205F, 0.07205F, 0.07205F)
                }
            });
            rules.Add("RocketRacBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.17158F, -0.05578F, 0.08629F),
                    localAngles = new Vector3(333.9109F, 148.6275F, 191.5982F),
                    localScale = new Vector3(0.07205F, 0.07205F, 0.07205F)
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
            return rules;

        }

        /// <summary>
        /// Both hooks are needed: the inventory event handles items gained or lost while a body
        /// exists, and the Start hook handles a body spawned for a master whose inventory already
        /// holds the fruit.
        /// </summary>
        public override void Hooks()
        {
            Inventory.onInventoryChangedGlobal += Inventory_onInventoryChangedGlobal;

            On.RoR2.CharacterBody.Start += CharacterBody_Start;
        }

        /// <summary>
        /// Calls the original Start first, then adds the behavior only if the inventory holds at
        /// least one fruit and the body has none yet, so repeated calls never stack components.
        /// </summary>
        private void CharacterBody_Start(On.RoR2.CharacterBody.orig_Start orig, CharacterBody self)
        {
            orig(self);
            if (self)
            {
                if (self.inventory)
                {
                    if (self.inventory.GetItemCount(instance.ItemDef) > 0)
                    {
                        ChorusFruitBodyBehavior behavior = self.GetComponent<ChorusFruitBodyBehavior>();
                        if (!behavior)
                        {
                            self.gameObject.AddComponent<ChorusFruitBodyBehavior>();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs for every inventory on any change. With the fruit present it adds the behavior to
        /// the master's current body; with zero fruit it destroys any existing one, so the heal and
        /// warp stop once the last stack is lost.
        /// </summary>
        private void Inventory_onInventoryChangedGlobal(Inventory inventory)
        {
            if (inventory.GetItemCount(instance.ItemDef) > 0)
            {
                // Inventories without a CharacterMaster, and masters with no live body, are
                // skipped here; a body spawned later is handled by the Start hook.
                CharacterMaster characterMaster = inventory.GetComponent<CharacterMaster>();
                if (characterMaster)
                {
                    if (characterMaster.bodyInstanceObject)
                    {
                        ChorusFruitBodyBehavior behavior = characterMaster.bodyInstanceObject.GetComponent<ChorusFruitBodyBehavior>();
                        if (!behavior)
                        {
                            characterMaster.bodyInstanceObject.AddComponent<ChorusFruitBodyBehavior>();
                        }
                    }
                }
            }
            else
            {
                CharacterMaster characterMaster = inventory.GetComponent<CharacterMaster>();
                if (characterMaster)
                {
                    if (characterMaster.bodyInstanceObject)
                    {
                        ChorusFruitBodyBehavior behavior = characterMaster.bodyInstanceObject.GetComponent<ChorusFruitBodyBehavior>();
                        if (behavior)
                        {
                            UnityEngine.Object.Destroy(behavior);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Per-body driver for the timed heal and warp. It reads the stack count on each activation, so
    /// stack changes take effect at the next trigger without re-adding the component.
    /// </summary>
    public class ChorusFruitBodyBehavior : BaseItemBodyBehavior
    {
        /// <summary>
        /// Ties the behavior to the item for the base class on the server only; the hooks above add
        /// it without regard to this setting.
        /// </summary>
        [ItemDefAssociation(useOnServer = true, useOnClient = false)]
        private static ItemDef GetItemDef() { return ChorusFruit.instance.ItemDef; }
        /// <summary>
        /// Seconds left before the next activation; it starts at 0, so the first qualifying
        /// FixedUpdate after the component is added fires at once.
        /// </summary>
        private float currentCooldown;
        private static readonly float baseCooldown = 20f;

        /// <summary>
        /// Looks up body when it has not been set, since the hooks add this component directly. The
        /// countdown only runs on bodies that have a master, an inventory and player control; for
        /// any other body the timer stays frozen.
        /// </summary>
        private void FixedUpdate()
        {
            if (!body)
                body = GetComponent<CharacterBody>();

            if (!body)
                return;
            if (!body.master)
                return;

            if (!body.inventory)
                return;
            if (!body.isPlayerControlled)
                return;

            // One physics step is subtracted per call, so the 20 second cooldown takes, for
            // example, 1000 steps at 0.02 seconds each.
            currentCooldown -= Time.fixedDeltaTime;
            if(currentCooldown <= 0)
            {
                Activate();
            }
        }

        /// <summary>
        /// The timer is reset before anything else, so even when an early return below skips the
        /// teleport, the next attempt is still a full 20 seconds away.
        /// </summary>
        private void Activate()
        {
            currentCooldown = baseCooldown;
            var itemCount = body.inventory.GetItemCount(GetItemDef());
            // The crunch is skipped when the apple item's alternateSFX setting is on; that setting
            // is bound only while the apple is enabled. The blink always plays.
            if (PerfectApple.alternateSFX == null || !PerfectApple.alternateSFX.Value) Util.PlaySound("sfx_rob_apple_crunch", gameObject);
            Util.PlaySound("sfx_rob_chorus_blink", gameObject);

            // Healing is applied only where the network server is active. The amount is 20 +
            // fullHealth × 0.05 × stacks; for example, 200 full health and 3 stacks give 20 + 30 =
            // 50.
            if (NetworkServer.active)
            {
                body.healthComponent.Heal(20 + (body.healthComponent.fullHealth * (0.05f * itemCount)), default(ProcChainMask), true);
            }
            // The start-point effect spawns on every instance that runs this method, whether or
            // not it has authority.
            UnityEngine.Object.Instantiate(ChorusFruit.warpEffect, body.corePosition, Quaternion.identity);

            // Only the instance with authority over the body picks a node and moves it.
            if (body.hasAuthority)
            {
                System.Random rng = new System.Random();
                NodeGraph nodeGraph = SceneInfo.instance.groundNodes;
                // Candidate ground nodes are those between 12 and 24 units from the current
                // position that fit a human-sized hull. If there are none, the heal and effect
                // have already happened but the body stays where it is.
                List<NodeGraph.NodeIndex> nodes = nodeGraph.FindNodesInRange(transform.position, 12f, 24f, HullMask.Human);
                if (nodes.Count == 0)
                    return;
                // Next(nodes.Count) returns 0 to Count-1, so each candidate is equally likely; with
                // 5 nodes, any index from 0 to 4 can be chosen.
                NodeGraph.NodeIndex nodeIndex = nodes[rng.Next(nodes.Count)];
                // Stops without moving when the chosen node has no readable position.
                if (!nodeGraph.GetNodePosition(nodeIndex, out Vector3 nodePosition))
                    return;
                // Lifts the landing point 0.2 units above the node position so the body starts
                // just above the ground.
                body.characterMotor.Motor.SetPosition(nodePosition + new Vector3(0, 0.2f, 0), true);

                // The second effect marks the landing point one unit above the node and spawns
                // only on the authority instance.
                UnityEngine.Object.Instantiate(ChorusFruit.warpEffect, nodePosition + Vector3.up, Quaternion.identity);
            }

        }
    }
}
