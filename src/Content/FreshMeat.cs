/*
 * Defines a tier-2 damage item whose holders drop a steak pickup wherever they kill an enemy.
 * Touching the steak grants stacks of a buff, and each skill-sourced hit spends one stack to force
 * a critical strike. Init binds config first, since building the pickup reads the SFX setting,
 * then sets up language, the item definition, pickup assets and the event hooks. The death hook
 * spawns a networked clone of the heal-pack prefab; its MeatPickup adds stacks on the server,
 * capped at three per copy, and in the default mode sends SyncMeatEffect so clients flash a crit
 * overlay. The damage hook reads and removes the buff before the game's own damage processing
 * runs.
 */
using R2API;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;
using SolreFen.Modules;
using SolreFen.Content;
using BepInEx.Configuration;
using UnityEngine.AddressableAssets;
using RoR2.Projectile;
using UnityEngine.ResourceManagement.AsyncOperations;
using R2API.Networking.Interfaces;
using R2API.Networking;

namespace SolreFen.Content
{
    /// <summary>
    /// The static fields are filled once by Init and shared by the pickup, the damage hook and the
    /// network message, so they hold values only after Init has run.
    /// </summary>
    public class FreshMeat : ItemBase<FreshMeat>
    {        
        /// <summary>
        /// One display model is shared by every rule in CreateItemDisplayRules; it is loaded and
        /// given an ItemDisplay component there.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;
        /// <summary>
        /// Networked clone of the heal pack, spawned at each qualifying kill.
        /// </summary>
        public static GameObject meatPrefab;
        public static GameObject meatOrbEffect;
        /// <summary>
        /// Stacking charge counter: each AddBuff adds one stack, and the damage hook removes one
        /// per skill hit.
        /// </summary>
        public static BuffDef meatBuff;
        /// <summary>
        /// A private copy of the full-crit material, tinted white, used by both the body behavior
        /// and the client flash.
        /// </summary>
        public static Material meatOverlay;
        /// <summary>
        /// This setting is read on every pickup touch, so a change applies without rebuilding the
        /// prefab.
        /// </summary>
        public static ConfigEntry<bool> lingeringMeat;
        /// <summary>
        /// This setting is read only once, while the pickup effect is built, so changing it later
        /// does not alter the registered effect.
        /// </summary>
        public static ConfigEntry<bool> enableSFX;
        public override string ItemName => "Well-Done Steak";

        public override string ItemInternalName => "FreshMeat";

        public override string ItemLangTokenName => "FRESHMEAT";

        public override string ItemPickupDesc => "Drop freshly cooked steaks on kill that make your next 3 skills 'Critically Strike'.";

        /// <summary>
        /// The numbers here match the cap in MeatPickup: three charges per copy held.
        /// </summary>
        public override string ItemFullDescription => $"Killing an enemy drops a <style=cIsDamage>steak</style> that makes your next " +
                                                      $"<style=cIsUtility>3<style=cStack>(+3 per stack)</style> skills</style> " +
                                                      $"guaranteed to '<style=cIsDamage>Critically Strike</style>', dealing <style=cIsDamage>double damage</style>.";

        public override string ItemLore => "";

        public override ItemTier Tier => ItemTier.Tier2;

        public override ItemTag[] ItemTags { get; set; } = new ItemTag[] { ItemTag.Damage };

        public override string CorruptsItem => "";

        /// <summary>
        /// The expression-bodied property calls LoadAsset on every access rather than caching the
        /// result.
        /// </summary>
        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlFreshMeat");

        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texFreshMeatIcon");

        /// <summary>
        /// CreateConfig must run before CreateMeat, because CreateMeat reads enableSFX.Value, which
        /// stays null until bound. Hooks comes last, so the hooks never see a null meatBuff or
        /// meatPrefab.
        /// </summary>
        public override void Init(ConfigFile config)
        {
            CreateConfig(config);
            CreateLang();
            CreateItem();
            CreateMeat();
            Hooks();
        }

