/*
 * Defines an uncommon item with two modes chosen by a config switch. In the default mode, a damage
 * hook on the server marks each victim with a hidden buff the first time it is hit and spawns a
 * networked apple pickup at it, tinted to the attacker's team and sized by stack count. Any ally
 * touching the apple is healed and cleansed, and a message tells clients to flash a white overlay
 * on that body. In legacy mode, an inventory hook adds a per-body behavior that heals and cleanses
 * the holder on a timer that shortens with stacks. Init must build the eat effect before the apple
 * prefab, because the pickup copies a reference to that effect.
 */
using BepInEx.Configuration;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.ContentManagement;
using SolreFen.Modules;
using System;
using System.Linq;
using R2API.Utils;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace SolreFen.Content
{
    /// <summary>
    /// Item definition; the static `instance` from the base class is how the hooks, the legacy
    /// behavior and the pickup reach `ItemDef` and the shared assets below.
    /// </summary>
    public class PerfectApple : ItemBase<PerfectApple>
    {
        /// <summary>
        /// Display model assigned in CreateItemDisplayRules and used as the follower prefab for
        /// every survivor rule.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;
        /// <summary>
        /// Hidden marker put on a victim when its apple drops; its presence is what limits each
        /// body to one apple.
        /// </summary>
        public static BuffDef appleProccedBuff;
        /// <summary>
        /// Networked pickup template cloned from the base healing orb; each drop is an Instantiate
        /// of it followed by NetworkServer.Spawn.
        /// </summary>
        public static GameObject applePrefab;
        /// <summary>
        /// Eat effect shared by the pickup, which spawns it through EffectManager, and by legacy
        /// mode, which instantiates it directly on the body.
        /// </summary>
        public static GameObject eatEffect;
        /// <summary>
        /// Overlay material read by SyncAppleHealEffect on each client when a heal is shown.
        /// </summary>
        public static Material healOverlay;

        /// <summary>
        /// Chooses, in legacy mode only, between the woodsprite impact effect and the item's own
        /// crunch sound.
        /// </summary>
        public static ConfigEntry<bool> alternateSFX;
        /// <summary>
        /// Read on every hook call rather than once, so both hooks stay installed and this value
        /// alone decides which mode acts.
        /// </summary>
        public static ConfigEntry<bool> legacy;

        public override string ItemName => "Perfect Apple";

        public override string ItemInternalName => "PerfectApple";

        public override string ItemLangTokenName => "PERFECT_APPLE";

        /// <summary>
        /// Reads the legacy setting, so CreateConfig must run before CreateLang pulls this text.
        /// </summary>
        public override string ItemPickupDesc
        {
            get
            {
                if (legacy.Value)
                    return "Occasionally heal a small amount and cleanse all negative effects.";
                else
                     return "First hit drops an apple that heals and cleanses negative effects.";
            }
        }
            

        public override string ItemFullDescription
        {
            get
            {
                if (legacy.Value)
                    return "Every <style=cIsDamage>20</style> <style=cStack>(-30% per stack)</style> seconds, <style=cIsHealing>heal</style> for <style=cIsHealing>8</style> plus an additional <style=cIsHealing>3%</style> of <style=cIsHealing>maximum health</style>. Also <style=cIsUtility>cleanse</style> all negative effects. Includes debuffs, damage over time, and nearby projectiles.";
                else
                    return "The <style=cIsUtility>first hit</style> on each enemy drops an <style=cIsDamage>apple</style> that <style=cIsHealing>heals</style> for <style=cIsHealing>8<style=cStack>(+8 per stack)</style></style> plus an additional <style=cIsHealing>3%<style=cStack>(+3% per stack)</style></style> of <style=cIsHealing>maximum health</style>. Also <style=cIsUtility>cleanse</style> all negative effects. Includes debuffs, damage over time, and nearby projectiles.";
            }
        }
      
        public override string ItemLore => "Order: Produce\nTracking Number: 267******\nEstimated Delivery: 03/5/2056\nShipping Method: Priority/Biological\nShipping Address: Shark Bluff, Treasure Peak, Venus\n\nI know you’re a bit of a fruit enthusiast, and I assure you that THIS is the best apple you’ll ever get the pleasure of sinking your teeth into. These are some of Earth’s oldest heirloom honeycrisp, and one of the only lineages to be entirely free of post-war genetic modification, untouched by the super insecticides of the 40s - their genome is a pristine, living relic, just as if it were pulled straight from a tree 100 years ago.\n\nI know it’s hard to find a good apple on Venus, and for all intents and purposes, these are perfect. The one thing they technically aren’t free of is preservative - but that’s much better than the alternative of your shipment arriving as a moldy, inedible mess. \n\nI still remember when we’d pick apples back together in that old orchard before everything changed. I hope this gift brings some of those memories back. Enjoy, and happy birthday.";
        public override ItemTier Tier => ItemTier.Tier2;

        public override string CorruptsItem => "";

        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlPerfectApple");

        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texPerfectAppleIcon");

        /// <summary>
        /// Order matters: config before language, because the descriptions read `legacy`, and
        /// visuals before the apple, because CreateApple stores `eatEffect` in the pickup template.
        /// </summary>
        public override void Init(ConfigFile config)
        {
            CreateConfig(config);
            CreateLang();
            CreateVisuals();
            CreateApple();
            CreateItem();
            Hooks();


        }

        protected override void CreateCraftableDef()
        {

        }

        /// <summary>
        /// Both hooks are added for either mode; each checks `legacy` itself, so only one of them
        /// ever does item work.
        /// </summary>
        public override void Hooks()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            On.RoR2.CharacterBody.OnInventoryChanged += CharacterBody_OnInventoryChanged;
        }

        /// <summary>
        /// Builds the network message type, the client heal overlay, the marker buff and the apple
        /// prefab; the message must be registered here before any pickup sends it.
        /// </summary>
        private void CreateApple()
        {
            NetworkingAPI.RegisterMessageType<SyncAppleHealEffect>();

            // Instantiating the loaded material gives a private copy, so the tint, ramp and boost
            // changes below do not alter the stock overlay it was cloned from.
            healOverlay = UnityEngine.Object.Instantiate<Material>(Addressables.LoadAssetAsync<Material>("RoR2/Base/ArmorReductionOnHit/matPulverizedOverlay.mat").WaitForCompletion());
            healOverlay.SetColor("_TintColor", Color.white);
            healOverlay.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampGhost.png").WaitForCompletion());
            healOverlay.SetFloat("_Boost", 20f);
            healOverlay.SetFloat("_AlphaBoost", 20f);
            healOverlay.SetFloat("_AlphaBias", 1f);

            appleProccedBuff = Buffs.AddNewBuff("buffRobAppleProcced", RobAssets.mainAssetBundle.LoadAsset<Sprite>("texBuffSteak"), Color.white, false, false, true);
            // The cloned heal pack brings its network identity, collider, team filter and physics,
            // which the apple reuses; only its healing logic is replaced.
            applePrefab = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Tooth/HealPack.prefab").WaitForCompletion(), "RobApple", true);

            HealthPickup realPickup = applePrefab.GetComponentInChildren<HealthPickup>();

            // Swaps the stock HealthPickup for ApplePickup, carrying over the root object to
            // destroy and the team filter, then removes the original so only one pickup script
            // reacts to triggers.
            var pickup = realPickup.gameObject.AddComponent<ApplePickup>();
            pickup.baseObject = realPickup.baseObject;
            pickup.teamFilter = realPickup.teamFilter;
            pickup.pickupEffect = eatEffect;
            Object.Destroy(realPickup);

            // A full 360 degree cone with speeds of 5 to 25 scatters each apple in any direction
            // when it spawns.
            var randomVelocity = applePrefab.GetComponentInChildren<VelocityRandomOnStart>();
            randomVelocity.coneAngle = 360;
            randomVelocity.minSpeed = 5;
            randomVelocity.maxSpeed = 25;

            // The visible apple model is parented under the prefab root at zero offset and doubled
            // in size, so it travels with the pickup's physics.
            GameObject appleEffect = Object.Instantiate(RobAssets.mainAssetBundle.LoadAsset<GameObject>("PerfectAppleEffect"));
            RobAssets.ConvertAllRenderersToHopooShader(appleEffect);
            appleEffect.GetComponentInChildren<MeshRenderer>().material.SetTexture("_NormalTex", Addressables.LoadAssetAsync<Texture>("RoR2/DLC1/Gup/texGup_Normal.png").WaitForCompletion());


            appleEffect.transform.parent = applePrefab.transform;
            appleEffect.transform.localPosition = new Vector3(0, 0, 0);
            appleEffect.transform.localRotation = Quaternion.Euler(new Vector3(0, 0, 0));
            appleEffect.transform.localScale = Vector3.one * 2;

            // Adjusts the inherited orb visuals: enlarges the glow, hides the trail and swaps the
            // core particle material.
            applePrefab.transform.Find("HealthOrbEffect/VFX").localScale = Vector3.one * 2.5f;
            applePrefab.transform.Find("HealthOrbEffect/TrailParent").gameObject.SetActive(false);
            applePrefab.transform.Find("HealthOrbEffect/VFX/Core").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/LunarWisp/matLunarWispBombInChargeRings.mat").WaitForCompletion();
            applePrefab.transform.Find("HealthOrbEffect/VFX/PulseGlow").localScale = Vector3.one * 0.75f;
        }

        private void CreateConfig(ConfigFile config)
        {
            // Both entries go through the project's bind helper, which also lists them in the
            // options menu; their values are read each time they are used, not cached.
            alternateSFX = Modules.Config.BindAndOptions("Item: PerfectApple",
               "Alternate SFX",
               false,
               "Replaces the apple crunch sound with the Gnarled Woodsprite activation sound");

            legacy = Modules.Config.BindAndOptions("Item: PerfectApple",
           "Legacy",
           false,
           "Restores the old pre 1.5.0 effect");
        }

        /// <summary>
        /// Builds the one second eat effect and registers it with its sound, so EffectManager can
        /// spawn it by prefab in ApplePickup.
        /// </summary>
        private void CreateVisuals()
        {
            Material ringMat = Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/DLC1/Railgunner/matRailgunRings.mat").WaitForCompletion());
            // Tint written as byte values over 255, for example 95 / 255f is about 0.37 for green,
            // giving a dark green ring.
            ringMat.SetColor("_TintColor", new Color(30f / 255, 95 / 255f, 24 / 255f, 1));

            eatEffect = PrefabAPI.InstantiateClone(RobAssets.mainAssetBundle.LoadAsset<GameObject>("AppleEatEffect"), "RobAppleEatEffect", false);
            eatEffect.transform.Find("Ring").GetComponent<ParticleSystemRenderer>().material = ringMat;
            eatEffect.transform.Find("Ring/Ring").GetComponent<ParticleSystemRenderer>().material = ringMat;
            eatEffect.transform.Find("Ring/Flash").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matGenericFlash.mat").WaitForCompletion();

            RobAssets.ConvertAllRenderersToHopooShader(eatEffect.transform.Find("Apple").gameObject);

            // EffectComponent and VFXAttributes are what EffectManager needs on a registered
            // effect prefab; DestroyOnTimer removes each copy after one second.
            eatEffect.AddComponent<DestroyOnTimer>().duration = 1;
            eatEffect.AddComponent<EffectComponent>();
            eatEffect.AddComponent<VFXAttributes>();
            RobAssets.AddNewEffectDef(eatEffect, "sfx_rob_apple");
        }


        //The Display Rules are the Item Displays on the survivors.
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            // Builds one parented rule per body, keyed by the body or model name that body uses,
            // attaching the display to a named child transform with hand-tuned offset, rotation
            // and scale.
            ItemBodyModelPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayPerfectApple");

            // The display needs an ItemDisplay with renderer info before the game can show and
            // hide it on character models.
            var itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab);
            // Gives the display and the pickup model the same normal map used on the apple effect,
            // so all three apples are shaded alike.
            itemDisplay.GetComponentInChildren<MeshRenderer>().material.SetTexture("_NormalTex", Addressables.LoadAssetAsync<Texture>("RoR2/DLC1/Gup/texGup_Normal.png").WaitForCompletion());
            ItemModel.GetComponentInChildren<MeshRenderer>().material.SetTexture("_NormalTex", Addressables.LoadAssetAsync<Texture>("RoR2/DLC1/Gup/texGup_Normal.png").WaitForCompletion());


            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();

            // Commando
            rules.Add("mdlCommandoDualies", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.16837F, -0.05929F, -0.09085F),
                    localAngles = new Vector3(0F, 225.6025F, 180F),
                    localScale = new Vector3(0.08269F, 0.08269F, 0.08269F)
                }
            });
            // Huntress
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
            // Toolbot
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
            // Engi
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
            // Mage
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
            // Merc
            rules.Add("mdlMerc", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.21217F, 0.03825F, 1E-05F),
                    localAngles = new Vector3(-1E-05F, 180F, 196.8509F),
                    localScale = new Vector3(0.04574F, 0.04574F, 0.04574F)
                }
            });
            // Treebot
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
            // Loader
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
            // Croco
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
            // Captain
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
            //Bandit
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
            // Driver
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
            // Ravager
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
            // Hunk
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
            // Belmont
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
            // Dante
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
            // RocKet RAC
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
            // Seeker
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
            // Nemmmando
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
            // CHIRR
            rules.Add("ChirrBody", new ItemDisplayRule[]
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
            // Nemmerc
            rules.Add("NemMercBody", new ItemDisplayRule[]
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

            // Bodies not listed here show no display for this item.
            return rules;
        }

        /// <summary>
        /// Runs on every damage event. The original method is called first so the hit has already
        /// landed when the apple check runs, and the apple logic applies only when legacy mode is
        /// off.
        /// </summary>
        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            orig(self, damageInfo);

            // A victim that already carries the marker buff is skipped, so each body drops at most
            // one apple no matter how many attackers hold the item.
            if (!legacy.Value)
                if (damageInfo.attacker && self && self.body && !self.body.HasBuff(appleProccedBuff))
                {
                    CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                    if (attackerBody)
                    {
                        // An attacker without an inventory or master cannot hold the item or roll
                        // a proc, so it is skipped.
                        if (attackerBody.inventory && attackerBody.master)
                        {
                            int itemCount = attackerBody.inventory.GetItemCountEffective(instance.ItemDef);
                            if (itemCount > 0)
                            {
                                // The drop chance is the hit's proc coefficient as a percentage: a
                                // coefficient of 1 always drops, 0.5 drops half the time.
                                // Zero-damage hits never drop.
                                if (damageInfo.damage > 0f && Util.CheckRoll(100f * damageInfo.procCoefficient, attackerBody.master))
                                {
                                    // The buff goes on before the apple spawns, so further hits on
                                    // this body fail the check above.
                                    self.body.AddBuff(appleProccedBuff);

                                    Vector3 spawnPosition = self.body.corePosition;
                                    GameObject apple = UnityEngine.Object.Instantiate(applePrefab, spawnPosition, UnityEngine.Random.rotation);

                                    // The apple takes the attacker's team, which is the only team
                                    // ApplePickup lets pick it up.
                                    TeamFilter teamFilter = apple.GetComponent<TeamFilter>();
                                    if (teamFilter)
                                        teamFilter.teamIndex = attackerBody.teamComponent.teamIndex;

                                    // Maps stack count linearly from 1..99 onto a scale of 1..5:
                                    // one stack gives scale 1, 50 stacks give 3, 99 give 5.
                                    float scale = Util.Remap(attackerBody.inventory.GetItemCountEffective(instance.ItemDef), 1f, 99f, 1f, 5f);
                                    apple.transform.localScale = Vector3.one * scale;

                                    // The stack count read at drop time is stored on the pickup,
                                    // so healing scales with the attacker's stacks when the apple
                                    // fell, not when it is eaten.
                                    ApplePickup appleBehavior = apple.GetComponentInChildren<ApplePickup>();
                                    if (appleBehavior)
                                        appleBehavior.stackCount = itemCount;

                                    // Everything is set on the instance before it is spawned, so
                                    // the spawn sends a fully configured object to clients.
                                    NetworkServer.Spawn(apple);
                                }

                            }
                        }
                    }
                }






        }
        /// <summary>
        /// Drives legacy mode. It acts only on the server and only when legacy is on, passing the
        /// raw item count to AddItemBehavior, which keeps the body's PerfectAppleBodyBehavior in
        /// step with that count.
        /// </summary>
        private static void CharacterBody_OnInventoryChanged(On.RoR2.CharacterBody.orig_OnInventoryChanged orig, CharacterBody self)
        {
            orig(self);

            if (self && NetworkServer.active)
            {
                if (legacy.Value)
                    self.AddItemBehavior<PerfectAppleBodyBehavior>(self.inventory.GetItemCount(PerfectApple.instance.ItemDef));
            }
        }
    }


    //Item Behavior
    public class PerfectAppleBodyBehavior : CharacterBody.ItemBehavior
    {
        //Seconds between activations with a single stack.
        private static readonly float baseCooldown = 20f;

        //Seconds left until the next activation.
        private float currentCooldown;
        //We subscribe to this if we're meant to be destroyed. It tells whoever spawned us to remove the reference, or they'll spam null errors.
        public event Action<PerfectAppleBodyBehavior> onDisabled;

        /// <summary>
        /// Starts disabled, so FixedUpdate does not tick before the component is enabled.
        /// </summary>
        private void Awake()
        {
            enabled = false;
        }

        /// <summary>
        /// If the host object has a Rigidbody, it gets a random velocity of 6 to 22 units inside
        /// the unit sphere each time the component is enabled.
        /// </summary>
        private void OnEnable()
        {
            var rigidbody = GetComponent<Rigidbody>();
            if (rigidbody)
            {
                var magnitude = UnityEngine.Random.Range(6f, 22f);
                rigidbody.velocity = UnityEngine.Random.insideUnitSphere * magnitude;
            }
        }
        /// <summary>
        /// The handler is copied before invoking so a subscriber that unsubscribes during the call
        /// does not change the delegate being run, and the event is then cleared so no listener is
        /// kept after disable.
        /// </summary>
        private void OnDisable()
        {
            onDisabled?.Invoke(this);
            onDisabled = null;
        }

        /// <summary>
        /// Counts the cooldown down in fixed steps and fires when it reaches zero. Because the
        /// cooldown starts at zero, the first activation happens on the first tick after enabling.
        /// </summary>
        private void FixedUpdate()
        {
            // Falls back to the CharacterBody on this object when the base class has not set
            // `body`.
            if (!body)
                body = GetComponent<CharacterBody>();

            if (!body || !body.master)
                return;

            if (!body.inventory)
                return;

            currentCooldown -= Time.fixedDeltaTime;
            if (currentCooldown <= 0)
            {
                Activate();
            }
        }
        /// <summary>
        /// Resets the timer before doing anything else, so the next interval is measured from this
        /// activation.
        /// </summary>
        private void Activate()
        {
            currentCooldown = baseCooldown;

            int itemCount = body.inventory.GetItemCount(PerfectApple.instance.ItemDef);
            GameObject effect;
            // Each stack past the first multiplies the cooldown by 0.7: one stack waits 20 s, two
            // 14 s, three 9.8 s. The wait shrinks but never reaches zero.
            if (itemCount > 1)
            {
                for (int i = 1; i < itemCount; i++)
                {
                    currentCooldown *= 0.7f;
                }
            }

            // The woodsprite effect goes through EffectManager with the transmit flag; the default
            // crunch is played as a sound on this object.
            if (PerfectApple.alternateSFX.Value)
            {
                EffectManager.SimpleImpactEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/WoodSpriteHeal"), body.corePosition, Vector3.up, true);
            }
            else
                Util.PlaySound("sfx_rob_apple", base.gameObject);

            // Healing and cleansing change game state, so they run only on the server. Here the
            // heal is 8 plus 3% of full health, so a 500 HP body gains 23.
            if (NetworkServer.active)
            {
                body.healthComponent.Heal(8f + body.healthComponent.fullHealth * 0.03f, default, true);
                Util.CleanseBody(body, true, false, true, true, true, true);
            }

            // The eat effect is parented to the body so it follows it, and its DestroyOnTimer
            // removes it after one second.
            effect = UnityEngine.Object.Instantiate(PerfectApple.eatEffect, body.corePosition, body.transform.rotation);
            effect.transform.parent = body.transform;
        }
    }
    /// <summary>
    /// Server-to-client message that tells each client to flash the heal overlay on the body that
    /// ate an apple. Serialize and Deserialize must keep the same field order: network id, then
    /// game object.
    /// </summary>
    internal class SyncAppleHealEffect : INetMessage
    {
        NetworkInstanceId netId;
        GameObject target;

        /// <summary>
        /// The empty constructor lets the networking layer create an instance before filling it
        /// through Deserialize.
        /// </summary>
        public SyncAppleHealEffect()
        {
        }

        public SyncAppleHealEffect(NetworkInstanceId netId, GameObject target)
        {
            this.netId = netId;
            this.target = target;
        }

        public void Deserialize(NetworkReader reader)
        {
            netId = reader.ReadNetworkId();
            target = reader.ReadGameObject();
        }

        /// <summary>
        /// Looks the body up by network id on the receiving client and returns quietly if it no
        /// longer exists there.
        /// </summary>
        public void OnReceived()
        {
            GameObject body = Util.FindNetworkObject(netId);
            if (!body) return;

            ModelLocator modelLocator = body.GetComponent<ModelLocator>();
            if (modelLocator && modelLocator.modelTransform)
            {
                // The overlay lasts 0.5 s; the EaseInOut curve from 1 to 0 fades the white overlay
                // out over that time, and the component removes itself when it ends.
                TemporaryOverlayInstance temporaryOverlay = TemporaryOverlayManager.AddOverlay(modelLocator.modelTransform.gameObject);
                temporaryOverlay.duration = 0.5f;
                temporaryOverlay.destroyComponentOnEnd = true;
                temporaryOverlay.originalMaterial = PerfectApple.healOverlay;
                temporaryOverlay.inspectorCharacterModel = modelLocator.modelTransform.GetComponent<CharacterModel>();
                temporaryOverlay.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
                temporaryOverlay.animateShaderAlpha = true;
            }
        }
        public void Serialize(NetworkWriter writer)
        {
            writer.Write(netId);
            writer.Write(target);
        }
    }

    /// <summary>
    /// Trigger-driven server pickup that replaces the stock health pack. It heals and cleanses the
    /// first body of the matching team to touch it, then destroys the whole apple.
    /// </summary>
    public class ApplePickup : MonoBehaviour
    {
        /// <summary>
        /// Root object of the prefab, destroyed on pickup so the visuals and network object go
        /// together, not just this component.
        /// </summary>
        [Tooltip("The base object to destroy when this pickup is consumed.")]
        public GameObject baseObject;

        [Tooltip("The team filter object which determines who can pick up this pack.")]
        public TeamFilter teamFilter;

        /// <summary>
        /// Guards against a second pickup: Destroy takes effect at the end of the frame, and
        /// OnTriggerStay can fire again for another overlapping body before then.
        /// </summary>
        private bool alive = true;

        public float flatHealing = 8f;
        public float fractionalHealing = 0.03f;
        /// <summary>
        /// Set by the damage hook before spawning; 1 by default, so an apple placed without the
        /// hook heals like a single stack.
        /// </summary>
        public int stackCount = 1;
        public GameObject pickupEffect;
        /// <summary>
        /// Trigger stay fires every physics step while a collider overlaps, so a body already
        /// inside the trigger when the apple lands is still picked up.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            // Only bodies on the team stored in the filter, which is the attacker's team, can eat
            // the apple.
            if (NetworkServer.active && this.alive && TeamComponent.GetObjectTeam(other.gameObject) == this.teamFilter.teamIndex)
            {
                CharacterBody component = other.GetComponent<CharacterBody>();
                if (component)
                {
                    component.OnPickup(CharacterBody.PickupClass.HealingItem);
                    HealthComponent healthComponent = component.healthComponent;
                    if (healthComponent)
                    {
                        // Flat and fractional healing both scale with stacks: with two stacks and
                        // 400 full health, 8×2 + 400×0.03×2 = 16 + 24 = 40.
                        component.healthComponent.Heal(this.flatHealing * stackCount + healthComponent.fullHealth * this.fractionalHealing * stackCount, default, true);

                        if (this.pickupEffect)
                            EffectManager.SpawnEffect(this.pickupEffect, new EffectData
                            {
                                origin = base.transform.position
                            }, true);

                    }

                    // The cleanse runs even when the body has no HealthComponent, so such a body
                    // is still cleansed while receiving no heal.
                    Util.CleanseBody(component, true, false, true, true, true, true);

                    // Clients receive the body's network id so they can find the same object and
                    // flash its overlay locally.
                    NetworkIdentity networkIdentity = component.GetComponent<NetworkIdentity>();
                    if (networkIdentity)
                        new SyncAppleHealEffect(networkIdentity.netId, component.gameObject).Send(NetworkDestination.Clients);

                    // Raises the game's pickup event with no pickup index, so listeners see an
                    // item-pickup event that has no associated item.
                    GlobalEventManager.OnCharacterPickupItem(component, PickupIndex.none, 1);
                    UnityEngine.Object.Destroy(this.baseObject);
                    this.alive = false;
                }
            }
        }
    }
}
