/*
 * Defines an uncommon-tier item with two modes, chosen by a config setting, that both heal and
 * cleanse. In the default mode, a damage hook runs after the base damage is applied. On the first
 * successful proc against a victim, it marks the victim with a buff and spawns a networked apple
 * at it. ApplePickup then heals and cleanses a body of the attacker's team that touches the apple,
 * and sends SyncAppleHealEffect so clients flash an overlay on that body. In legacy mode, an
 * inventory hook attaches PerfectAppleBodyBehavior instead, which heals and cleanses its own body
 * on a cooldown that shortens with stacks. Init builds the eat effect before the apple prefab
 * because the pickup copies that reference.
 */
using BepInEx.Configuration;
using UnityEngine;
using RoR2;
using R2API;
using SolreFen.Modules;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using R2API.Networking.Interfaces;
using R2API.Networking;

namespace SolreFen.Content
{
    /// <summary>
    /// Item definition that builds the apple prefab, effects and display rules once in Init, then
    /// drives both modes through two global hooks that read the legacy setting on every call.
    /// </summary>
    public class PerfectApple : ItemBase<PerfectApple>
    {
        public override string ItemName => "Perfect Apple";

        public override string ItemInternalName => "PerfectApple";

        public override string ItemLangTokenName => "PERFECT_APPLE";

        /// <summary>
        /// Reads legacy.Value each time it is asked, so the pickup text matches whichever mode is
        /// active when the text is requested.
        /// </summary>
        public override string ItemPickupDesc
        {
            get
            {
                if (legacy.Value) return "Occasionally heal a small amount and cleanse all negative effects.";
                return "First hit drops an apple that heals and cleanses negative effects.";
            }
        }

        /// <summary>
        /// The legacy text describes the cooldown mode with a 30% reduction per extra stack,
        /// matching the 0.7 multiplier in PerfectAppleBodyBehavior.Activate; the default text
        /// describes per-stack healing, matching ApplePickup multiplying both terms by stackCount.
        /// </summary>
        public override string ItemFullDescription
        {
            get
            {
                if (legacy.Value) return "Every <style=cIsDamage>20</style> <style=cStack>(-30% per stack)</style> seconds, <style=cIsHealing>heal</style> for <style=cIsHealing>8</style> plus an additional <style=cIsHealing>3%</style> of <style=cIsHealing>maximum health</style>. Also <style=cIsUtility>cleanse</style> all negative effects. Includes debuffs, damage over time, and nearby projectiles.";

                return "The <style=cIsUtility>first hit</style> on each enemy drops an <style=cIsDamage>apple</style> that <style=cIsHealing>heals</style> for <style=cIsHealing>8<style=cStack>(+8 per stack)</style></style> plus an additional <style=cIsHealing>3%<style=cStack>(+3% per stack)</style></style> of <style=cIsHealing>maximum health</style>. Also <style=cIsUtility>cleanse</style> all negative effects. Includes debuffs, damage over time, and nearby projectiles.";
            }
        }

        public override string ItemLore
        {
            get
            {
                return "Order: Produce\nTracking Number: 267******\nEstimated Delivery: 03/5/2056\nShipping Method: Priority/Biological\nShipping Address: Shark Bluff, Treasure Peak, Venus\n\nI know you’re a bit of a fruit enthusiast, and I assure you that THIS is the best apple you’ll ever get the pleasure of sinking your teeth into. These are some of Earth’s oldest heirloom honeycrisp, and one of the only lineages to be entirely free of post-war genetic modification, untouched by the super insecticides of the 40s - their genome is a pristine, living relic, just as if it were pulled straight from a tree 100 years ago.\n\nI know it’s hard to find a good apple on Venus, and for all intents and purposes, these are perfect. The one thing they technically aren’t free of is preservative - but that’s much better than the alternative of your shipment arriving as a moldy, inedible mess. \n\nI still remember when we’d pick apples back together in that old orchard before everything changed. I hope this gift brings some of those memories back. Enjoy, and happy birthday.";
            }
        }

