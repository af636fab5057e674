/*
 * Adds a Tier2 item. When its holder kills something, a networked steak pickup spawns at the
 * victim, and eating a steak grants stacks of a buff that turns skill damage into critical hits.
 * Init binds the config, registers the language and the item, and builds the pickup prefab, buff,
 * effect and overlay material, then hooks the death event and damage processing. The death hook
 * instantiates the prefab, tags it with the killer's team and spawns it; MeatPickup adds buff
 * stacks on contact and destroys the pickup. The damage hook spends one stack per skill-based hit
 * to force a crit, and SyncMeatEffect tells clients to flash an overlay on the body that ate a
 * steak.
 */
using BepInEx.Configuration;
using R2API;
using SolreFen.Modules;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using R2API.Networking.Interfaces;
using R2API.Networking;
using BepInEx;

namespace SolreFen.Content
{
    /// <summary>
    /// Item definition built on ItemBase. Its static fields hold the assets and config shared by
    /// the pickup, the damage hook and the overlay behaviour, so Init must run before any of those
    /// are used.
    /// </summary>
    public class FreshMeat : ItemBase<FreshMeat>
    {
        /// <summary>
        /// Display model used by every rule in CreateItemDisplayRules. It is assigned and given its
        /// ItemDisplay component there, so it is null until that method has run.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;

        public override string ItemName => "Well-Done Steak";

        public override string ItemInternalName => "FreshMeat";

        public override string ItemLangTokenName => "FRESHMEAT";

        public override string ItemPickupDesc => "Drop freshly cooked steaks on kill that make your next 3 skills 'Critically Strike'.";

        public override string ItemFullDescription => "Killing an enemy drops a <style=cIsDamage>steak</style> that makes your next <style=cIsUtility>3<style=cStack>(+3 per stack)</style> skills</style> guaranteed to '<style=cIsDamage>Critically Strike</style>', dealing <style=cIsDamage>double damage</style>.";

        public override string ItemLore => "";

        public override ItemTier Tier => ItemTier.Tier2;

        public override ItemTag[] ItemTags => new ItemTag[] { ItemTag.Damage };

        public override string CorruptsItem => "";

        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlFreshMeat");
        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texFreshMeatIcon");

        /// <summary>
        /// Networked pickup prefab cloned in CreateMeat and instantiated once per kill by a holder.
        /// </summary>
        public static GameObject meatPrefab;
        public static GameObject meatOrbEffect;
        /// <summary>
        /// Buff whose stack count is the number of forced crits left. MeatPickup adds stacks and
        /// HealthComponent_TakeDamageProcess removes one per qualifying hit.
        /// </summary>
        public static BuffDef meatBuff;
        /// <summary>
        /// Private copy of the full-crit material tinted white. Both the body overlay and the
        /// client-side flash use it.
        /// </summary>
        public static Material meatOverlay;

        /// <summary>
        /// When true, a steak stays on the ground for bodies already at the stack cap instead of
        /// being eaten anyway.
        /// </summary>
        public static ConfigEntry<bool> lingeringMeat;
        /// <summary>
        /// Read once in CreateMeat to decide whether the pickup effect gets a sound, so changes
        /// made after that call do not reach the effect.
        /// </summary>
        public static ConfigEntry<bool> enableSFX;

        public override void Init(ConfigFile config)
        {
            // Config must be bound first because CreateMeat reads enableSFX.Value, and the item
            // must exist before the hooks look up ItemDef.
            CreateConfig(config);
            CreateLang();
            CreateItem();
            CreateMeat();
            Hooks();
        }

