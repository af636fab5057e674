/*
 * Defines an item that lets its holder survive a lethal hit. Init builds the config, language,
 * armor buff, proc visuals and their sync message, and then the item and its hooks. After each
 * recorded hit, the UpdateLastHitTime hook checks whether health has reached zero. If it has, the
 * hook sets health to 1, grants one second of hidden invincibility and eight seconds of the armor
 * buff, swaps one apple for its consumed form, and tells clients to play the proc effect. The
 * RecalculateStats hook turns that buff into large armor and regeneration bonuses, and
 * CreateItemDisplayRules places the apple model on each supported character.
 */
using BepInEx.Configuration;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using SolreFen.Modules;
using RoR2;
using RoR2.Items;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace SolreFen.Content
{
    public class GoldenApple : ItemBase<GoldenApple>
    {
        public override string ItemName => "Golden Apple";

        public override string ItemInternalName => "GoldenApple";

        public override string ItemLangTokenName => "GOLDEN_APPLE";

        public override string ItemPickupDesc => "Once per stage, survive a lethal hit.";

        /// <summary>
        /// The numbers in this text are not read from code. They mirror the 1 s and 8 s buff
        /// durations in HealthComponent_UpdateLastHitTime, so change both together.
        /// </summary>
        public override string ItemFullDescription => $"<style=cIsUtility>Upon taking damage that would kill you</style>, this item will be <style=cIsUtility>consumed</style> and you will <style=cIsHealing>survive</style> with <style=cIsHealing>1 second of invulnerability</style> and <style=cIsHealing>8 seconds of drastically boosted healing and health regeneration</style>. This item regenerates every stage.";

        public override string ItemLore => "Cradled in his hands sat the golden apple, shimmering in the warm glow of the setting sun as if it itself held the last light of day within. Holding the apple up in the light, he rotated it, examining it from every angle - he knew it may well be the only one of its kind. A rarity that could never be replaced. Slowly, he brought the apple to his lips, savoring the anticipation as much as he would savor the taste. After a breath of hesitation, he took a bite.\n\nRaw flavor burst forth unlike anything he had ever known. The apple was sweet, but more than that - it was alive, a harmony of flavor that told stories of ancient orchards and sun-soaked summers. As he continued biting into it, each was a journey, a memory, a moment captured in time. He closed his watering eyes, letting the taste wash over him, committing every nuance to memory.\n\nHe chewed slowly, deliberately, with full knowledge that this was the first and last time he would ever experience such perfection, and as he finished the last bite, he felt a pang - not of regret, but of a quiet acceptance. The apple was gone, and the taste would fade, but the memory would remain, pure and untainted. He smiled contently, knowing that he had experienced something truly extraordinary, even if only for a fleeting moment.\n\nIt was everything he had hoped for, and that was enough.";

        /// <summary>
        /// Tier3 is the game's red, legendary tier.
        /// </summary>
        public override ItemTier Tier => ItemTier.Tier3;

        /// <summary>
        /// AIBlacklist keeps AI-controlled characters from being given the item.
        /// </summary>
        public override ItemTag[] ItemTags => new ItemTag[]
        {
            ItemTag.Utility,
            ItemTag.AIBlacklist
        };

        public override string CorruptsItem => "";

        /// <summary>
        /// Loads from the bundle on every access. CreateItemDisplayRules reaches the same asset
        /// through this property to set its normal map.
        /// </summary>
        public override UnityEngine.GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlGoldenApple");
        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texGoldenAppleIcon");

        /// <summary>
        /// Set once during setup and shared by every holder of the item.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;
        public static BuffDef armorBuff;
        public static Material procOverlay;
        public static Material procOverlayMinor;
        public static GameObject procEffect;

        /// <summary>
        /// CreateBuffs runs before Hooks, so armorBuff is set before either hook can read it.
        /// SyncGoldenAppleEffect is registered in CreateVisuals before any hit can send it.
        /// </summary>
        public override void Init(ConfigFile config)
        {
            CreateConfig(config);
            CreateLang();
            CreateBuffs();
            CreateVisuals();
            CreateItem();
            Hooks();
        }
        private void CreateBuffs()
        {
            // This buff acts as a marker: CharacterBody_RecalculateStats checks for it to add
            // armor and regeneration.
            GoldenApple.armorBuff = SolreFen.Modules.Buffs.AddNewBuff("buffRobGoldenAppleArmor", null, Color.yellow, false, false, true);
        }
        private void CreateVisuals()
        {
            // The message type must be registered before SyncGoldenAppleEffect can be sent or
            // received.
            NetworkingAPI.RegisterMessageType<SyncGoldenAppleEffect>();
            // Instantiate makes a copy of the game's material, so the tint and texture changes
            // below leave the original asset untouched.
            GoldenApple.procOverlay = GameObject.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/ArmorReductionOnHit/matPulverizedOverlay.mat").WaitForCompletion());
            procOverlay.SetColor("_TintColor", new Color(0.48235294f, 0.3647059f, 0f));
            procOverlay.SetTexture("_MainTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/TiledTextures/texCloudWhitenoise.png").WaitForCompletion());
            procOverlay.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampParentTeleport.png").WaitForCompletion());
            procOverlay.SetFloat("_Boost", 6f);
            procOverlay.SetFloat("_AlphaBoost", 0.5f);
            procOverlay.SetFloat("_AlphaBias", 0.25f);

            // A second overlay built the same way from a different base material, with a white
            // tint.
            procOverlayMinor = GameObject.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/artifactworld/matArtifactGlassOverlay.mat").WaitForCompletion());
            procOverlayMinor.SetColor("_TintColor", Color.white);
            procOverlayMinor.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampParentTeleportIndicator.png").WaitForCompletion());
            procOverlayMinor.SetFloat("_AlphaBias", 0.5f);

            // A copy of a sparkle material, recoloured orange-red for the proc particles.
            Material glintMat = GameObject.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Firework/matFireworkSparkle.mat").WaitForCompletion());
            glintMat.SetColor("_TintColor", new Color(1f, 0.18431373f, 0f, 1f));

            // The clone is made with registerNetwork set to false, so it is a local-only prefab
            // used for visuals.
            GoldenApple.procEffect = PrefabAPI.InstantiateClone(SolreFen.Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("GoldenAppleProcEffect"), "RobGoldenAppleProcEffect", false);
            procEffect.GetComponent<ParticleSystemRenderer>().material = glintMat;
            // The effect destroys itself after 8 s, the same length as the armor buff.
            procEffect.AddComponent<DestroyOnTimer>().duration = 8f;
        }
        private void CreateConfig(ConfigFile config)
        {
        }

        /// <summary>
        /// Each entry maps a model or body name to one rule. The rule parents a copy of the display
        /// prefab to the named child transform with the given local position, angles and scale.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            GoldenApple.ItemBodyModelPrefab = SolreFen.Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayGoldenApple");

            // The same recoloured sparkle as in CreateVisuals, but a separate copy used for the
            // displayed apple's Sparkles child.
            Material glintMat = GameObject.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Firework/matFireworkSparkle.mat").WaitForCompletion());
            glintMat.SetColor("_TintColor", new Color(1, 0.18431373f, 0f, 1f));

            // The ItemDisplay component and its renderer infos are added to the prefab itself, so
            // every display instance carries them.
            ItemDisplay iDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            iDisplay.rendererInfos = Modules.Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);
            // The display prefab and the pickup model both get the same normal map, taken from a
            // base-game texture.
            iDisplay.GetComponentInChildren<MeshRenderer>().material.SetTexture("_NormalTex", Addressables.LoadAssetAsync<Texture>("RoR2/DLC1/Gup/texGup_Normal.png").WaitForCompletion());
            ItemModel.GetComponentInChildren<MeshRenderer>().material.SetTexture("_NormalTex", Addressables.LoadAssetAsync<Texture>("RoR2/DLC1/Gup/texGup_Normal.png").WaitForCompletion());
            // This throws if the prefab has no child named Sparkles or that child lacks a
            // ParticleSystemRenderer.
            ItemBodyModelPrefab.transform.Find("Sparkles").GetComponent<ParticleSystemRenderer>().material = glintMat;

            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();
            rules.Add("mdlCommandoDualies", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.12378F, 0.47513F, -0.13126F),
                    localAngles = new Vector3(335.2147F,28.56007F,322.9463F),
                    localScale = new Vector3(0.09383F, 0.09383F, 0.09383F),
                },
            });
            rules.Add("mdlHuntress", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.13198F, -0.06015F, 0.07731F),
                    localAngles = new Vector3(348.1247F,183.9512F,169.1908F),
                    localScale = new Vector3(0.08593F, 0.08593F, 0.08593F),
                },
            });
            rules.Add("mdlToolbot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-2.00683F, 2.84552F, -1.52223F),
                    localAngles = new Vector3(0F,352.2848F,0F),
                    localScale = new Vector3(0.43225F, 0.43225F, 0.43225F),
                },
            });
            rules.Add("mdlEngi", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "CannonHeadL",
                    localPos = new Vector3(0.09522F, 0.31052F, 0.24853F),
                    localAngles = new Vector3(90F,36.47523F,0F),
                    localScale = new Vector3(0.06413F, 0.06413F, 0.06413F),
                },
            });
            rules.Add("mdlMage", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.14269F, -0.07705F, 0.05994F),
                    localAngles = new Vector3(353.0836F,190.8891F,180F),
                    localScale = new Vector3(0.05892F, 0.05892F, 0.05892F),
                },
            });
            rules.Add("mdlMerc", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "ClavicleL",
                    localPos = new Vector3(0F,0.17305F,-0.13412F),
                    localAngles = new Vector3(276.5095F,0F,0F),
                    localScale = new Vector3(0.06806F, 0.06806F, 0.06806F),
                },
            });
            rules.Add("mdlTreebot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "FlowerBase",
                    localPos = new Vector3(-0.53153F, 0.12352F, 0.28028F),
                    localAngles = new Vector3(0F,40.3068F,0F),
                    localScale = new Vector3(0.14983F, 0.14983F, 0.14983F),
                },
            });
            rules.Add("mdlLoader", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.15177F, 0.2778F, -0.32351F),
                    localAngles = new Vector3(327.4828F,185.3851F,48.80928F),
                    localScale = new Vector3(0.08468F, 0.08468F, 0.08468F),
                },
            });
            rules.Add("mdlCroco", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "Head",
                    localPos = new Vector3(0F,-1.52284F,1.85544F),
                    localAngles = new Vector3(64.55589F,180F,180F),
                    localScale = new Vector3(1.2937F, 1.2937F, 1.2937F),
                },
            });
            rules.Add("mdlCaptain", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.14199F, 0.39158F, -0.24602F),
                    localAngles = new Vector3(2.68429F,275.5086F,334.0983F),
                    localScale = new Vector3(0.11424F, 0.11424F, 0.11424F),
                },
            });
            rules.Add("mdlBandit2", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.17341F, -0.00001F, -0.18934F),
                    localAngles = new Vector3(0.00001F,355.1638F,180F),
                    localScale = new Vector3(0.07049F, 0.07049F, 0.07049F),
                },
            });
            rules.Add("RobDriverBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.13405F, 0.0262F, -0.13385F),
                    localAngles = new Vector3(355.7555F,137.7591F,193.558F),
                    localScale = new Vector3(0.0655F, 0.0655F, 0.0655F),
                },
            });
            rules.Add("RobRavagerBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.22731F, 0.02031F, -0.14571F),
                    localAngles = new Vector3(4.73584F,152.6472F,164.5445F),
                    localScale = new Vector3(0.08236F, 0.08236F, 0.08236F),
                },
            });
            rules.Add("RobHunkBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "Stomach",
                    localPos = new Vector3(-18.49792F, 14.87638F, -13.15592F),
                    localAngles = new Vector3(0F,0F,348.4494F),
                    localScale = new Vector3(6.83168F, 6.83168F, 6.83168F),
                },
            });
            rules.Add("RobBelmontBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.06555F, 0.01065F, -0.21775F),
                    localAngles = new Vector3(355.7555F,137.7591F,193.558F),
                    localScale = new Vector3(0.0845F, 0.0845F, 0.0845F),
                },
            });
            // Uses the same placement as RobBelmontBody, value for value.
            rules.Add("RobDanteBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.06555F, 0.01065F, -0.21775F),
                    localAngles = new Vector3(355.7555F,137.7591F,193.558F),
                    localScale = new Vector3(0.0845F, 0.0845F, 0.0845F),
                },
            });
            rules.Add("RocketRacBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.07834F, -0.08148F, 0.1445F),
                    localAngles = new Vector3(336.0034F,208.1766F,164.3669F),
                    localScale = new Vector3(0.07968F, 0.07968F, 0.07968F),
                },
            });
            rules.Add("Executioner2Body", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.14337F, -0.04779F, -0.13103F),
                    localAngles = new Vector3(346.4568F,38.64721F,180F),
                    localScale = new Vector3(0.05453F, 0.05453F, 0.05453F),
                },
            });
            // This rule is parented to SwordChargeEffect rather than to a body bone.
            rules.Add("NemCommandoBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "SwordChargeEffect",
                    localPos = new Vector3(-0.53533F, 5.03044F, 0.13166F),
                    localAngles = new Vector3(0F,244.5352F,0F),
                    localScale = new Vector3(0.41003F, 0.41003F, 0.41003F),
                },
            });
            rules.Add("ChirrBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "Head",
                    localPos = new Vector3(0F,0.28522F,0.43569F),
                    localAngles = new Vector3(77.96349F,0F,0F),
                    localScale = new Vector3(0.24239F, 0.24239F, 0.24239F),
                },
            });
            rules.Add("NemMercBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = GoldenApple.ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.25568F, 0.06121F, 0.01799F),
                    localAngles = new Vector3(343.6226F,180F,180F),
                    localScale = new Vector3(0.06146F, 0.06146F, 0.06146F),
                },
            });

            return rules;
        }

        /// <summary>
        /// Both hooks are global detours, so they run for every body and HealthComponent, holder or
        /// not. Each handler checks for the item or buff itself.
        /// </summary>
        public override void Hooks()
        {
            On.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
            On.RoR2.HealthComponent.UpdateLastHitTime += HealthComponent_UpdateLastHitTime;
        }

        /// <summary>
        /// The check reads health after orig has recorded the hit. A value at or below zero at that
        /// point is treated as a lethal hit.
        /// </summary>
        private void HealthComponent_UpdateLastHitTime(On.RoR2.HealthComponent.orig_UpdateLastHitTime orig, HealthComponent self, float damageValue, Vector3 damagePosition, bool damageIsSilent, GameObject attacker, bool delayedDamage, bool firstHitOfDelayedDamage)
        {
            // orig runs first so the game's last-hit bookkeeping is finished before health is
            // changed here.
            orig(self, damageValue, damagePosition, damageIsSilent, attacker, delayedDamage, firstHitOfDelayedDamage);
            // Only permanent apple stacks count, so a body holding none permanently is never
            // saved.
            if(self && self.body && self.body.inventory && self.body.inventory.GetItemCountPermanent(GoldenApple.instance.ItemDef) > 0)
            {
                // Example: a body with 30 health hit for 50 is left at -20, so the save fires. A
                // hit that leaves exactly 0 also fires it.
                if(self.health <= 0)
                {
                    // One second of invincibility covers follow-up hits. Eight seconds of the
                    // armor buff drive the bonuses in CharacterBody_RecalculateStats.
                    self.body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 1f);
                    self.body.AddTimedBuff(GoldenApple.armorBuff, 8f);
                    // Health is set rather than added to, so it is always exactly 1 no matter how
                    // far below zero the hit went.
                    self.health = 1f;

                    // Only one apple is spent per save. With 2 held, the first lethal hit leaves 1
                    // apple and 1 consumed.
                    self.body.inventory.RemoveItemPermanent(GoldenApple.instance.ItemDef, 1);
                    self.body.inventory.GiveItemPermanent(GoldenAppleConsumed.instance.ItemDef, 1);
                    // Shows the apple turning into its consumed form. Bodies without a master skip
                    // the notification.
                    if (self.body.master) CharacterMasterNotificationQueue.SendTransformNotification(self.body.master, GoldenApple.instance.ItemDef.itemIndex, GoldenAppleConsumed.instance.ItemDef.itemIndex, CharacterMasterNotificationQueue.TransformationType.Default);

                    NetworkIdentity nw = self.GetComponent<NetworkIdentity>();
                    // Clients play the proc effect through this message. A body without a
                    // NetworkIdentity gets no effect on clients.
                    if(nw) new SyncGoldenAppleEffect(nw.netId, self.gameObject).Send(NetworkDestination.Clients);
                }
            }
        }

        private void CharacterBody_RecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            // orig runs first, so these bonuses sit on top of all the normally computed stats.
            orig(self);
            if(self && self.HasBuff(GoldenApple.armorBuff))
            {
                self.armor += 500f;
                // Regeneration grows with level. At level 10 it adds 20 + 20 = 40, alongside +500
                // armor, for as long as the buff lasts.
                self.regen += 20f + self.level * 2f;
            }
        }
    }
}