        public override ItemTier Tier => ItemTier.Tier2;

        public override string CorruptsItem => "";

        /// <summary>
        /// Loads the model from the asset bundle on every access; CreateItemDisplayRules relies on
        /// this to reach the same asset when it sets the normal texture.
        /// </summary>
        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlPerfectApple");

        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texPerfectAppleIcon");

        /// <summary>
        /// Display prefab assigned in CreateItemDisplayRules and used as the follower prefab for
        /// every body rule.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;

        //buffs
        public static BuffDef appleProccedBuff;

        //prefab
        public static GameObject applePrefab;

        //fx
        public static GameObject eatEffect;

        /// <summary>
        /// Overlay material that SyncAppleHealEffect applies on clients; it is created in
        /// CreateApple, so it is null until Init has run.
        /// </summary>
        public static Material healOverlay;

        /// <summary>
        /// When true, Activate plays the woodsprite heal impact effect instead of the apple crunch
        /// sound; ApplePickup does not read this setting.
        /// </summary>
        public static ConfigEntry<bool> alternateSFX;

        /// <summary>
        /// Mode switch read at call time by the descriptions and both hooks; true selects the
        /// cooldown body behaviour, false selects the first-hit apple drop.
        /// </summary>
        public static ConfigEntry<bool> legacy;

        /// <summary>
        /// The order matters here: CreateVisuals must run before CreateApple because CreateApple
        /// copies eatEffect into the pickup, and both must finish before Hooks so the damage hook
        /// never spawns an unbuilt prefab.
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
            // Reads GoldenApple's singleton instance, so GoldenApple must be initialized before
            // this is called or the access fails.
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/TitanGoldDuringTP/TitanGoldDuringTP.asset").WaitForCompletion(), ItemBase<GoldenApple>.instance.ItemDef, 1);
        }