        /// <summary>
        /// Each WaitForCompletion blocks until the addressable asset has loaded, so real defs are
        /// passed in. The FlatHealth def is loaded again for every call. This item's own def is
        /// passed first in the first call and third in the other four.
        /// </summary>
        protected override void CreateCraftableDef()
        {
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Icicle/Icicle.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/FlatHealth/FlatHealth.asset").WaitForCompletion(), 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/FlatHealth/FlatHealth.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/IgniteOnKill/IgniteOnKill.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/FlatHealth/FlatHealth.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC1/StrengthenBurn/StrengthenBurn.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/FlatHealth/FlatHealth.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ExplodeOnDeath/ExplodeOnDeath.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/FlatHealth/FlatHealth.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ElementalRings/FireRing.asset").WaitForCompletion(), ItemDef, 1);
        }

        private void CreateMeat() {
            // The message type is registered here, before any SyncMeatEffect can be sent from a
            // pickup.
            NetworkingAPI.RegisterMessageType<SyncMeatEffect>();
            // The buff is created here, so meatBuff is null until CreateMeat runs.
            meatBuff = Buffs.AddNewBuff("buffRobMeat",RobAssets.mainAssetBundle.LoadAsset<Sprite>("texBuffSteak"), Color.white, true, false, false);
            // The true argument registers the clone as a network prefab, which NetworkServer.Spawn
            // in the death hook depends on.
            meatPrefab = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Tooth/HealPack.prefab").WaitForCompletion(), "RobMeat", true);
            // The ammo-pack pickup burst is cloned, so the edits below leave the stock asset
            // untouched.
            var pickupEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Bandolier/AmmoPackPickupEffect.prefab").WaitForCompletion(), "RobMeatPickupEffect", true);
            // Hiding the Shells child leaves only the ring, which then gets the lifesteal trail
            // material.
            pickupEffect.transform.Find("Shells").gameObject.SetActive(false);
            pickupEffect.transform.Find("Ring").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/LifestealOnHit/matLifeStealOnHitAuraTrails.mat").WaitForCompletion();

            // The effect def is registered once, with the chomp sound only when SFX was enabled at
            // load time.
            if (enableSFX.Value) RobAssets.AddNewEffectDef(pickupEffect, "sfx_rob_chomp");
            else RobAssets.AddNewEffectDef(pickupEffect);

            // The heal pack's HealthPickup is replaced by MeatPickup. Its baseObject and
            // teamFilter references are copied first, and then it is destroyed so that touching
            // the steak no longer heals.
            HealthPickup healthPickup = meatPrefab.GetComponentInChildren<HealthPickup>();
            SolreFen.Content.MeatPickup pickup = healthPickup.gameObject.AddComponent<SolreFen.Content.MeatPickup>();
            pickup.baseObject = healthPickup.baseObject;
            pickup.teamFilter = healthPickup.teamFilter;
            pickup.pickupEffect = pickupEffect;
            GameObject.Destroy(healthPickup);

            // The steak model is converted to the game's shader and parented at the prefab origin
            // with unit scale, so it follows the per-kill scaling applied to the root.
            GameObject steakEffect = GameObject.Instantiate(RobAssets.mainAssetBundle.LoadAsset<GameObject>("FreshMeatEffect"));
            RobAssets.ConvertAllRenderersToHopooShader(steakEffect);

            steakEffect.transform.parent = meatPrefab.transform;
            steakEffect.transform.localPosition = new Vector3(0, 0, 0);
            steakEffect.transform.localRotation = Quaternion.Euler(new Vector3(0, 0, 0));
            steakEffect.transform.localScale = Vector3.one;
            // The heal orb's glow is enlarged 2.5 times and its trail, core and pulse are
            // recolored. These paths must match children of the heal-pack prefab, or Find returns
            // null.
            meatPrefab.transform.Find("HealthOrbEffect/VFX").localScale = Vector3.one * 2.5f;
            meatPrefab.transform.Find("HealthOrbEffect/TrailParent/Trail").GetComponent<TrailRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/DLC1/PrimarySkillShuriken/matShurikenTrail.mat").WaitForCompletion();
            meatPrefab.transform.Find("HealthOrbEffect/VFX/Core").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/TeamWarCry/matTeamWarCryRings02.mat").WaitForCompletion();
            // ParticleSystem.main is a struct view, so assigning startColor through it writes
            // straight into the particle system.
            var main = meatPrefab.transform.Find("HealthOrbEffect/VFX/PulseGlow").GetComponent<ParticleSystem>().main;
            main.startColor = new ParticleSystem.MinMaxGradient { mode = ParticleSystemGradientMode.Color, color = Color.red };
            // Instantiating the material gives a private copy, so tinting it white leaves the
            // stock full-crit material unchanged.
            meatOverlay = GameObject.Instantiate<Material>(Addressables.LoadAssetAsync<Material>("RoR2/Base/CritOnUse/matFullCrit.mat").WaitForCompletion());
            meatOverlay.SetColor("_TintColor", Color.white);
        }
        private void CreateConfig(ConfigFile config) {
            // Lingering mode defaults to off and SFX defaults to on.
            lingeringMeat = Config.BindAndOptions("Item: FreshMeat", "Lingering Meat", false, "If true, meat will not be consumed unless you have room for more stacks.", false);
            enableSFX = Config.BindAndOptions("Item: FreshMeat", "Enable SFX", true, "Set to false to disable the meat SFX", true);
        }
        /// <summary>
        /// Each entry maps a body or model name to one parented prefab on a named child transform,
        /// with offsets, angles and a uniform scale tuned to that skeleton.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            ItemBodyModelPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayFreshMeat");
            // ItemDisplay needs its list of renderers, which Utils.ItemDisplaySetup builds from
            // the prefab.
            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab);
            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();
            rules.Add("mdlCommandoDualies", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "Pelvis",
           localPos = new Vector3(0.00595F, -0.05929F, 0.22566F),
           localAngles = new Vector3(54.556F, 40.95176F, 305.756F),
           localScale = new Vector3(0.07975F, 0.07975F, 0.07975F)
        }
            });
            rules.Add("mdlHuntress", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "Pelvis",

           localPos = new Vector3(0.00000F, -0.08703F, 0.14618F),
           localAngles = new Vector3(4.05035F, 30.11377F, 278.65000F),
           localScale = new Vector3(0.05912F, 0.05912F, 0.05912F)
        }
            });
            rules.Add("mdlToolbot", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "Chest",
           localPos = new Vector3(-0.15583F, 2.72121F, -0.46965F),
           localAngles = new Vector3(0.48756F, 22.05969F, 268.79710F),
           localScale = new Vector3(0.63697F, 0.63697F, 0.63697F)
        }
            });
            rules.Add("mdlEngi", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "CannonHeadR",
           localPos = new Vector3(0.00000F, -0.03894F, -0.00760F),
           localAngles = new Vector3(0.00000F, 0.00000F, 0.00000F),
           localScale = new Vector3(0.09299F, 0.09299F, 0.09299F)
        }
            });
            rules.Add("mdlMage", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "Chest",
           localPos = new Vector3(0.12002F, 0.37970F, -0.15628F),
           localAngles = new Vector3(5.17962F, 332.73540F, 92.43581F),
           localScale = new Vector3(0.04496F, 0.04496F, 0.04496F)
        }
            });
            rules.Add("mdlMerc", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "Pelvis",
           localPos = new Vector3(-0.02208F, 0.07495F, 0.12644F),
           localAngles = new Vector3(357.66150F, 16.34547F, 271.84240F),
           localScale = new Vector3(0.07689F, 0.07689F, 0.07689F)
        }
            });
            rules.Add("mdlTreebot", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "Eye",
           localPos = new Vector3(-0.01561F, 0.80158F, 0.32840F),
           localAngles = new Vector3(4.73331F, 31.66467F, 283.33230F),
           localScale = new Vector3(0.13783F, 0.13783F, 0.13783F)
        }
            });
            rules.Add("mdlLoader", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "MechHandL",
           localPos = new Vector3(0.00000F, 0.23896F, 0.03030F),
           localAngles = new Vector3(332.31320F, 0.00000F, 0.00000F),
           localScale = new Vector3(0.14219F, 0.14219F, 0.14219F)
        }
            });
            rules.Add("mdlCroco", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "Head",
           localPos = new Vector3(-0.09623F, 3.35012F, 1.49062F),
           localAngles = new Vector3(0.80864F, 24.04765F, 268.18850F),
           localScale = new Vector3(0.86606F, 0.86606F, 0.86606F)
        }
            });
            rules.Add("mdlCaptain", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "HandL",
           localPos = new Vector3(0.00300F, 0.23917F, 0.00304F),
           localAngles = new Vector3(336.29790F, 45.00000F, 0.00000F),
           localScale = new Vector3(0.11047F, 0.11047F, 0.11047F)
        }
            });
            rules.Add("mdlBandit2", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "Pelvis",
           localPos = new Vector3(0.26075F, -0.03148F, -0.03080F),
           localAngles = new Vector3(18.09916F, 180.00000F, 187.89670F),
           localScale = new Vector3(0.04879F, 0.04879F, 0.04879F)
        }
            });
            rules.Add("RobDriverBody", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "Pelvis",
           localPos = new Vector3(0.23055F, 0.03596F, -0.03267F),
           localAngles = new Vector3(42.27256F, 180.00000F, 180.00000F),
           localScale = new Vector3(0.04879F, 0.04879F, 0.04879F)
        }
            });
            rules.Add("RobRavagerBody", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "Sword",
           localPos = new Vector3(0.00000F, -0.15891F, -0.01772F),
           localAngles = new Vector3(27.05436F, 180.00000F, 180.00000F),
           localScale = new Vector3(0.04879F, 0.04879F, 0.04879F)
        }
            });
            rules.Add("RobHunkBody", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "Chest",
           localPos = new Vector3(2.63505F, -5.59836F, -22.80815F),
           localAngles = new Vector3(339.8856F, 56.34206F,354.8722F),
           localScale = new Vector3(4.21019F, 4.21019F, 4.21019F)
        }
            });
            rules.Add("RobBelmontBody", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "Pelvis",
           localPos = new Vector3(0.23751F, 0.03448F, 0.12381F),
           localAngles = new Vector3(22.23837F, 49.10057F, 194.0074F),
           localScale = new Vector3(0.04738F, 0.04738F, 0.04738F)
        }
            });
            // This entry uses the same child and transform values as RobBelmontBody.
            rules.Add("RobDanteBody", new ItemDisplayRule[]
   {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "Pelvis",
           localPos = new Vector3(0.23751F, 0.03448F, 0.12381F),
           localAngles = new Vector3(22.23837F, 49.10057F, 194.0074F),
           localScale = new Vector3(0.04738F, 0.04738F, 0.04738F)
        }
   });
            rules.Add("Executioner2Body", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "Pelvis",
           localPos = new Vector3(-0.25118F, -0.00750F, 0.00241F),
           localAngles = new Vector3(17.83035F, 180.00000F, 163.00850F),
           localScale = new Vector3(0.04957F, 0.04957F, 0.04957F)
        }
            });
            rules.Add("NemCommandoBody", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "Pelvis",
           localPos = new Vector3(0.18887F, -0.00058F, 1.03965F),
           localAngles = new Vector3(359.96140F, 348.64380F, 89.80801F),
           localScale = new Vector3(0.35303F, 0.35303F, 0.35303F)
        }
            });
            rules.Add("ChirrBody", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "ShoulderL",
           localPos = new Vector3(0.27618F, 0.37767F, 0.00000F),
           localAngles = new Vector3(11.86533F, 176.08560F, 161.59310F),
           localScale = new Vector3(0.16852F, 0.16852F, 0.16852F)
        }
            });
            rules.Add("NemMercBody", new ItemDisplayRule[]
            {
        new ItemDisplayRule
        {
           ruleType = ItemDisplayRuleType.ParentedPrefab,
           followerPrefab = ItemBodyModelPrefab,
           childName = "Pelvis",
           localPos = new Vector3(-0.25606F, 0.10018F, -0.07686F),
           localAngles = new Vector3(15.82455F, 180.00000F, 171.89650F),
           localScale = new Vector3(0.05858F, 0.05858F, 0.05858F)
        }
            });
            return rules;
        }

        public override void Hooks()
        {            
            // onCharacterDeathGlobal is a plain event, while TakeDamageProcess is a MonoMod On
            // hook that wraps the game method; each is added once.
            GlobalEventManager.onCharacterDeathGlobal += GlobalEventManager_onCharacterDeathGlobal;
            On.RoR2.HealthComponent.TakeDamageProcess += HealthComponent_TakeDamageProcess;
            On.RoR2.CharacterBody.OnInventoryChanged += CharacterBody_OnInventoryChanged;
        }

        private static void CharacterBody_OnInventoryChanged(On.RoR2.CharacterBody.orig_OnInventoryChanged orig, CharacterBody self)
        {
            orig(self);
            if (self && NetworkServer.active)
            {
                self.AddItemBehavior<FreshMeatBodyBehavior>(self.inventory.GetItemCount(FreshMeat.instance.ItemDef));
            }
        }

        /// <summary>
        /// The check runs before orig, so the forced crit is seen by the game's own damage math.
        /// One stack is spent per damage instance whose damage source counts as a skill, so a skill
        /// that hits three times spends three stacks. Hits from non-skill sources leave the stacks
        /// alone.
        /// </summary>
        private static void HealthComponent_TakeDamageProcess(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent self, DamageInfo damageInfo)
        {
            if (self)
            {
                if (damageInfo.attacker)
                {
                    CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                    if (attackerBody)
                    {
                        if (attackerBody.HasBuff(meatBuff))
                        {
                            if (damageInfo.damageType.IsDamageSourceSkillBased)
                            {
                                attackerBody.RemoveBuff(meatBuff);
                                // A stack is spent even when the hit had already rolled a crit.
                                damageInfo.crit = true;
                            }
                        }
                    }
                }
            }
            orig(self, damageInfo);
        }

        /// <summary>
        /// Only killers holding at least one copy drop a steak. The victim's core position is
        /// preferred, with the hit position used when the victim body is gone.
        /// </summary>
        private static void GlobalEventManager_onCharacterDeathGlobal(DamageReport damageReport)
        {
            if (damageReport.attacker && damageReport.attackerBody)
            {
                if (damageReport.attackerBody.inventory)
                {

                    int count = damageReport.attackerBody.inventory.GetItemCount(FreshMeat.instance.ItemDef);
                    if (count > 0)
                    {
                        Vector3 deathPosition = damageReport.damageInfo.position;
                        if (damageReport.victimBody)
                            deathPosition = damageReport.victimBody.corePosition;
                        GameObject gameObject = GameObject.Instantiate(meatPrefab, deathPosition, UnityEngine.Random.rotation);
                        TeamFilter teamFilter = gameObject.GetComponent<TeamFilter>();
                        // The steak takes the killer's team, which MeatPickup compares against
                        // whoever touches it.
                        if (teamFilter)
                            teamFilter.teamIndex = damageReport.attackerTeamIndex;
                        MeatPickup meatPickup = gameObject.GetComponentInChildren<MeatPickup>();
                        // meatCount records the killer's copy count on the pickup.
                        if (meatPickup)
                            meatPickup.meatCount = count;
                        // Scale maps the killer's copy count linearly from 1..99 onto 1..5: one
                        // copy gives 1, and fifty give 1 + 49/98 × 4 = 3.
                        float scaleMult = Util.Remap(count, 1, 99, 1, 5);
                        gameObject.transform.localScale = Vector3.one * scaleMult;
                        // Team, count and scale are all set before Spawn, which is when the object
                        // is sent to clients.
                        NetworkServer.Spawn(gameObject);
                    }
                }
            }
        }
    }
    /// <summary>
    /// An item behavior that owns a model overlay for the meat glow; Awake switches it off, so it
    /// starts disabled.
    /// </summary>
    public class FreshMeatBodyBehavior : CharacterBody.ItemBehavior
    {
        /// <summary>
        /// Subscribers are invoked once when the behavior is disabled, and then cleared.
        /// </summary>
        public event Action<FreshMeatBodyBehavior> onDisabled;
        private void Awake()
        {
            enabled = false;
        }
        private void OnEnable()
        {
        }

        /// <summary>
        /// Destroying the overlay removes the glow when the behavior turns off. Setting it to null
        /// lets FixedUpdate build a fresh one if the behavior is enabled again.
        /// </summary>
        private void OnDisable()
        {
            if (overlay != null)
            {
                overlay.Destroy();
                overlay = null;
            }
            onDisabled?.Invoke(this);
            onDisabled = null;
        }
        /// <summary>
        /// The body is resolved lazily, and nothing happens without a master or an inventory. The
        /// overlay is built only while it is null, and its curve is chosen from the buff count at
        /// that moment.
        /// </summary>
        private void FixedUpdate()
        {
            if (!body)
                body = base.GetComponent<CharacterBody>();

            if (!body || !body.master)
                return;

            if (!body.inventory)
                return;

            if (overlay == null)
            {
                int count = body.GetBuffCount(FreshMeat.meatBuff);
                if (body.modelLocator && body.modelLocator.modelTransform)
                {
                    overlay = TemporaryOverlayManager.AddOverlay(body.modelLocator.modelTransform.gameObject);
                    // With destroyComponentOnEnd false, the overlay is kept after its 0.5 s
                    // duration, and OnDisable is what removes it.
                    overlay.duration = 0.5f;
                    overlay.destroyComponentOnEnd = false;
                    overlay.originalMaterial = FreshMeat.meatOverlay;
                    overlay.inspectorCharacterModel = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
                    overlay.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 1f);
                    overlay.animateShaderAlpha = true;
                }

                // EaseInOut(1,1,1,1) puts both keys at time 1 with value 1, giving a flat
                // full-strength curve; EaseInOut(0,0,1,0) is flat at zero. Either one replaces the
                // curve set just above.
                if (count > 0)
                    overlay.alphaCurve = AnimationCurve.EaseInOut(1f, 1f, 1f, 1f);
                else
                    overlay.alphaCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 0f);
            }
        }
        private TemporaryOverlayInstance overlay;
    }
    public class MeatPickup : MonoBehaviour
    {
        [Tooltip("The base object to destroy when this pickup is consumed.")]

        public GameObject baseObject;

        [Tooltip("The team filter object which determines who can pick up this pack.")]

        public TeamFilter teamFilter;

        public GameObject pickupEffect;

        public int meatCount;

        private bool alive = true;

        /// <summary>
        /// OnTriggerStay fires every physics step while a collider overlaps, so a steak that is not
        /// eaten keeps testing on each step. Only colliders on the steak's team that carry a
        /// CharacterBody with an inventory are considered.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            if (NetworkServer.active && alive)
            {
                if (TeamComponent.GetObjectTeam(other.gameObject) == teamFilter.teamIndex)
                {
                    CharacterBody characterBody = other.GetComponent<CharacterBody>();
                    if (characterBody && characterBody.inventory)
                    {
                        // The cap is three per effective copy held by the one touching the steak:
                        // two copies give 6, and a teammate with no copies has a cap of 0 and
                        // never gains stacks.
                        int maxAmount = 3 * characterBody.inventory.GetItemCountEffective(FreshMeat.instance.ItemDef);
                        // Lingering mode eats the steak only when the toucher is below the cap.
                        // Three stacks are added and then trimmed to the cap, so 5 of 6 becomes 8
                        // and then 6. A toucher at the cap leaves the steak on the ground.
                        if (FreshMeat.lingeringMeat.Value)
                        {
                            if (characterBody.GetBuffCount(FreshMeat.meatBuff) < maxAmount)
                            {
                                characterBody.OnPickup(CharacterBody.PickupClass.HealthSmall);
                                characterBody.AddBuff(FreshMeat.meatBuff);
                                characterBody.AddBuff(FreshMeat.meatBuff);
                                characterBody.AddBuff(FreshMeat.meatBuff);

                                if (characterBody.GetBuffCount(FreshMeat.meatBuff) > maxAmount)
                                    characterBody.SetBuffCount(FreshMeat.meatBuff.buffIndex, maxAmount);
                                EffectManager.SpawnEffect(pickupEffect, new EffectData
                                {
                                    origin = transform.position
                                }, true);
                                // This fires the game's pickup event with no pickup index and then
                                // destroys the whole steak through baseObject.
                                GlobalEventManager.OnCharacterPickupItem(characterBody, PickupIndex.none, 1);
                                alive = false;
                                UnityEngine.Object.Destroy(baseObject);
                            }
                        }
                        else
                        {
                            // Default mode fills a toucher who is below the cap to exactly the
                            // cap: add three, trim if over, raise if under, so 1 of 6 ends at 6.
                            // The steak is eaten either way, even by a toucher at the cap or with
                            // a cap of 0.
                            if (characterBody.GetBuffCount(FreshMeat.meatBuff) < maxAmount)
                            {
                                characterBody.AddBuff(FreshMeat.meatBuff);
                                characterBody.AddBuff(FreshMeat.meatBuff);
                                characterBody.AddBuff(FreshMeat.meatBuff);
                                if (characterBody.GetBuffCount(FreshMeat.meatBuff) > maxAmount)
                                    characterBody.SetBuffCount(FreshMeat.meatBuff.buffIndex, maxAmount);
                                if (characterBody.GetBuffCount(FreshMeat.meatBuff) < maxAmount)
                                    characterBody.SetBuffCount(FreshMeat.meatBuff.buffIndex, maxAmount);
                            }
                            characterBody.OnPickup(CharacterBody.PickupClass.HealthSmall);
                            EffectManager.SpawnEffect(pickupEffect, new EffectData
                            {
                                origin = transform.position
                            }, true);
                            // Only this branch tells clients, by net id, to flash the overlay.
                            var networkIdentity = characterBody.GetComponent<NetworkIdentity>();
                            if (networkIdentity)
                                new SyncMeatEffect(networkIdentity.netId, characterBody.gameObject).Send(NetworkDestination.Clients);
                            GlobalEventManager.OnCharacterPickupItem(characterBody, PickupIndex.none, 1);
                            alive = false;
                            UnityEngine.Object.Destroy(baseObject);
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// An R2API network message that carries a body's net id from the server to clients and plays a
    /// short crit-overlay fade there.
    /// </summary>
    internal class SyncMeatEffect : INetMessage, ISerializableObject
    {
        NetworkInstanceId netId;
        GameObject target;
        /// <summary>
        /// The parameterless constructor lets R2API create the message before Deserialize fills it
        /// in.
        /// </summary>
        public SyncMeatEffect()
        {
        }
        public SyncMeatEffect(NetworkInstanceId netId, GameObject target)
        {
            this.netId = netId;
            this.target = target;
        }

        /// <summary>
        /// Fields are read in the same order Serialize writes them: net id first, then the game
        /// object.
        /// </summary>
        public void Deserialize(NetworkReader reader)
        {
            netId = reader.ReadNetworkId();
            target = reader.ReadGameObject();
        }

        /// <summary>
        /// This runs on each receiving client and drops the message if the object is not found
        /// locally. The overlay lasts 2 s, its alpha eases from 1 at the start to 0 at the end, and
        /// the component is removed when it finishes.
        /// </summary>
        public void OnReceived()
        {
            GameObject gameObject = Util.FindNetworkObject(netId);
            if (!gameObject)
                return;

            ModelLocator modelLocator = gameObject.GetComponent<ModelLocator>();
            if (modelLocator && modelLocator.modelTransform)
            {
                TemporaryOverlayInstance overlay = TemporaryOverlayManager.AddOverlay(modelLocator.modelTransform.gameObject);
                overlay.duration = 2f;
                overlay.destroyComponentOnEnd = true;
                overlay.originalMaterial = FreshMeat.meatOverlay;
                overlay.inspectorCharacterModel = modelLocator.modelTransform.GetComponent<CharacterModel>();
                overlay.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
                overlay.animateShaderAlpha = true;
            }
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(netId);
            writer.Write(target);
        }
    }
}
