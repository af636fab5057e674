/*
 * Defines a tier-2 item that reacts to damage. After the game applies a positive hit to a body
 * holding the item, a hook grants a 0.25-second armor buff and a 1-second cooldown buff, attaches
 * a DelayedHeal component to the body, and tells clients to flash a white overlay on its model. A
 * stat hook turns the armor buff into +200 armor while it lasts, and the cooldown buff blocks any
 * new trigger until it expires. A second message type, SyncSprayEffect, plays an optional sound, a
 * green overlay and a spore particle effect on the body it names. Init builds the config, buffs,
 * shared materials and effect prefab before the hooks are attached, because the handlers read all
 * of them.
 */
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using static RoR2.BuffCatalog;
using System;
using SolreFen.Components;
using BepInEx.Configuration;
using SolreFen.Modules;
using System.Runtime.CompilerServices;

namespace SolreFen.Content 
{
    /// <summary>
    /// Item definition built on ItemBase&lt;FirstAidSpray&gt;. The damage hook looks up its own
    /// ItemDef through the static ItemBase&lt;FirstAidSpray&gt;.instance rather than through this
    /// object.
    /// </summary>
    public class FirstAidSpray : ItemBase<FirstAidSpray>
    {
       //Buffs
       public static BuffDef armorBuff;
       /// <summary>
       /// Added for one second on each trigger. While a body carries it, the damage hook skips that
       /// body, so one body can trigger at most once per second.
       /// </summary>
       public static BuffDef cooldownBuff;
       /// <summary>
       /// White-tinted copy of the pulverize overlay, applied for half a second by
       /// SyncPreSprayEffect.
       /// </summary>
       public static Material preSprayOverlay;
       /// <summary>
       /// Green-tinted copy of the pulverize overlay, applied for one second by SyncSprayEffect.
       /// </summary>
       public static Material sprayOverlay;
       /// <summary>
       /// Spore particle prefab. Each copy spawned by SyncSprayEffect removes itself after one
       /// second through the DestroyOnTimer added in CreateVisuals.
       /// </summary>
       public static GameObject sprayEffect;
       /// <summary>
       /// Assigned in CreateItemDisplayRules and used as the follower prefab for every body rule
       /// there.
       /// </summary>
       public static GameObject ItemBodyModelPrefab;

       /// <summary>
       /// SyncSprayEffect.OnReceived reads this on each message, so a changed value applies from
       /// the next spray on.
       /// </summary>
       public static ConfigEntry<bool> enableSFX;

       public override string ItemName => "First Aid Spray";

       public override string ItemInternalName => "FirstAidSpray";

       public override string ItemLangTokenName => "FIRST_AID_SPRAY";

       public override string ItemPickupDesc => "Gain a dramatic armor boost after taking damage, then receive a delayed heal.";

       /// <summary>
       /// The 0.25-second and 200-armor figures match the TakeDamage and RecalculateStats hooks
       /// below. The healing figures are left to the DelayedHeal component the hook attaches.
       /// </summary>
       public override string ItemFullDescription => "For <style=cIsDamage>0.25</style> seconds after taking damage, gain <style=cIsUtility>200</style> armor. <style=cIsDamage>1</style> second after, <style=cIsHealing>heal</style> for <style=cIsHealing>10</style> plus an additional <style=cIsHealing>2% <style=cStack>(+2% per stack)</style></style> of <style=cIsHealing>maximum health</style>.";

       public override string ItemLore => "";

       public override ItemTier Tier => ItemTier.Tier2;

       public override string CorruptsItem => "";

       /// <summary>
       /// A property with a body, so each read makes a new LoadAsset call on the bundle.
       /// </summary>
       public override GameObject ItemModel => SolreFen.Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlFirstAidSpray"); 

       public override Sprite ItemIcon => SolreFen.Modules.RobAssets.mainAssetBundle.LoadAsset<Sprite>("texFirstAidSprayIcon"); 