        private void CreateApple()
        {
            // Registering the message type is what lets ApplePickup send SyncAppleHealEffect and
            // lets clients rebuild it on receipt.
            NetworkingAPI.RegisterMessageType<SyncAppleHealEffect>();

            // Works on an instantiated copy so the tint, ramp and boost changes below do not alter
            // the base game's shared material.
            healOverlay = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/ArmorReductionOnHit/matPulverizedOverlay.mat").WaitForCompletion());
            healOverlay.SetColor("_TintColor", Color.white);
            healOverlay.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampGhost.png").WaitForCompletion());
            healOverlay.SetFloat("_Boost", 20f);
            healOverlay.SetFloat("_AlphaBoost", 20f);
            healOverlay.SetFloat("_AlphaBias", 1f);

            appleProccedBuff = Buffs.AddNewBuff("buffRobAppleProcced", RobAssets.mainAssetBundle.LoadAsset<Sprite>("texBuffSteak"), Color.white, false, false, true);

            // The third argument registers the clone for networking, which NetworkServer.Spawn in
            // the damage hook needs before it can replicate the apple to clients.
            applePrefab = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Tooth/HealPack.prefab").WaitForCompletion(), "RobApple", true);

            // The base game's pickup component is swapped for ApplePickup, which keeps its base
            // object and team filter so that consuming the apple still destroys the whole prefab
            // and respects the team set at spawn.
            var oldHealthPickup = applePrefab.GetComponentInChildren<HealthPickup>();
            var appleHealthPickup = oldHealthPickup.gameObject.AddComponent<ApplePickup>();

            appleHealthPickup.baseObject = oldHealthPickup.baseObject;
            appleHealthPickup.teamFilter = oldHealthPickup.teamFilter;
            // eatEffect is already built at this point because Init calls CreateVisuals first; if
            // that order is reversed, this field stays null and the pickup skips its effect.
            appleHealthPickup.pickupEffect = eatEffect;

            // Removing the old component stops the original heal pack logic from also firing when
            // the apple is touched.
            UnityEngine.Object.Destroy(oldHealthPickup);

            VelocityRandomOnStart velocityRandom = applePrefab.GetComponentInChildren<VelocityRandomOnStart>();

            // A 360 degree cone lets the apple fly off in any direction when it spawns, at a
            // random speed between 5 and 25.
            velocityRandom.coneAngle = 360f;
            velocityRandom.minSpeed = 5f;
            velocityRandom.maxSpeed = 25f;

            // The apple model is a copy parented under the prefab root so it moves with the
            // pickup, scaled by 3 relative to that root.
            var crunch = UnityEngine.Object.Instantiate(RobAssets.mainAssetBundle.LoadAsset<GameObject>("PerfectAppleEffect"));
            RobAssets.ConvertAllRenderersToHopooShader(crunch);
            crunch.GetComponentInChildren<MeshRenderer>().material.SetTexture("_NormalTex", Addressables.LoadAssetAsync<Texture>("RoR2/DLC1/Gup/texGup_Normal.png").WaitForCompletion());
            crunch.transform.parent = applePrefab.transform;
            crunch.transform.localPosition = new Vector3(0, 0, 0);
            crunch.transform.localRotation = Quaternion.Euler(new Vector3(0, 0, 0));
            crunch.transform.localScale = Vector3.one * 3f;

            // These Find paths follow the cloned heal pack's hierarchy; if a child is renamed or
            // missing, Find returns null and the chained call throws during Init.
            applePrefab.transform.Find("HealthOrbEffect/VFX").localScale = Vector3.one * 2.5f;

            applePrefab.transform.Find("HealthOrbEffect/TrailParent").gameObject.SetActive(false);
            applePrefab.transform.Find("HealthOrbEffect/VFX/Core").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/LunarWisp/matLunarWispBombInChargeRings.mat").WaitForCompletion();

            applePrefab.transform.Find("HealthOrbEffect/VFX/PulseGlow").localScale = Vector3.one * 0.75f;
        }

        private void CreateConfig(ConfigFile config)
        {
            // Both entries share one config section; callers read .Value at use time rather than
            // caching it, so the latest value is always the one used.
            alternateSFX = Config.BindAndOptions(
                 "Item: PerfectApple",
                 "Alternate SFX",
                 false,
                 "Replaces the apple crunch sound with the Gnarled Woodsprite activation sound");

            legacy = Config.BindAndOptions(
                 "Item: PerfectApple",
                 "Legacy",
                 false,
                 "Restores the old pre 1.5.0 effect");
        }

        private void CreateVisuals()
        {
            // The ring material is copied and tinted green so the Railgunner asset itself stays
            // unchanged.
            Material ringMat = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/DLC1/Railgunner/matRailgunRings.mat").WaitForCompletion());
            ringMat.SetColor("_TintColor", new Color(30f / 255f, 95f / 255f, 24f / 255f, 1f));

            // Unlike the apple, this clone is not network-registered; it is spread through
            // EffectManager, which needs the components added below.
            eatEffect = PrefabAPI.InstantiateClone(RobAssets.mainAssetBundle.LoadAsset<GameObject>("AppleEatEffect"), "RobAppleEatEffect", false);
            eatEffect.transform.Find("Ring").GetComponent<ParticleSystemRenderer>().material = ringMat;
            eatEffect.transform.Find("Ring/Ring").GetComponent<ParticleSystemRenderer>().material = ringMat;
            eatEffect.transform.Find("Ring/Flash").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matGenericFlash.mat").WaitForCompletion();

            RobAssets.ConvertAllRenderersToHopooShader(eatEffect.transform.Find("Apple").gameObject);

            // DestroyOnTimer removes each spawned instance after one second, including the copies
            // Activate instantiates directly and parents to a body.
            eatEffect.AddComponent<DestroyOnTimer>().duration = 1f;
            eatEffect.AddComponent<EffectComponent>();
            eatEffect.AddComponent<VFXAttributes>();

            // Registers the effect together with its sound event name, so that
            // EffectManager.SpawnEffect in ApplePickup can find it and play the crunch sound.
            RobAssets.AddNewEffectDef(eatEffect, "sfx_rob_apple");
        }

        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            // Sets up the display prefab once with an ItemDisplay and the same normal texture as
            // the pickup model, so every rule below shares one configured follower.
            ItemBodyModelPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayPerfectApple");

