/*
 * Defines a void-tier item that heals its holder at intervals and warps them to a random nearby
 * ground node, along with the per-body component that does the work. Init registers the item and
 * its hooks, then builds a tinted warp particle prefab that every activation shares. Two hooks
 * keep the component in step with the item: one adds it when a body starts while holding the item,
 * and the other adds or removes it whenever any inventory changes. The component counts down a 20
 * second timer in FixedUpdate, heals only on the server, and moves the character only on the peer
 * with authority over it.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;
using SolreFen.Modules;
using static RoR2.Items.BaseItemBodyBehavior;
using RoR2.Navigation;
using KinematicCharacterController;

namespace SolreFen.Content
{
    /// <summary>
    /// Item definition; its static instance is where the hooks and the body behavior read the
    /// ItemDef from.
    /// </summary>
    public class ChorusFruit : ItemBase<ChorusFruit>
    {
        /// <summary>
        /// Set by CreateItemDisplayRules to the fruit model loaded from the asset bundle, after an
        /// ItemDisplay component has been added to it.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;
        /// <summary>
        /// Built once in Init, then instantiated twice per activation by ChorusFruitBodyBehavior,
        /// at the start and end points of the warp.
        /// </summary>
        public static GameObject warpEffect;

        //Name of the item
        public override string ItemName => "Chorus Fruit";
        //Internal name naming scheme, as if someone was naming a token
        public override string ItemInternalName => "ChorusFruit";

        public override string ItemLangTokenName => "CHORUS_FRUIT";
        public override string ItemPickupDesc => $"Occasionally heal and warp to a random point nearby. <style=cIsVoid>Corrupts all Perfect Apples.</style>";
        /// <summary>
        /// The numbers in this text (20 seconds, 20 flat healing, 5% per stack) are written by
        /// hand. They match baseCooldown and the Heal call in ChorusFruitBodyBehavior.Activate, so
        /// change them together.
        /// </summary>
        public override string ItemFullDescription => $"Every <style=cIsDamage>20</style> seconds, <style=cIsHealing>heal</style> for <style=cIsHealing>20</style> plus an additional <style=cIsHealing>5% <style=cStack>(+5% per stack)</style></style> of " +
            $"<style=cIsHealing>maximum health</style> and <color=#FF7F7F>teleport to a random point nearby</color>. <style=cIsVoid>Corrupts all Perfect Apples.</style>";
        public override string ItemLore => $"...while at a glance, these fruits may resemble a common apple, it’s important to know the differences: looking for their deep, purple coloration, checking for the presence of barnacles (or other organisms) growing on or around" +
            $" the plant or its fruit, and listening for a faint humming or hissing after picking the fruit may very well be the difference between enjoying a plant or becoming a plant as you’re warped into the ground. Alternatively, cooking on a strong flame until the fruit pops will negate anomalous properties.\n\n" +
            $"- Interstellar Flora and Fauna Guide, Third Edition";

        //The tier your item will have
        public override ItemTier Tier => ItemTier.VoidTier2;

        //The internal name of the item this one corrupts
        public override string CorruptsItem => "PERFECT_APPLE";

        //The model to be displayed while the Item is dropped in the world
        public override GameObject ItemModel => Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlChorusFruit");

        public override Sprite ItemIcon => Modules.RobAssets.mainAssetBundle.LoadAsset<Sprite>("texChorusFruitIcon");

        /// <summary>
        /// Registration runs first and the warp effect is built afterwards. The effect must exist
        /// before any body activates, since Activate instantiates ChorusFruit.warpEffect without a
        /// null check.
        /// </summary>
        public override void Init(ConfigFile config)
        {
            CreateConfig(config);
            CreateLang();
            CreateItem();
            Hooks();

            // Object.Instantiate gives a separate material, so the tint set below changes only
            // this copy and not the game's shared asset. WaitForCompletion blocks until the
            // addressable load finishes.
            Material mat = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/DLC1/ExtraLifeVoid/matHippoVoidFX.mat").WaitForCompletion());
            mat.SetColor("_TintColor", new Color(0.168627450f, 0.0f, 1.0f));

            // The clone is made with network registration off, so copies of it are only ever
            // spawned locally through Instantiate.
            warpEffect = PrefabAPI.InstantiateClone(Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("ChorusWarpEffect"), "RobChorusWarpEffect", false);
            // Expects the bundle prefab's root to carry a ParticleSystemRenderer, and swaps that
            // renderer's material for the tinted copy.
            warpEffect.GetComponent<ParticleSystemRenderer>().material = mat;
            // Each spawned copy of the effect removes itself five seconds after it is created, so
            // repeated warps do not pile up objects.
            warpEffect.AddComponent<DestroyOnTimer>().duration = 5;
        }

        private void CreateConfig(ConfigFile config)
        {

        }

        /// <summary>
        /// Builds one parented-prefab rule per supported character, keyed by model or body name.
        /// Each rule places the same fruit model on the named child transform, with a local offset,
        /// a rotation in degrees and a uniform scale.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            ItemBodyModelPrefab = Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlChorusFruit");

            // The ItemDisplay component is attached to the prefab itself, with renderer info
            // gathered by Utils.ItemDisplaySetup, so every displayed copy carries it.
            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Modules.Utils.ItemDisplaySetup(ItemBodyModelPrefab);

            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();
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
                    localPos = new Vector3(-0.17754F, -0.05839F, -1E-05F),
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
                    localPos = new Vector3(0.21217F, 0.03825F, 1E-05F),
                    localAngles = new Vector3(-1E-05F, 180F,196.8509F),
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
                    localPos = new Vector3(0.09514F, -1E-05F, -0.18934F),
                    localAngles = new Vector3(-1E-05F, 180F, 180F),
                    localScale = new Vector3(0.05466F, 0.05466F, 0.05466F)
                }
            });
            // From here on the keys are body names rather than model names.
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
            // This entry and the RobDanteBody entry after it use identical offset, rotation and
            // scale.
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
            // This rule parents to a child named SwordChargeEffect rather than a pelvis or head
            // bone, so the fruit follows that transform.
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
        /// Both subscriptions are needed. The inventory event only reaches a body that already
        /// exists when the item count changes, and the Start hook covers bodies created later while
        /// the item is already held.
        /// </summary>
        public override void Hooks()
        {
            Inventory.onInventoryChangedGlobal += Inventory_onInventoryChangedGlobal;
            On.RoR2.CharacterBody.Start += CharacterBody_Start;
        }

        /// <summary>
        /// orig runs first so the body has finished starting before its inventory is read.
        /// </summary>
        private void CharacterBody_Start(On.RoR2.CharacterBody.orig_Start orig, CharacterBody self)
        {
            orig(self);

            if (self && self.inventory)
            {
                // Any count above zero is enough here. The stack count is read again at each
                // activation, so it is not stored.
                int itemCount = self.inventory.GetItemCount(instance.ItemDef);
                if (itemCount > 0)
                {
                    ChorusFruitBodyBehavior component = self.GetComponent<ChorusFruitBodyBehavior>();

                    // The check keeps a body from getting a second component, which would double
                    // the heal and warp rate.
                    if (!component)
                    {
                        self.gameObject.AddComponent<ChorusFruitBodyBehavior>();
                    }
                }
            }
        }

        /// <summary>
        /// Fires for every inventory, including those of monsters; the behavior itself later
        /// ignores bodies that are not player controlled.
        /// </summary>
        private void Inventory_onInventoryChangedGlobal(Inventory inventory)
        {
            if (inventory.GetItemCount(instance.ItemDef) > 0)
            {
                // The inventory is looked up on its CharacterMaster's object; an inventory without
                // a master is ignored in both branches.
                CharacterMaster component = inventory.GetComponent<CharacterMaster>();
                if (component)
                {
                    // With no live body, for example while dead, nothing happens here; the Start
                    // hook adds the component once a body appears.
                    if (component.bodyInstanceObject)
                    {
                        ChorusFruitBodyBehavior behavior = component.bodyInstanceObject.GetComponent<ChorusFruitBodyBehavior>();
                        if (!behavior)
                        {
                            component.bodyInstanceObject.AddComponent<ChorusFruitBodyBehavior>();
                        }
                    }
                }
            }
            else
            {
                // When the count drops to zero, the component is destroyed so its timer stops.
                CharacterMaster component = inventory.GetComponent<CharacterMaster>();
                if (component)
                {
                    if (component.bodyInstanceObject)
                    {
                        ChorusFruitBodyBehavior behavior = component.bodyInstanceObject.GetComponent<ChorusFruitBodyBehavior>();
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
    /// Per-body component that holds the countdown and performs the heal and warp. It re-reads the
    /// stack count on each activation, so stacking changes apply on the next trigger without
    /// re-adding the component.
    /// </summary>
    public class ChorusFruitBodyBehavior : BaseItemBodyBehavior
    {
        /// <summary>
        /// Seconds between activations; stacking does not shorten it.
        /// </summary>
        private static readonly float baseCooldown = 20f;
        /// <summary>
        /// Starts at zero, so the first FixedUpdate after the component is added drops it below
        /// zero and activates at once. After that, Activate resets it.
        /// </summary>
        private float currentCooldown;

        /// <summary>
        /// Marks GetItemDef for the base item behavior system, for server use only; Activate also
        /// calls it to count stacks.
        /// </summary>
        [ItemDefAssociation(useOnServer = true, useOnClient = false)]
        private static ItemDef GetItemDef()
        {
            return ItemBase<ChorusFruit>.instance.ItemDef;
        }

        private void FixedUpdate()
        {
            // body comes from BaseItemBodyBehavior and may be unset when the hooks added this
            // component with AddComponent, so it is looked up on the same object.
            if (!body) body = GetComponent<CharacterBody>();
            if (!body || !body.master) return;
            if (!body.inventory) return;
            // Only player-controlled bodies count down, so monsters holding the item never heal or
            // warp.
            if (!body.isPlayerControlled) return;

            // Example: at Unity's default fixed step of 0.02 seconds, 1000 ticks pass between
            // activations.
            currentCooldown -= Time.fixedDeltaTime;
            if (currentCooldown <= 0)
            {
                Activate();
            }
        }

        private void Activate()
        {
            // The timer is reset before anything else, so an activation that finds no warp target
            // still waits the full 20 seconds.
            currentCooldown = baseCooldown;
            int itemCount = body.inventory.GetItemCount(GetItemDef());

            // Reads the PerfectApple item's config toggle: the crunch plays only when that
            // alternate sound option is off, while the blink sound always plays.
            if (!PerfectApple.alternateSFX.Value) Util.PlaySound("sfx_rob_apple_crunch", base.gameObject);
            Util.PlaySound("sfx_rob_chorus_blink", base.gameObject);

            // Healing runs only on the server. The amount is 20 plus 5% of full health per stack:
            // with 200 full health and 3 stacks, 20 + 200 × 0.15 = 50.
            if (NetworkServer.active) body.healthComponent.Heal(20 + (body.healthComponent.fullHealth * (0.05f * itemCount)), new ProcChainMask());
            // A plain local Instantiate, so this effect appears only on the peer running this
            // code.
            Instantiate(ChorusFruit.warpEffect, body.corePosition, Quaternion.identity);

            // Only the peer with authority over the body picks the target and moves it, so the
            // teleport is decided once rather than on every peer.
            if (body.hasAuthority)
            {
                // A new System.Random seeded from the clock is made each time, and its choice is
                // not shared with other peers.
                System.Random random = new System.Random();

                // Uses the current scene's ground node graph, so air nodes are never chosen.
                NodeGraph node = SceneInfo.instance.groundNodes;
                // Gathers ground nodes between 12 and 24 units from the body's current position
                // that a human-sized hull can stand on.
                List<NodeGraph.NodeIndex> nodes = node.FindNodesInRange(base.transform.position, 12f, 24f, HullMask.Human);
                // With no node in range the warp is skipped, although the heal and the first
                // effect above have already happened.
                if (nodes.Count == 0) return;
                NodeGraph.NodeIndex nodeIndex = nodes[random.Next(nodes.Count)];
                node.GetNodePosition(nodeIndex, out Vector3 newPos);
                // The body is placed 0.2 units above the node. The true argument is the motor's
                // bypassInterpolation flag, so the move is an instant jump rather than a glide.
                body.characterMotor.Motor.SetPosition(newPos + new Vector3(0, 0.2f, 0), true);

                // The arrival effect is placed one unit above the node, higher than the 0.2 unit
                // offset used for the body.
                Instantiate(ChorusFruit.warpEffect, newPos + Vector3.up, Quaternion.identity);
            }
        }
    }
}