        /// <summary>
        /// The order matters: the config, buffs and visuals must exist before Hooks subscribes
        /// handlers that read them.
        /// </summary>
        public override void Init(ConfigFile config)
        {
            // Runs first so enableSFX is bound before any SyncSprayEffect message can read it.
            CreateConfig(config);
            CreateLang();
            // Must run before Hooks, since both handlers compare against armorBuff and
            // cooldownBuff.
            CreateBuffs();
            CreateVisuals();
            CreateItem();
            Hooks();
        }

        /// <summary>
        /// Registers seven recipes through Helpers.NewCraftableDef, loading each base-game ItemDef
        /// synchronously with WaitForCompletion. In some recipes this item's ItemDef is the first
        /// argument and in others the third. The three-Mushroom recipe does not involve this item.
        /// </summary>
        protected override void CreateCraftableDef()
        {
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Scrap/ScrapYellow.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ParentEgg/ParentEgg.asset").WaitForCompletion(), 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ArmorPlate/ArmorPlate.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Medkit/Medkit.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ArmorPlate/ArmorPlate.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Mushroom/Mushroom.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ArmorPlate/ArmorPlate.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Infusion/Infusion.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Mushroom/Mushroom.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Infusion/Infusion.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Mushroom/Mushroom.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Mushroom/Mushroom.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Mushroom/Mushroom.asset").WaitForCompletion(), 2);
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Crowbar/Crowbar.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Mushroom/Mushroom.asset").WaitForCompletion(), 3);
        }

        private void CreateBuffs()
        {
            // Only the presence of this buff is tested in RecalculateStats, so the bonus is 200
            // whatever its stack count.
            armorBuff = Buffs.AddNewBuff("buffRobFirstAidArmor", null, Color.green, false, false, true);
            cooldownBuff = Buffs.AddNewBuff("buffRobFirstAidCooldown", null, Color.grey, false, true, true);
        }

        private void CreateVisuals()
        {
            // Both message types are registered here, so any side that runs Init can dispatch
            // incoming messages of either type to its OnReceived.
            NetworkingAPI.RegisterMessageType<SyncSprayEffect>();
            NetworkingAPI.RegisterMessageType<SyncPreSprayEffect>();
            // Instantiate makes a separate material, so the SetColor, SetTexture and SetFloat
            // calls below change only this copy, not the shared base-game material.
            sprayOverlay = UnityEngine.Object.Instantiate<Material>(Addressables.LoadAssetAsync<Material>("RoR2/Base/ArmorReductionOnHit/matPulverizedOverlay.mat").WaitForCompletion());
            sprayOverlay.SetColor("_TintColor", Color.green);
            sprayOverlay.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampParentTeleport.png").WaitForCompletion());
            sprayOverlay.SetFloat("_Boost", 20f);
            sprayOverlay.SetFloat("_AlphaBoost", 1.8f);
            sprayOverlay.SetFloat("_AlphaBias", 0.1f);

            // A second copy from the same source, so the two overlays can hold different tint,
            // ramp and alpha settings.
            preSprayOverlay = UnityEngine.Object.Instantiate<Material>(Addressables.LoadAssetAsync<Material>("RoR2/Base/ArmorReductionOnHit/matPulverizedOverlay.mat").WaitForCompletion());
            preSprayOverlay.SetColor("_TintColor", Color.white);
            preSprayOverlay.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampGhost.png").WaitForCompletion());
            preSprayOverlay.SetFloat("_Boost", 20f);
            preSprayOverlay.SetFloat("_AlphaBoost", 20f);
            preSprayOverlay.SetFloat("_AlphaBias", 1f);

            Material sporeMaterial = UnityEngine.Object.Instantiate<Material>(Addressables.LoadAssetAsync<Material>("RoR2/Base/Mushroom/matMushroomSpore.mat").WaitForCompletion());
            // Cloned with network registration off, since each client spawns its own copy locally
            // in SyncSprayEffect.
            sprayEffect = SolreFen.Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("SprayEffect").InstantiateClone("RobFirstAidSprayEffect", false);
            sprayEffect.GetComponentInChildren<ParticleSystemRenderer>().material = sporeMaterial;
            sprayEffect.AddComponent<DestroyOnTimer>().duration = 1f;
            // Scales the prefab itself, so every spawned copy comes out at half its bundled size.
            sprayEffect.transform.localScale *= 0.5f;
        }

        private void CreateConfig(ConfigFile config)
        {
            // Defaults to true, so the sound plays unless a player turns it off.
            enableSFX = SolreFen.Modules.Config.BindAndOptions<bool>("Item: FirstAidSpray", "Enable SFX", true, "Set to false to disable the spray SFX", false);
        }

        /// <summary>
        /// Maps each character model or body name to one ParentedPrefab rule. Each rule attaches
        /// the same display prefab to a named child transform, with an offset, rotation and scale
        /// set for that body.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            #region Item Display Rules
            #region Item Display Setup
            ItemBodyModelPrefab = SolreFen.Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayFirstAidSpray");

            // The ItemDisplay is added to the loaded prefab itself, so every follower spawned from
            // it carries the component.
            var itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();

            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);
            #endregion

            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();

            // The keys up to mdlBandit2 are model names. The keys from RobDriverBody onward are
            // body names.
            rules.Add("mdlCommandoDualies", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(0.19527F, 0.00002F, -0.14271F),
                            localAngles = new Vector3(0F, 147.5423F, 0F),
                            localScale = new Vector3(0.01231F, 0.01231F, 0.01231F),
                        }
                    });
            rules.Add("mdlHuntress", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Pelvis",
                            localPos = new Vector3(0.02792F, -0.08218F, 0.13039F),
                            localAngles = new Vector3(4.05035F, 30.11378F, 272.2249F),
                            localScale = new Vector3(0.00778F, 0.00778F, 0.00778F),
                        }
                    });
            rules.Add("mdlToolbot", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                           childName = "Chest",
                            localPos = new Vector3(-1.2533F, 2.74616F, -0.78848F),
                            localAngles = new Vector3(324.6004F, 176.9783F, 91.59129F),
                            localScale = new Vector3(0.14156F, 0.14156F, 0.14156F),
                        }
                    });
            rules.Add("mdlEngi", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "UpperArmL",
                            localPos = new Vector3(0.09982F, 0.1742F, 0.04941F),
                            localAngles = new Vector3(328.7005F, 180F, 180F),
                            localScale = new Vector3(0.01751F, 0.01751F, 0.01751F),
                        }
                    });

            rules.Add("mdlMage", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(0.12997F, 0.33211F, -0.07848F),
                            localAngles = new Vector3(276.9351F, 0F, 90F),
                            localScale = new Vector3(0.01669F, 0.01669F, 0.01669F),
                        }
                    });
            rules.Add("mdlMerc", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Neck",
                            localPos = new Vector3(-0.15904F, 0.10708F, 0.09367F),
                            localAngles = new Vector3(0.79659F, 359.8864F, 269.4213F),
                            localScale = new Vector3(0.01882F, 0.01882F, 0.01882F),
                        }
                    });
            rules.Add("mdlTreebot", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "PlatformBase",
                            localPos = new Vector3(-0.59478F, 0.78642F, 0.41463F),
                            localAngles = new Vector3(14.12767F, 321.7971F, 270.1313F),
                            localScale = new Vector3(0.0211F, 0.0211F, 0.0211F),
                        }
                    });
            rules.Add("mdlLoader", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(-0.12342F, -0.03201F, 0.21218F),
                            localAngles = new Vector3(0F, 0F, 269.32F),
                            localScale = new Vector3( 0.01368F, 0.01368F, 0.01368F),
                        }
                    });
            rules.Add("mdlCroco", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Hip",
                            localPos = new Vector3(-0.24894F, 2.9554F, 2.5721F),
                            localAngles = new Vector3(0.80864F, 24.04765F, 208.9908F),
                            localScale = new Vector3(0.14906F, 0.14906F, 0.14906F),
                        }
                    });
            rules.Add("mdlCaptain", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "HandL",
                            localPos = new Vector3(-0.06834F, -0.01013F, -0.06323F),
                            localAngles = new Vector3(1.21846F, 216.2999F, 357.7115F),
                            localScale = new Vector3(0.01261F, 0.01261F, 0.01261F),
                        }
                    });
            rules.Add("mdlBandit2", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Chest",
                            localPos = new Vector3(-0.0662F, 0.12646F, -0.21774F),
                            localAngles = new Vector3(355.2985F, 181.2216F, 1.70418F),
                            localScale = new Vector3(0.00837F, 0.00837F, 0.00837F),
                        }
                    });
            rules.Add("RobDriverBody", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Pelvis",
                            localPos = new Vector3(0.16737F, 0.13324F, -0.08598F),
                            localAngles = new Vector3(357.5083F, 180F, 180F),
                            localScale = new Vector3(0.01042F, 0.01042F, 0.01042F),
                        }
                    });
            rules.Add("RobRavagerBody", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                           childName = "Head",
                            localPos = new Vector3(0.18608F, 0.00563F, -0.03483F),
                            localAngles = new Vector3(313.1853F, 72.52916F, 113.3477F),
                            localScale = new Vector3(0.01575F, 0.01575F, 0.01575F),
                        }
                    });
            
            // The position and scale here are far larger than in the other rules, about 1.16
            // against about 0.01. That works only because the values are relative to this body's
            // own Stomach transform.
            rules.Add("RobHunkBody", new ItemDisplayRule[] {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Stomach",
                    localPos = new Vector3(-15.83614F, -8.92313F, -13.44089F),
                    localAngles = new Vector3(0F, 230.2464F, 0F),
                    localScale = new Vector3(1.15564F, 1.15564F, 1.15564F),
                }
            });
            // Shares identical values with the RobDanteBody rule that follows.
            rules.Add("RobBelmontBody", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Pelvis",
                            localPos = new Vector3(0.08462F, 0.0485F, -0.1788F),
                            localAngles = new Vector3(357.5083F, 180F, 180F),
                            localScale = new Vector3(0.01186F, 0.01186F, 0.01186F),
                        }
                    });
            rules.Add("RobDanteBody", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Pelvis",
                            localPos = new Vector3(0.08462F, 0.0485F, -0.1788F),
                            localAngles = new Vector3(357.5083F, 180F, 180F),
                            localScale = new Vector3(0.01186F, 0.01186F, 0.01186F),
                        }
                    });
            rules.Add("RocketRacBody", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Pelvis",
                           localPos = new Vector3(0.08462F, 0.04651F, -0.13314F),
                            localAngles = new Vector3(359.0658F, 112.0073F, 182.31F),
                            localScale = new Vector3(0.01186F, 0.01186F, 0.01186F),
                        }
                    });
            rules.Add("Executioner2Body", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Pelvis",
                            localPos = new Vector3(-0.12455F, -0.1053F, 0.14353F),
                            localAngles = new Vector3(358.2397F, 353.3625F, 269.9165F),
                            localScale = new Vector3(0.01244F, 0.01244F, 0.01244F),
                        }
                    });
            rules.Add("NemCommandoBody", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "CalfL",
                            localPos = new Vector3(0.35928F, -0.73103F, 0.00001F),
                            localAngles = new Vector3(16.89155F, 87.0375F, 217.0535F),
                            localScale = new Vector3(0.0624F, 0.0624F, 0.0624F),
                        }
                    });
            rules.Add("ChirrBody", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "ShoulderL",
                            localPos = new Vector3(-0.08971F, 0.97022F, -0.14981F),
                            localAngles = new Vector3(351.2166F, 177.7587F, 175.3668F),
                            localScale = new Vector3(0.02514F, 0.02514F, 0.02514F),
                        }
                    });
            rules.Add("NemMercBody", new ItemDisplayRule[] {
                        new ItemDisplayRule
                        {
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = ItemBodyModelPrefab,
                            childName = "Pelvis",
                           localPos = new Vector3(-0.23916F, 0.18165F, 0.05769F),
                            localAngles = new Vector3(17.40458F, 311.1948F, 177.2486F),
                            localScale = new Vector3(0.00991F, 0.00991F, 0.00991F),
                        }
                    });
            #endregion

            return rules;
        }

        /// <summary>
        /// Both are On-hooks that wrap the game's original methods. Each handler calls orig before
        /// adding its own behavior.
        /// </summary>
        public override void Hooks()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            On.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
        }

        /// <summary>
        /// Calls orig first because RecalculateStats recomputes armor from scratch, so the bonus
        /// has to be added after that. For example, a body with 20 armor ends up at 220 while the
        /// buff is present.
        /// </summary>
        private void CharacterBody_RecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            orig(self);

            if (self && self.HasBuff(armorBuff))
            {
                self.armor += 200;
            }
        }

        /// <summary>
        /// The original TakeDamage runs before this check, so the hit that triggers the spray lands
        /// at normal armor. The +200 armor only softens hits that arrive in the following 0.25
        /// seconds.
        /// </summary>
        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            orig(self, damageInfo);

            // Hits with zero or negative damage never trigger the item.
            if (self && (damageInfo.damage > 0))
            {

                CharacterBody body = self.body;
                if (body)
                {
                    if (body.inventory)
                    {
                        // The count is only compared against zero here, so one stack and ten
                        // stacks trigger in the same way.
                        var itemCount = body.inventory.GetItemCount(ItemBase<FirstAidSpray>.instance.ItemDef);

                        if (itemCount > 0)
                        {
                            // Cooldown gate. With hits at t=0, 0.5 and 1.2 seconds, the first
                            // triggers and starts the 1-second cooldown, the second is skipped,
                            // and the third triggers again because the cooldown has ended.
                            if (self.body.HasBuff(cooldownBuff) == false)
                            {
                                // Removes any armor timer still running, so the fresh 0.25-second
                                // buff is the only one left.
                                self.body.ClearTimedBuffs(armorBuff);
                                self.body.AddTimedBuff(armorBuff, 0.25f);
                                self.body.AddTimedBuff(cooldownBuff, 1f);
                                // Each trigger adds a new DelayedHeal component aimed at this
                                // HealthComponent. Because of the cooldown gate, this hook adds at
                                // most one per second per body.
                                self.body.gameObject.AddComponent<DelayedHeal>().target = self;

                                // The client message is sent only when the victim has a
                                // NetworkIdentity. Its netId is how clients find the body again.
                                var nwi = self.GetComponent<NetworkIdentity>();
                                if (nwi) new SyncPreSprayEffect(nwi.netId, self.gameObject).Send(R2API.Networking.NetworkDestination.Clients);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Tells clients to flash the white pre-spray overlay on a body. The body is located through
    /// the serialized netId.
    /// </summary>
    internal class SyncPreSprayEffect : INetMessage, ISerializableObject
    {
        NetworkInstanceId netId;
        GameObject target;

        /// <summary>
        /// Parameterless constructor used to build an empty message, which Deserialize then fills.
        /// </summary>
        public SyncPreSprayEffect()
        {
        }

        /// <summary>
        /// Used by the sender, which fills both fields before Send serializes them.
        /// </summary>
        public SyncPreSprayEffect(NetworkInstanceId netId, GameObject target)
        {
            this.netId = netId;
            this.target = target;
        }

        /// <summary>
        /// Reads the fields in the same order Serialize writes them: netId first, then the
        /// GameObject. Changing one side without the other would misread the stream.
        /// </summary>
        public void Deserialize(NetworkReader reader)
        {
            this.netId = reader.ReadNetworkId();
            this.target = reader.ReadGameObject();
        }

        public void OnReceived()
        {
            // Looks the body up by netId. If this machine cannot find the object, for example
            // because it is already gone, the message does nothing.
            GameObject networkObject = Util.FindNetworkObject(this.netId);
            if (!networkObject)
                return;

            var modelLocator = networkObject.GetComponent<ModelLocator>();
            // Bodies without a model transform get no overlay, and nothing else happens for them.
            if (modelLocator && modelLocator.modelTransform)
            {
                // Adds a 0.5-second overlay to the model that uses preSprayOverlay and removes
                // itself when it ends.
                var temporaryOverlayInstance = TemporaryOverlayManager.AddOverlay(modelLocator.modelTransform.gameObject);
                temporaryOverlayInstance.duration = 0.5f;
                temporaryOverlayInstance.destroyComponentOnEnd = true;
                temporaryOverlayInstance.originalMaterial = FirstAidSpray.preSprayOverlay;
                temporaryOverlayInstance.inspectorCharacterModel = modelLocator.modelTransform.GetComponent<CharacterModel>();
                // The alpha curve runs from 1 at key time 0 down to 0 at key time 1. The overlay
                // starts fully visible and fades out.
                temporaryOverlayInstance.alphaCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);
                temporaryOverlayInstance.animateShaderAlpha = true;
            }

        }

        /// <summary>
        /// Writes the netId and then the GameObject. Deserialize must read them back in the same
        /// order.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.Write(this.netId);
            writer.Write(this.target);
        }
    }

    /// <summary>
    /// Plays the main spray feedback on a body: the optional sound, a one-second green overlay, and
    /// a spore particle burst at the body's core. The body is located by netId, as in
    /// SyncPreSprayEffect.
    /// </summary>
    internal class SyncSprayEffect : INetMessage, ISerializableObject
    {
        NetworkInstanceId netId;
        GameObject target;

        public SyncSprayEffect()
        {
        }

        public SyncSprayEffect(NetworkInstanceId netId, GameObject target)
        {
            this.netId = netId;
            this.target = target;
        }

        /// <summary>
        /// Mirrors Serialize: netId first, then the GameObject.
        /// </summary>
        public void Deserialize(NetworkReader reader)
        {
            this.netId = reader.ReadNetworkId();
            this.target = reader.ReadGameObject();
        }

        public void OnReceived()
        {
            // Returns silently when the netId does not resolve on this machine, so no sound or
            // effect is played.
            GameObject networkObject = Util.FindNetworkObject(this.netId);
            if (!networkObject)
                return;

            // Read on the receiving machine, so each player's own setting decides whether they
            // hear the sound.
            if(FirstAidSpray.enableSFX.Value == true)
                Util.PlaySound("sfx_rob_herb_proc", networkObject.gameObject);

            var modelLocator = networkObject.GetComponent<ModelLocator>();
            if (modelLocator && modelLocator.modelTransform)
            {
                var temporaryOverlayInstance = TemporaryOverlayManager.AddOverlay(modelLocator.modelTransform.gameObject);
                // Lasts twice as long as the pre-spray overlay, 1 second against 0.5.
                temporaryOverlayInstance.duration = 1f;
                temporaryOverlayInstance.destroyComponentOnEnd = true;
                temporaryOverlayInstance.originalMaterial = FirstAidSpray.sprayOverlay;
                temporaryOverlayInstance.inspectorCharacterModel = modelLocator.modelTransform.GetComponent<CharacterModel>();
                // The curve starts at 3 instead of the pre-spray's 1, then eases down to 0 by key
                // time 1.
                temporaryOverlayInstance.alphaCurve = AnimationCurve.EaseInOut(0, 3, 1, 0);
                temporaryOverlayInstance.animateShaderAlpha = true;
            }
            // Parented to the body so the particles follow it. The copy is then moved to the
            // body's corePosition and removes itself one second later through its DestroyOnTimer.
            GameObject sprayEffectInstance = UnityEngine.Object.Instantiate<GameObject>(FirstAidSpray.sprayEffect, networkObject.transform);
            sprayEffectInstance.transform.position = networkObject.GetComponent<CharacterBody>().corePosition;

        }

        /// <summary>
        /// Field order must match Deserialize: netId, then the GameObject.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.Write(this.netId);
            writer.Write(this.target);
        }
    }
}