        /// <summary>
        /// Registers five crafting recipes, and WaitForCompletion blocks each Addressables load so
        /// the ItemDefs are ready at once. The first call passes this item's ItemDef before the two
        /// loaded defs, while the other four pass it last, so the helper's parameter order decides
        /// which argument each call treats as the result.
        /// </summary>
        protected override void CreateCraftableDef()
        {
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Icicle/Icicle.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/FlatHealth/FlatHealth.asset").WaitForCompletion(), 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/FlatHealth/FlatHealth.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/IgniteOnKill/IgniteOnKill.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/FlatHealth/FlatHealth.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC1/StrengthenBurn/StrengthenBurn.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/FlatHealth/FlatHealth.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ExplodeOnDeath/ExplodeOnDeath.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/FlatHealth/FlatHealth.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ElementalRings/FireRing.asset").WaitForCompletion(), ItemDef, 1);
        }

        private void CreateMeat()
        {
            // Registering the message type lets R2API route SyncMeatEffect to clients.
            NetworkingAPI.RegisterMessageType<SyncMeatEffect>();
            meatBuff = Buffs.AddNewBuff("buffRobMeat", RobAssets.mainAssetBundle.LoadAsset<Sprite>("texBuffSteak"), Color.white, true, false, false);

            // The last argument registers the clone for networking, which NetworkServer.Spawn in
            // the death hook needs.
            meatPrefab = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Tooth/HealPack.prefab").WaitForCompletion(), "RobMeat", true);
            GameObject effect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Bandolier/AmmoPackPickupEffect.prefab").WaitForCompletion(), "RobMeatPickupEffect", true);

            // The bandolier pickup effect is reused with its shell particles hidden and its ring
            // given a lifesteal trail material.
            effect.transform.Find("Shells").gameObject.SetActive(false);
            effect.transform.Find("Ring").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/LifestealOnHit/matLifeStealOnHitAuraTrails.mat").WaitForCompletion();

            // Only the sound name differs between the branches; both register the same effect
            // object.
            if (enableSFX.Value)
                RobAssets.AddNewEffectDef(effect, "sfx_rob_chomp");
            else
                RobAssets.AddNewEffectDef(effect);

            // HealthPickup sits on a child of the heal-pack prefab. Its base object and team
            // filter are copied into a MeatPickup on the same object before it is destroyed, so
            // touching the steak grants the buff instead of healing.
            HealthPickup healthPickup = meatPrefab.GetComponentInChildren<HealthPickup>();
            MeatPickup meatPickup = healthPickup.gameObject.AddComponent<MeatPickup>();
            meatPickup.baseObject = healthPickup.baseObject;
            meatPickup.teamFilter = healthPickup.teamFilter;
            meatPickup.pickupEffect = effect;

            UnityEngine.Object.Destroy(healthPickup);

            // The steak model is parented under the prefab root with zero position and rotation
            // and unit scale, so it follows the orb visuals.
            GameObject meatEffect = UnityEngine.Object.Instantiate(RobAssets.mainAssetBundle.LoadAsset<GameObject>("FreshMeatEffect"));
            RobAssets.ConvertAllRenderersToHopooShader(meatEffect);
            meatEffect.transform.parent = meatPrefab.transform;
            meatEffect.transform.localPosition = new Vector3(0, 0, 0);
            meatEffect.transform.localRotation = Quaternion.Euler(new Vector3(0, 0, 0));
            meatEffect.transform.localScale = Vector3.one;
            
            // The heal-orb visuals are enlarged 2.5 times and given new trail and core materials.
            meatPrefab.transform.Find("HealthOrbEffect/VFX").localScale = Vector3.one * 2.5f;
            meatPrefab.transform.Find("HealthOrbEffect/TrailParent/Trail").GetComponent<TrailRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/DLC1/PrimarySkillShuriken/matShurikenTrail.mat").WaitForCompletion();
            meatPrefab.transform.Find("HealthOrbEffect/VFX/Core").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/TeamWarCry/matTeamWarCryRings02.mat").WaitForCompletion();
            // MainModule is a struct that writes through to its particle system, so setting
            // startColor on this local copy still turns the pulse glow red.
            var main = meatPrefab.transform.Find("HealthOrbEffect/VFX/PulseGlow").GetComponent<ParticleSystem>().main;
            main.startColor = new ParticleSystem.MinMaxGradient { mode = ParticleSystemGradientMode.Color, color = Color.red };

            // Instantiate makes a copy, so tinting it leaves the shared crit material untouched.
            meatOverlay = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/CritOnUse/matFullCrit.mat").WaitForCompletion());
            meatOverlay.SetColor("_TintColor", Color.white);
        }

        private void CreateConfig(ConfigFile config)
        {
            // Defaults to false, so steaks are eaten on contact even when they add no stacks.
            lingeringMeat = Modules.Config.BindAndOptions("Item: FreshMeat",
                "Lingering Meat",
                false,
                "If true, meat will not be consumed unless you have room for more stacks.",
                false);

            enableSFX = Modules.Config.BindAndOptions("Item: FreshMeat",
                "Enable SFX",
                true,
                "Set to false to disable the meat SFX",
                true);
        }

        /// <summary>
        /// Maps model or body names to attachment rules. Each entry parents the display prefab to
        /// one named child transform of that model, with hand-tuned position, angles and uniform
        /// scale.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            ItemBodyModelPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayFreshMeat");

            // The renderer infos come from Utils.ItemDisplaySetup run on the same prefab, so every
            // rule below shares one prepared display.
            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);

            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();

            rules.Add("mdlCommandoDualies", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "Pelvis",
                localPos = new Vector3(0.00595F, -0.05929F, 0.22566F),
                localAngles = new Vector3(54.556F, 40.95176F, 305.756F),
                localScale = new Vector3(0.07975F, 0.07975F, 0.07975F)
            }});
            rules.Add("mdlHuntress", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "Pelvis",
                localPos = new Vector3(0F, -0.08703F, 0.14618F),
                localAngles = new Vector3(4.05035F, 30.11377F, 278.65F),
                localScale = new Vector3(0.05912F, 0.05912F, 0.05912F)
            }});
            rules.Add("mdlToolbot", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "Chest",
                localPos = new Vector3(-0.15583F, 2.72121F, -0.46965F),
                localAngles = new Vector3(0.48756F, 22.05969F, 268.7971F),
                localScale = new Vector3(0.63697F, 0.63697F, 0.63697F)
            }});
            rules.Add("mdlEngi",new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "CannonHeadR",
                localPos = new Vector3(0F, -0.03894F, -0.0076F),
                localAngles = new Vector3(0F, 0F, 0F),
                localScale = new Vector3(0.09299F, 0.09299F, 0.09299F)
            }});
            rules.Add("mdlMage", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "Chest",
                localPos = new Vector3(0.12002F, 0.3797F, -0.15628F),
                localAngles = new Vector3(5.17962F, 332.7354F, 92.43581F),
                localScale = new Vector3(0.04496F, 0.04496F, 0.04496F)
            }});
            rules.Add("mdlMerc", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "Pelvis",
                localPos = new Vector3(-0.02208F, 0.07495F, 0.12644F),
                localAngles = new Vector3(357.6615F, 16.34547F, 271.8424F),
                localScale = new Vector3(0.07689F, 0.07689F, 0.07689F)
            }});
            rules.Add("mdlTreebot", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "Eye",
                localPos = new Vector3(-0.01561F, 0.80158F, 0.3284F),
                localAngles = new Vector3(4.73331F, 31.66467F, 283.3323F),
                localScale = new Vector3(0.13783F, 0.13783F, 0.13783F)
            }});
            rules.Add("mdlLoader", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "MechHandL",
                localPos = new Vector3(0F, 0.23896F, 0.0303F),
                localAngles = new Vector3(332.3132F, 0F, 0F),
                localScale = new Vector3(0.14219F, 0.14219F, 0.14219F)
            }});
            rules.Add("mdlCroco", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "Head",
                localPos = new Vector3(-0.09623F, 3.35012F, 1.49062F),
                localAngles = new Vector3(0.80864F, 24.04765F, 268.1885F),
                localScale = new Vector3(0.86606F, 0.86606F, 0.86606F)
            }});
            rules.Add("mdlCaptain", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "HandL",
                localPos = new Vector3(0.003F, 0.23917F, 0.00304F),
                localAngles = new Vector3(336.2979F, 45F, 0F),
                localScale = new Vector3(0.11047F, 0.11047F, 0.11047F)
            }});
            rules.Add("mdlBandit2", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "Pelvis",
                localPos = new Vector3(0.26075F,-0.03148F,-0.0308F),
                localAngles = new Vector3(18.09916F,180F,187.8967F),
                localScale = new Vector3(0.04879F,0.04879F,0.04879F)
            } });
            // From here on the keys are body names rather than model names. RobBelmontBody and
            // RobDanteBody use identical offsets.
            rules.Add("RobDriverBody", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "Pelvis",
                localPos = new Vector3(0.23055F,0.03596F,-0.03267F),
                localAngles = new Vector3(42.27256F,180F,180F),
                localScale = new Vector3(0.04879F,0.04879F,0.04879F)
            } });
            rules.Add("RobRavagerBody", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "Sword",
                localPos = new Vector3(0F,-0.15891F,-0.01772F),
                localAngles = new Vector3(27.05436F,180F,180F),
                localScale = new Vector3(0.04879F,0.04879F,0.04879F)
            } });
            rules.Add("RobHunkBody", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "Chest",
                localPos = new Vector3(2.63505F,-5.59836F,-22.80815F),
                localAngles = new Vector3(339.8856F,56.34206F,354.8722F),
                localScale = new Vector3(4.21019F,4.21019F,4.21019F)
            } });
            rules.Add("RobBelmontBody", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "Pelvis",
                localPos = new Vector3(0.23751F,0.03448F,0.12381F),
                localAngles = new Vector3(22.23837F,49.10057F,194.0074F),
                localScale = new Vector3(0.04738F,0.04738F,0.04738F)
            } });
            rules.Add("RobDanteBody", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "Pelvis",
                localPos = new Vector3(0.23751F,0.03448F,0.12381F),
                localAngles = new Vector3(22.23837F,49.10057F,194.0074F),
                localScale = new Vector3(0.04738F,0.04738F,0.04738F)
            } });
            rules.Add("Executioner2Body", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "Pelvis",
                localPos = new Vector3(-0.25118F,-0.0075F,0.00241F),
                localAngles = new Vector3(17.83035F,180F,163.0085F),
                localScale = new Vector3(0.04957F,0.04957F,0.04957F)
            } });
            rules.Add("NemCommandoBody", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "Pelvis",
                localPos = new Vector3(0.18887F,-0.00058F,1.03965F),
                localAngles = new Vector3(359.9614F,348.6438F,89.80801F),
                localScale = new Vector3(0.35303F,0.35303F,0.35303F)
            } });
            rules.Add("ChirrBody", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "ShoulderL",
                localPos = new Vector3(0.27618F,0.37767F,0F),
                localAngles = new Vector3(11.86533F,176.0856F,161.5931F),
                localScale = new Vector3(0.16852F,0.16852F,0.16852F)
            } });
            rules.Add("NemMercBody", new[] { new ItemDisplayRule {
                ruleType = ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = ItemBodyModelPrefab,
                childName = "Pelvis",
                localPos = new Vector3(-0.25606F,0.10018F,-0.07686F),
                localAngles = new Vector3(15.82455F,180F,171.8965F),
                localScale = new Vector3(0.05858F,0.05858F,0.05858F)
            } });

            return rules;
        }

        /// <summary>
        /// Two hooks drive the item: kills spawn steaks, and damage processing spends the buff.
        /// </summary>
        public override void Hooks()
        {
            GlobalEventManager.onCharacterDeathGlobal += GlobalEventManager_onCharacterDeathGlobal;
            On.RoR2.HealthComponent.TakeDamageProcess += HealthComponent_TakeDamageProcess;
        }

        /// <summary>
        /// Runs the original handler first. Then, on the server only, it passes the holder's
        /// current FreshMeat stack count to AddItemBehavior for FreshMeatBodyBehavior.
        /// </summary>
        private static void CharacterBody_OnInventoryChanged(On.RoR2.CharacterBody.orig_OnInventoryChanged orig, CharacterBody self)
        {
            orig(self);
            if (self && NetworkServer.active)
            {
                self.AddItemBehavior<FreshMeatBodyBehavior>(self.inventory.GetItemCount(ItemBase<FreshMeat>.instance.ItemDef));
            }
        }

        /// <summary>
        /// Runs before the original damage logic, so the crit flag set here is in place when the
        /// damage is computed. Each skill-based hit from an attacker that has at least one stack
        /// spends exactly one stack, so a skill that lands several hits uses several stacks. For
        /// example, three stacks and a skill hitting two enemies give two crits and leave one
        /// stack. Damage not marked as skill-based leaves the stacks intact.
        /// </summary>
        private static void HealthComponent_TakeDamageProcess(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent self, DamageInfo damageInfo)
        {
            if (self)
            {
                if (damageInfo.attacker)
                {
                    var attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                    if (attackerBody)
                    {
                        if (attackerBody.HasBuff(meatBuff))
                        {
                            if (damageInfo.damageType.IsDamageSourceSkillBased)
                            {
                                attackerBody.RemoveBuff(meatBuff);
                                damageInfo.crit = true;
                            }
                        }
                    }
                }
            }
            // orig is called in every case, including when the attacker or its body is missing.
            orig(self, damageInfo);
        }

        /// <summary>
        /// Drops a steak whenever the killer's inventory holds at least one FreshMeat, whatever the
        /// victim's team.
        /// </summary>
        private static void GlobalEventManager_onCharacterDeathGlobal(DamageReport damageReport)
        {
            if (damageReport.attacker && damageReport.attackerBody && damageReport.attackerBody.inventory)
            {
                int itemCount = damageReport.attackerBody.inventory.GetItemCount(ItemBase<FreshMeat>.instance.ItemDef);

                if (itemCount > 0)
                {
                    // The damage position is the fallback when the victim has no body; otherwise
                    // the steak appears at the victim's core position.
                    Vector3 position = damageReport.damageInfo.position;
                    if (damageReport.victimBody)
                    {
                        position = damageReport.victimBody.corePosition;
                    }

                    GameObject meat = UnityEngine.Object.Instantiate(meatPrefab, position, UnityEngine.Random.rotation);
                    // Setting the team here limits pickup to the killer's team, because MeatPickup
                    // compares a collider's team against this filter.
                    TeamFilter teamFilter = meat.GetComponent<TeamFilter>();
                    if (teamFilter)
                    {
                        teamFilter.teamIndex = damageReport.attackerTeamIndex;
                    }
                    // MeatPickup was added to the child that held HealthPickup, so it is found
                    // with GetComponentInChildren.
                    MeatPickup meatPickup = meat.GetComponentInChildren<MeatPickup>();
                    if (meatPickup)
                    {
                        meatPickup.meatCount = itemCount;
                    }

                    // Remap scales the steak with the killer's stack count: 1 stack gives scale 1,
                    // 99 gives 5, and 50 gives 1 + 49 × 4 / 98 = 3.
                    float scale = Util.Remap(itemCount, 1, 99, 1, 5);
                    meat.transform.localScale = Vector3.one * scale;
                    // Spawning through NetworkServer replicates the steak, with its scale and
                    // team, to connected clients.
                    NetworkServer.Spawn(meat);
                }
            }
        }
    }

    /// <summary>
    /// Per-body behaviour that manages a crit-material overlay on the holder's model. It starts
    /// disabled and does its work in FixedUpdate.
    /// </summary>
    public class FreshMeatBodyBehavior : CharacterBody.ItemBehavior
    {
        /// <summary>
        /// Handlers are invoked once when the behaviour is disabled and then cleared.
        /// </summary>
        public event Action<FreshMeatBodyBehavior> onDisabled;
        TemporaryOverlayInstance overlay;

        private void Awake()
        {
            // Disabled on creation, so FixedUpdate runs only after something enables the
            // component.
            this.enabled = false;
        }

        private void OnEnable()
        {
        }

        /// <summary>
        /// Destroys the overlay so a disabled behaviour leaves no tint. It then fires onDisabled
        /// once and drops all handlers, so a later disable does not call them again.
        /// </summary>
        private void OnDisable()
        {
            if (overlay != null)
            {
                overlay.Destroy();
                overlay = null;
            }
            var obj = this.onDisabled;
            if (obj != null)
            {
                obj(this);
            }
            this.onDisabled = null;
        }

        /// <summary>
        /// Reacquires the body if the reference is missing, and returns early for bodies without a
        /// master or inventory.
        /// </summary>
        private void FixedUpdate()
        {
            if (!body)
                body = GetComponent<CharacterBody>();

            if (!body || !body.master)
                return;
            if (!body.inventory)
                return;
            // The overlay is created only while this field is null, so its alpha curve reflects
            // the buff count at creation time. With any stacks the curve stays at 1; otherwise it
            // stays at 0. The curve assigned during creation is replaced straight after.
            if (overlay == null)
            {
                int meatCount = body.GetBuffCount(FreshMeat.meatBuff);

                if (body.modelLocator && body.modelLocator.modelTransform)
                {
                    overlay = TemporaryOverlayManager.AddOverlay(body.modelLocator.modelTransform.gameObject);
                    overlay.duration = 0.5f;
                    // Keeping the component at the end lets the overlay outlive its 0.5-second
                    // duration.
                    overlay.destroyComponentOnEnd = false;
                    overlay.originalMaterial = FreshMeat.meatOverlay;
                    overlay.inspectorCharacterModel = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
                    overlay.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 1f);
                    overlay.animateShaderAlpha = true;
                }
                if (meatCount > 0)
                    overlay.alphaCurve = AnimationCurve.EaseInOut(1f, 1f, 1f, 1f);
                else
                    overlay.alphaCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 0f);
            }
        }
    }

    /// <summary>
    /// Trigger-based pickup that grants meat buff stacks to a body of the matching team and then
    /// destroys the whole pickup object.
    /// </summary>
    public class MeatPickup : MonoBehaviour
    {
        /// <summary>
        /// Guards against a second consumption while Destroy is pending. Unity destroys objects
        /// only at the end of the frame, and OnTriggerStay can fire again for another collider
        /// before then.
        /// </summary>
        private bool alive = true;

        [Tooltip("The base object to destroy when this pickup is consumed.")]
        public GameObject baseObject;
        [Tooltip("The team filter object which determines who can pick up this pack.")]
        public TeamFilter teamFilter;
        public GameObject pickupEffect;
        public int meatCount;

        private void OnTriggerStay(Collider other)
        {
            // Only the server consumes pickups, and only for colliders whose team matches the
            // filter set by the death hook.
            if (NetworkServer.active && alive && TeamComponent.GetObjectTeam(other.gameObject) == teamFilter.teamIndex)
            {
                CharacterBody characterBody = other.GetComponent<CharacterBody>();
                if (characterBody && characterBody.inventory)
                {
                    // The cap is three stacks per effective item, so a body with 2 items caps at
                    // 6. A body with none caps at 0: no stacks are added, although the
                    // non-lingering branch still eats the steak.
                    var maxCount = 3 * characterBody.inventory.GetItemCountEffective(ItemBase<FreshMeat>.instance.ItemDef);
                    // Lingering mode consumes the steak only when the body is below its cap; a
                    // capped body leaves it in place.
                    if (FreshMeat.lingeringMeat.Value)
                    {
                        if (characterBody.GetBuffCount(FreshMeat.meatBuff) < maxCount)
                        {
                            characterBody.OnPickup(CharacterBody.PickupClass.Health);
                            // Three stacks are added and then clamped. With a cap of 6 and 5
                            // stacks, 5 + 3 = 8 is cut back to 6.
                            characterBody.AddBuff(FreshMeat.meatBuff);
                            characterBody.AddBuff(FreshMeat.meatBuff);
                            characterBody.AddBuff(FreshMeat.meatBuff);
                            if (characterBody.GetBuffCount(FreshMeat.meatBuff) > maxCount)
                                characterBody.SetBuffCount(FreshMeat.meatBuff.buffIndex, maxCount);

                            EffectManager.SpawnEffect(pickupEffect, new EffectData
                            {
                                origin = transform.position
                            }, true);

                            // Fires the global pickup event so on-pickup effects see the steak,
                            // then marks the pickup spent and destroys the base object.
                            GlobalEventManager.OnCharacterPickupItem(characterBody, PickupIndex.none, 1);
                            alive = false;
                            UnityEngine.Object.Destroy(baseObject);
                        }
                    }
                    else
                    {
                        // When the body is below the cap, its count ends at the cap: stacks are
                        // added and clamped, and any shortfall is filled. With a cap of 6 and 1
                        // stack, 1 + 3 = 4, which is then raised to 6.
                        if (characterBody.GetBuffCount(FreshMeat.meatBuff) < maxCount)
                        {
                            characterBody.AddBuff(FreshMeat.meatBuff);
                            characterBody.AddBuff(FreshMeat.meatBuff);
                            characterBody.AddBuff(FreshMeat.meatBuff);
                            if (characterBody.GetBuffCount(FreshMeat.meatBuff) > maxCount)
                                characterBody.SetBuffCount(FreshMeat.meatBuff.buffIndex, maxCount);

                            if (characterBody.GetBuffCount(FreshMeat.meatBuff) < maxCount)
                                characterBody.SetBuffCount(FreshMeat.meatBuff.buffIndex, maxCount);
                        }

                        // Everything from here runs whether or not stacks were added, so in this
                        // mode a steak is always eaten on contact.
                        characterBody.OnPickup(CharacterBody.PickupClass.Health);

                        EffectManager.SpawnEffect(pickupEffect, new EffectData
                        {
                            origin = transform.position
                        }, true);

                        // The client flash is sent only in this mode, and only when the body has a
                        // NetworkIdentity.
                        NetworkIdentity networkIdentity = characterBody.GetComponent<NetworkIdentity>();
                        if (networkIdentity)
                            new SyncMeatEffect(networkIdentity.netId, characterBody.gameObject).Send(R2API.Networking.NetworkDestination.Clients);

                        GlobalEventManager.OnCharacterPickupItem(characterBody, PickupIndex.none, 1);
                        alive = false;
                        UnityEngine.Object.Destroy(baseObject);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Network message carrying the eating body's network id and object, so each client can show a
    /// short overlay flash on that body.
    /// </summary>
    class SyncMeatEffect : INetMessage, ISerializableObject
    {
        private NetworkInstanceId netId;
        private GameObject target;

        /// <summary>
        /// The parameterless constructor lets the receiving side create an instance for Deserialize
        /// to fill.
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
        /// Reads the fields in the same order Serialize writes them; any change to one must be
        /// mirrored in the other.
        /// </summary>
        public void Deserialize(NetworkReader reader)
        {
            netId = reader.ReadNetworkId();
            target = reader.ReadGameObject();
        }

        /// <summary>
        /// Looks the body up by network id only, and does nothing on a client where it cannot be
        /// found.
        /// </summary>
        public void OnReceived()
        {
            GameObject targetBody = Util.FindNetworkObject(netId);
            if (!targetBody)
                return;

            ModelLocator modelLocator = targetBody.GetComponent<ModelLocator>();
            if (modelLocator && modelLocator.modelTransform)
            {
                // A 2-second overlay whose alpha eases from 1 to 0, with the component removed
                // when it ends.
                TemporaryOverlayInstance overlay = TemporaryOverlayManager.AddOverlay(modelLocator.modelTransform.gameObject);
                overlay.duration = 2f;
                overlay.destroyComponentOnEnd = true;
                overlay.originalMaterial = FreshMeat.meatOverlay;
                overlay.inspectorCharacterModel = modelLocator.modelTransform.GetComponent<CharacterModel>();
                overlay.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
                overlay.animateShaderAlpha = true;
            }
        }

        /// <summary>
        /// Writes netId first, then target, matching the order Deserialize reads them.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.Write(netId);
            writer.Write(target);
        }
    }
}