            ItemBodyModelPrefab.AddComponent<ItemDisplay>().rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);
            ItemBodyModelPrefab.GetComponentInChildren<MeshRenderer>().material.SetTexture("_NormalTex", Addressables.LoadAssetAsync<Texture>("RoR2/DLC1/Gup/texGup_Normal.png").WaitForCompletion());

            ItemModel.GetComponentInChildren<MeshRenderer>().material.SetTexture("_NormalTex", Addressables.LoadAssetAsync<Texture>("RoR2/DLC1/Gup/texGup_Normal.png").WaitForCompletion());

            // Each entry is keyed by a body or model name and parents the display prefab to a
            // named child transform; position, angles and scale are local to that child, so values
            // differ widely between bodies.
            ItemDisplayRuleDict displayRules = new ItemDisplayRuleDict();

            displayRules.Add("mdlCommandoDualies", new ItemDisplayRule[]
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
            displayRules.Add("mdlHuntress", new ItemDisplayRule[]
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
            displayRules.Add("mdlToolbot", new ItemDisplayRule[]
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
            displayRules.Add("mdlEngi", new ItemDisplayRule[]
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
            displayRules.Add("mdlMage", new ItemDisplayRule[]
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
            displayRules.Add("mdlMerc", new ItemDisplayRule[]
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
            displayRules.Add("mdlTreebot", new ItemDisplayRule[]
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
            displayRules.Add("mdlLoader", new ItemDisplayRule[]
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
            displayRules.Add("mdlCroco", new ItemDisplayRule[]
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
            displayRules.Add("mdlCaptain", new ItemDisplayRule[]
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
            displayRules.Add("mdlBandit2", new ItemDisplayRule[]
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
            displayRules.Add("RobDriverBody", new ItemDisplayRule[]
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
            displayRules.Add("RobRavagerBody", new ItemDisplayRule[]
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
            displayRules.Add("RobHunkBody", new ItemDisplayRule[]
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
            displayRules.Add("RobBelmontBody", new ItemDisplayRule[]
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
            // Uses exactly the same transform values as the RobBelmontBody rule above.
            displayRules.Add("RobDanteBody", new ItemDisplayRule[]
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
            displayRules.Add("RocketRacBody", new ItemDisplayRule[]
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
            displayRules.Add("Executioner2Body", new ItemDisplayRule[]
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
            displayRules.Add("NemCommandoBody", new ItemDisplayRule[]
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
            displayRules.Add("ChirrBody", new ItemDisplayRule[]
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
            displayRules.Add("NemMercBody", new ItemDisplayRule[]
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
            

            // Bodies with no entry in this dictionary show no apple on their model.
            return displayRules;
        }

        /// <summary>
        /// Both hooks are installed whatever the legacy setting is, and each checks legacy.Value
        /// inside, so one install serves both modes.
        /// </summary>
        public override void Hooks()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;


            On.RoR2.CharacterBody.OnInventoryChanged += CharacterBody_OnInventoryChanged;

        }

        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // The original damage runs first, so the victim has already taken the hit (and may be
            // dead) by the time the apple logic decides whether to drop.
            orig(self, damageInfo);
            // Lacking appleProccedBuff is what makes the drop first-hit-only: the buff is added
            // only after a successful roll, so a failed roll leaves the victim able to drop an
            // apple on a later hit.
            if(!legacy.Value && damageInfo.attacker && self && self.body && !self.body.HasBuff(appleProccedBuff) && damageInfo.attacker.GetComponent<CharacterBody>())
            {
                var attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                if (attackerBody.inventory && attackerBody.master)
                {
                    // Zero stacks means the attacker lacks the item, so nothing happens; the same
                    // count later sets the apple's healing.
                    var stack = attackerBody.inventory.GetItemCountEffective(instance.ItemDef);
                    if(stack > 0)
                    {
                        // The chance scales with the hit's proc coefficient and uses the attacker
                        // master's luck; for example, a coefficient of 0.5 gives a 50% roll, and a
                        // zero-damage hit never drops.
                        if (damageInfo.damage > 0f && Util.CheckRoll(100f * damageInfo.procCoefficient, attackerBody.master))
                        {
                            self.body.AddBuff(appleProccedBuff);
                            var pos = self.body.corePosition;
                            // Spawns at the victim's core position with a random rotation, after
                            // which VelocityRandomOnStart throws the apple away from that point.
                            GameObject apple = UnityEngine.Object.Instantiate(applePrefab, pos, UnityEngine.Random.rotation);
                            TeamFilter teamFilter = apple.GetComponent<TeamFilter>();
                            if (teamFilter)
                            {
                                // Setting the filter to the attacker's team means only that team's
                                // bodies pass ApplePickup's team check.
                                teamFilter.teamIndex = attackerBody.teamComponent.teamIndex;
                            }

                            // Maps the stack count from the range 1 to 99 onto a scale of 1 to 5;
                            // for example, 1 stack gives scale 1 and 50 stacks give 1 + 49/98 × 4
                            // = 3.
                            float stackScale = Util.Remap(attackerBody.inventory.GetItemCountEffective(instance.ItemDef), 1, 99, 1, 5);

                            apple.transform.localScale = Vector3.one * stackScale;

                            ApplePickup pickup = apple.GetComponentInChildren<ApplePickup>();

                            // Heal amount is fixed here at spawn time, so items gained or lost
                            // after the drop do not change this apple.
                            if (pickup) pickup.stackCount = stack;


                            // Setting team, scale and stack count before Spawn makes them part of
                            // the object when it is spawned on the server.
                            NetworkServer.Spawn(apple);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the base inventory update and only on the server; in legacy mode it hands the
        /// current item count to AddItemBehavior, which manages the PerfectAppleBodyBehavior on
        /// that body.
        /// </summary>
        private static void CharacterBody_OnInventoryChanged(On.RoR2.CharacterBody.orig_OnInventoryChanged orig, CharacterBody self)
        {
            orig(self);
            if (self && NetworkServer.active)
            {
                // When legacy is false this call is skipped entirely, so the hook neither adds nor
                // removes the behaviour.
                if (legacy.Value) self.AddItemBehavior<PerfectAppleBodyBehavior>(self.inventory.GetItemCount(instance.ItemDef));
            }
        }
    }

    /// <summary>
    /// Legacy-mode component on a body that heals and cleanses that body every time its cooldown
    /// runs out.
    /// </summary>
    public class PerfectAppleBodyBehavior : CharacterBody.ItemBehavior
    {
        /// <summary>
        /// Cooldown in seconds for one stack, before the per-stack reduction in Activate.
        /// </summary>
        private static readonly float baseCooldown = 20f;

        /// <summary>
        /// Starts at zero, so the first enabled FixedUpdate activates at once and then sets the
        /// real cooldown.
        /// </summary>
        private float currentCooldown;

        /// <summary>
        /// Listeners receive this component once when it is disabled, and the list is cleared right
        /// after.
        /// </summary>
        public event System.Action<PerfectAppleBodyBehavior> onDisabled;

        private void Awake()
        {
            // The component starts disabled, so FixedUpdate does not run until something enables
            // it.
            enabled = false;
        }

        private void OnEnable()
        {
            // Only acts if this object carries a Rigidbody; the direction comes from
            // insideUnitSphere, so the resulting speed can be anywhere from zero up to 22.
            Rigidbody rigidbody = GetComponent<Rigidbody>();
            if ((bool)rigidbody)
            {
                float magnitude = Random.Range(6f, 22f);
                Vector3 vector = Random.insideUnitSphere;
                rigidbody.velocity = vector * magnitude;
            }
        }

        private void OnDisable()
        {
            // The event is copied to a local first, so the invocation uses one fixed set of
            // listeners; clearing it afterwards stops a later disable from calling them again.
            System.Action<PerfectAppleBodyBehavior> action = this.onDisabled;
            if (action != null)
            {
                action(this);
            }
            this.onDisabled = null;
        }

        private void FixedUpdate()
        {
            // Falls back to the CharacterBody on this object if body was not set, then skips the
            // tick entirely without a master or an inventory, so the cooldown freezes instead of
            // running down.
            if (!(bool)this.body)
            {
                this.body = GetComponent<CharacterBody>();
            }
            if (!(bool)this.body || !(bool)this.body.master)
            {
                return;
            }
            if (!(bool)this.body.inventory)
            {
                return;
            }
            currentCooldown -= Time.fixedDeltaTime;
            // Activate resets currentCooldown, so a tick that reaches zero triggers exactly one
            // activation.
            if (currentCooldown <= 0f)
            {
                this.Activate();
            }
        }

        private void Activate()
        {
            currentCooldown = baseCooldown;
            // Reads the current count on every activation, so stacks gained between activations
            // change the next cooldown.
            int itemCount = body.inventory.GetItemCount(PerfectApple.instance.ItemDef);

            // Multiplies by 0.7 once for each stack beyond the first; for example, 3 stacks give
            // 20 × 0.7 × 0.7 = 9.8 seconds, and 1 stack keeps 20.
            for (int i = 1; i < itemCount; i++)
            {
                currentCooldown *= .7f;
            }

            GameObject effect;
            // The woodsprite effect is sent through EffectManager with transmit set to true, while
            // the default crunch sound plays only on the machine running this method.
            if (PerfectApple.alternateSFX.Value)
            {
                EffectManager.SimpleImpactEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/WoodSpriteHeal"), body.corePosition, Vector3.up, true);
            }
            else Util.PlaySound("sfx_rob_apple", this.gameObject);

            // Healing and cleansing change game state, so they run only on the server; the sound
            // and the eat effect around this block do not check this.
            if (NetworkServer.active)
            {
                // Heals a flat 8 plus 3% of full health; for example, 500 full health gives 8 + 15
                // = 23.
                body.healthComponent.Heal(8f + body.healthComponent.fullHealth * 0.03f, default(ProcChainMask), true);
                // With these flags, regular buffs are kept while debuffs, damage over time and
                // nearby projectiles are cleared, as the item description states.
                Util.CleanseBody(body, true, false, true, true, true, true);
            }

            // The effect is parented to the body so it follows it, and DestroyOnTimer on eatEffect
            // removes it after one second.
            effect = UnityEngine.Object.Instantiate(PerfectApple.eatEffect, this.body.corePosition, this.body.transform.rotation);
            effect.transform.parent = this.body.transform;
        }
    }

    /// <summary>
    /// Pickup placed on the cloned heal pack that heals and cleanses the first body of the matching
    /// team to touch it, then destroys the whole apple.
    /// </summary>
    public class ApplePickup : MonoBehaviour
    {
        /// <summary>
        /// Flat heal per stack; with stackCount 2 and 500 full health, the heal is 8 × 2 + 500 ×
        /// 0.03 × 2 = 46.
        /// </summary>
        public float flatHealing = 8f;

        public float fractionalHealing = 0.03f;

        /// <summary>
        /// Set by the damage hook from the attacker's effective item count; it multiplies both the
        /// flat and the fractional heal.
        /// </summary>
        public int stackCount = 1;

        [Tooltip("The base object to destroy when this pickup is consumed.")]
        public GameObject baseObject;

        [Tooltip("The team filter object which determines who can pick up this pack.")]
        public TeamFilter teamFilter;

        public GameObject pickupEffect;

        /// <summary>
        /// Destroy only takes effect at the end of the frame, so this flag stops several colliders,
        /// or several trigger callbacks in one step, from consuming the same apple twice.
        /// </summary>
        private bool alive = true;

        private void OnTriggerStay(Collider other)
        {
            // Only the server consumes apples, and the team has to match the filter set at spawn,
            // so apples dropped for one team are ignored by others.
            if (NetworkServer.active && alive && TeamComponent.GetObjectTeam(other.gameObject) == teamFilter.teamIndex)
            {
                // The collider has to sit on the same object as a CharacterBody; colliders on
                // child parts of a body do not count.
                CharacterBody component = other.GetComponent<CharacterBody>();
                if ((bool)component)
                {
                    component.OnPickup(CharacterBody.PickupClass.Minor);
                    HealthComponent healthComponent = component.healthComponent;
                    if ((bool)healthComponent)
                    {
                        // The flat and fractional terms are both scaled by stackCount, so each
                        // stack adds 8 plus 3% of full health.
                        component.healthComponent.Heal(flatHealing * stackCount + (healthComponent.fullHealth * fractionalHealing) * stackCount, default(ProcChainMask), true);

                        if ((bool)pickupEffect)
                        {
                            EffectManager.SpawnEffect(pickupEffect, new EffectData
                            {
                                origin = base.transform.position
                            }, true);
                        }
                    }

                    // The cleanse runs even if the body has no HealthComponent, since it sits
                    // outside the heal check.
                    Util.CleanseBody(component, true, false, true, true, true, true);

                    NetworkIdentity networkIdentity = component.GetComponent<NetworkIdentity>();
                    // Clients get the heal overlay through this message; it is sent only if the
                    // body has a NetworkIdentity whose netId they can resolve.
                    if (networkIdentity) new SyncAppleHealEffect(networkIdentity.netId, component.gameObject).Send(NetworkDestination.Clients);

                    // Reports a pickup with PickupIndex.none so that global pickup listeners fire
                    // without an item being given.
                    GlobalEventManager.OnCharacterPickupItem(component, PickupIndex.none, 1);
                    // Destroys the base object copied from the original heal pack, which removes
                    // the entire apple rather than just this component.
                    Destroy(baseObject);
                    alive = false;
                }
            }
        }
    }

    /// <summary>
    /// Server-to-client message that asks each client to flash the heal overlay on the body
    /// identified by the network id.
    /// </summary>
    internal class SyncAppleHealEffect : INetMessage, ISerializableObject
    {
        private NetworkInstanceId netId;

        private GameObject target;

        /// <summary>
        /// NetworkingAPI needs a parameterless constructor to create the message on the receiving
        /// side before calling Deserialize.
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
            // Fields are read back in the same order Serialize writes them; changing the order in
            // one method without the other corrupts the message.
            netId = reader.ReadNetworkId();
            target = reader.ReadGameObject();
        }

        public void OnReceived()
        {
            // Resolves the body from its network id; if the object no longer exists on this
            // client, the effect is skipped.
            GameObject body = Util.FindNetworkObject(netId);
            if (!body) return;
            ModelLocator modelLocator = body.GetComponent<ModelLocator>();
            if (modelLocator && modelLocator.modelTransform)
            {
                // The overlay lasts half a second, with its alpha easing from 1 down to 0, using
                // the healOverlay material built in CreateApple, and removes itself when it ends.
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
}
