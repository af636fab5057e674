/*
 * Defines a legendary-tier item that cancels one lethal hit. When damage leaves the holder at zero
 * health, the apple is swapped for a consumed variant, and the holder is set to 1 health with a
 * second of invincibility and an 8 second buff. Init runs the config (empty), language, buff,
 * visuals and item setup in order, then installs two hooks. The damage hook does the lethal check
 * and sends SyncGoldenAppleEffect to clients. The stats hook turns the buff into 500 armor and
 * level-scaled regeneration. CreateItemDisplayRules places the apple model on a list of
 * characters, keyed by model or body name.
 */
using SolreFen.Modules;
using BepInEx.Configuration;
using RoR2;
using System.Linq;
using R2API;
using R2API.Utils;
using SolreFen.Modules.Components;
using R2API.Networking;
using UnityEngine;
using R2API.Networking.Interfaces;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using System.Runtime.CompilerServices;

namespace SolreFen.Content
{
    public class GoldenApple : ItemBase<GoldenApple>
    {
        /// <summary>
        /// Display prefab loaded in CreateItemDisplayRules and shared as followerPrefab by every
        /// display rule there.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;

        /// <summary>
        /// Buff granted for 8 seconds on a save. Its presence is what
        /// CharacterBody_RecalculateStats checks before adding armor and regen.
        /// </summary>
        public static BuffDef armorBuff;
        /// <summary>
        /// Tinted copy of the base game's pulverized overlay material, kept in a static field.
        /// </summary>
        public static Material procOverlay;
        /// <summary>
        /// Lighter overlay built from a copy of the artifact glass overlay.
        /// </summary>
        public static Material procOverlayMinor;
        /// <summary>
        /// Proc effect prefab with the orange sparkle material and an 8 second DestroyOnTimer, so
        /// each instance lasts as long as armorBuff.
        /// </summary>
        public static GameObject procEffect;

        // Text
        public override string ItemName => "Golden Apple";

        public override string ItemInternalName => "GoldenApple";

        public override string ItemLangTokenName => "GOLDEN_APPLE";

        public override string ItemPickupDesc => "Once per stage, survive a lethal hit.";

        public override string ItemFullDescription => "<style=cIsUtility>Upon taking damage that would kill you</style>, this item will be <style=cIsUtility>consumed</style> and you will <style=cIsHealing>survive</style> with <style=cIsHealing>1 second of invulnerability</style> and <style=cIsHealing>8 seconds of drastically boosted healing and health regeneration</style>. This item regenerates every stage.";

        public override string ItemLore => "Cradled in his hands sat the golden apple, shimmering in the warm glow of the setting sun as if it itself held the last light of day within. Holding the apple up in the light, he rotated it, examining it from every angle - he knew it may well be the only one of its kind. A rarity that could never be replaced. Slowly, he brought the apple to his lips, savoring the anticipation as much as he would savor the taste. After a breath of hesitation, he took a bite.\n\nRaw flavor burst forth unlike anything he had ever known. The apple was sweet, but more than that - it was alive, a harmony of flavor that told stories of ancient orchards and sun-soaked summers. As he continued biting into it, each was a journey, a memory, a moment captured in time. He closed his watering eyes, letting the taste wash over him, committing every nuance to memory.\n\nHe chewed slowly, deliberately, with full knowledge that this was the first and last time he would ever experience such perfection, and as he finished the last bite, he felt a pang - not of regret, but of a quiet acceptance. The apple was gone, and the taste would fade, but the memory would remain, pure and untainted. He smiled contently, knowing that he had experienced something truly extraordinary, even if only for a fleeting moment.\n\nIt was everything he had hoped for, and that was enough.";

        // Gameplay
        public override ItemTier Tier => ItemTier.Tier3;

        /// <summary>
        /// OnStageBeginEffect is set alongside Utility.
        /// </summary>
        public override ItemTag[] ItemTags => new ItemTag[] { ItemTag.Utility, ItemTag.OnStageBeginEffect };

        public override string CorruptsItem => "";

        /// <summary>
        /// Expression-bodied, so the asset is loaded from the bundle each time the property is
        /// read.
        /// </summary>
        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlGoldenApple");

        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texGoldenAppleIcon");

        /// <summary>
        /// Order matters: CreateBuffs assigns armorBuff before the hooks that read it are
        /// installed, and CreateVisuals registers the sync message before any save can send it.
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
            // Created once at init. HasBuff in the stats hook compares against this same BuffDef.
            armorBuff = Buffs.AddNewBuff("buffRobGoldenAppleArmor", null, Color.yellow, false, false, true);
        }

        private void CreateVisuals()
        {
            // Registers the message type with R2API networking so a save can send it to clients.
            NetworkingAPI.RegisterMessageType<SyncGoldenAppleEffect>();

            //model and display stuff
            procOverlay = GameObject.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/ArmorReductionOnHit/matPulverizedOverlay.mat").WaitForCompletion());
            // Tint channels are given as 0–255 values divided by 255. The material is an
            // instantiated copy, so these changes leave the base game's material untouched.
            procOverlay.SetColor("_TintColor", new Color(123f / 255f, 93f / 255f, 0f / 255f));
            procOverlay.SetTexture("_MainTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/TiledTextures/texCloudWhitenoise.png").WaitForCompletion());
            procOverlay.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampParentTeleport.png").WaitForCompletion());
            procOverlay.SetFloat("_Boost", 6f);
            procOverlay.SetFloat("_AlphaBoost", 0.5f);
            procOverlay.SetFloat("_AlphaBias", 0.25f);

            procOverlayMinor = GameObject.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/artifactworld/matArtifactGlassOverlay.mat").WaitForCompletion());
            procOverlayMinor.SetColor("_TintColor", Color.white);
            // Only the tint, remap ramp and alpha bias change on this copy; its other settings
            // stay as loaded.
            procOverlayMinor.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampParentTeleportIndicator.png").WaitForCompletion());
            procOverlayMinor.SetFloat("_AlphaBias", 0.5f);

            // Sparkle material for the proc effect. The same tint is built again as a separate
            // copy in CreateItemDisplayRules for the display model.
            Material mat = GameObject.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Firework/matFireworkSparkle.mat").WaitForCompletion());
            mat.SetColor("_TintColor", new Color(1, 47 / 255f, 0, 1));

            // Clone of the bundle's effect under a new name, with network registration turned off
            // (last argument false).
            procEffect = PrefabAPI.InstantiateClone(RobAssets.mainAssetBundle.LoadAsset<GameObject>("GoldenAppleProcEffect"), "RobGoldenAppleProcEffect", false);
            procEffect.GetComponent<ParticleSystemRenderer>().material = mat;
            procEffect.AddComponent<DestroyOnTimer>().duration = 8;
        }

        /// <summary>
        /// Empty; Init calls it, but the item reads no config entries.
        /// </summary>
        private void CreateConfig(ConfigFile config)
        {

        }

        /// <summary>
        /// Sets up the display prefab once by adding an ItemDisplay with renderer infos and
        /// swapping in a tinted sparkle material. Each rule then maps a key to a ParentedPrefab
        /// placement relative to a named child transform. Position, angles and scale are in that
        /// child's local space, which is why their sizes differ so much between entries.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            ItemBodyModelPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayGoldenApple");

            Material mat = GameObject.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Firework/matFireworkSparkle.mat").WaitForCompletion());
            mat.SetColor("_TintColor", new Color(1, 47 / 255f, 0, 1));

            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab);

            // Requires a direct child named Sparkles with a ParticleSystemRenderer on the display
            // prefab.
            ItemBodyModelPrefab.transform.Find("Sparkles").GetComponent<ParticleSystemRenderer>().material = mat;

            // Keys starting with mdl name base-game survivor models; the others name character
            // bodies.
            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();

            // Most survivor entries use a scale of roughly 0.05 to 0.11 on a chest or pelvis
            // child.
            rules.Add("mdlCommandoDualies", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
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

            // The Toolbot entry uses a much larger scale (about 0.43) and offsets of several
            // units, which fits its Chest child's local space.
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

            // Engineer carries the apple on the left cannon head, pitched 90 degrees, instead of
            // on the chest or pelvis.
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

            // Croco uses a scale near 1.29 and offsets over a unit from its Head child.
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

            rules.Add("RobDriverBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.13405F, 0.0262F, -0.13385F),
                    localAngles = new Vector3(355.7555F, 137.7591F, 193.558F),
                    localScale = new Vector3(0.0655F, 0.0655F, 0.0655F)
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

            // RobHunkBody's numbers are about two orders of magnitude larger than the others
            // (scale about 6.8). They only fit the local space of that body's Stomach child.
            rules.Add("RobHunkBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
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
                    localAngles = new Vector3(355.7555F, 137.7591F, 193.558F),
                    localScale = new Vector3(0.0845F, 0.0845F, 0.0845F)
                }
            });

            // Same position, angles and scale as the RobBelmontBody entry.
            rules.Add("RobDanteBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.06555F, 0.01065F, -0.21775F),
                    localAngles = new Vector3(355.7555F, 137.7591F, 193.558F),
                    localScale = new Vector3(0.0845F, 0.0845F, 0.0845F)
                }
            });

            rules.Add("RocketRacBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.07834F, -0.08148F, 0.1445F),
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

            // NemCommandoBody anchors to a SwordChargeEffect child with an offset of about 5 units
            // up.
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

            // ChirrBody places the apple on its Head child, pitched about 78 degrees.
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
        /// Both hooks call the original method first and then apply the item's changes on top of
        /// its result.
        /// </summary>
        public override void Hooks()
        {
            On.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
            On.RoR2.HealthComponent.UpdateLastHitTime += HealthComponent_UpdateLastHitTime;
        }

        /// <summary>
        /// Runs the original, then treats health at or below zero on a holder of a permanent apple
        /// as a lethal hit to undo. The holder gets 1 second of HiddenInvincibility, 8 seconds of
        /// armorBuff and exactly 1 health, and a permanent apple is exchanged for a permanent
        /// consumed apple. The master, if any, gets a transformation notification, and clients get
        /// SyncGoldenAppleEffect for the body's network id.
        /// </summary>
        private void HealthComponent_UpdateLastHitTime(On.RoR2.HealthComponent.orig_UpdateLastHitTime orig, RoR2.HealthComponent self, float damageValue, Vector3 damagePosition, bool damageIsSilent, UnityEngine.GameObject attacker, bool delayedDamage, bool firstHitOfDelayedDamage)
        {
            orig(self, damageValue, damagePosition, damageIsSilent, attacker, delayedDamage, firstHitOfDelayedDamage);
            // Only the permanent apple count is read here, so only permanent stacks can trigger a
            // save.
            if (self && self.body && self.body.inventory && self.body.inventory.GetItemCountPermanent(ItemBase<GoldenApple>.instance.ItemDef) > 0)
            {
                if (self.health <= 0f)
                {
                    self.body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 1f);
                    self.body.AddTimedBuff(armorBuff, 8f);
                    // Setting health to 1 puts the body back above zero; without it the hit would
                    // stay lethal despite the buffs.
                    self.health = 1;
                    self.body.inventory.RemoveItemPermanent(ItemBase<GoldenApple>.instance.ItemDef);
                    self.body.inventory.GiveItemPermanent(ItemBase<GoldenAppleConsumed>.instance.ItemDef);
                    // Bodies without a master get the save but no notification.
                    if (self.body.master) CharacterMasterNotificationQueue.SendTransformNotification(self.body.master, ItemBase<GoldenApple>.instance.ItemDef.itemIndex, ItemBase<GoldenAppleConsumed>.instance.ItemDef.itemIndex, CharacterMasterNotificationQueue.TransformationType.Default);

                    NetworkIdentity ni = self.GetComponent<NetworkIdentity>();
                    // A body without a NetworkIdentity sends no effect message.
                    if (ni) new SyncGoldenAppleEffect(ni.netId, self.gameObject).Send(NetworkDestination.Clients);
                }
            }
        }

        /// <summary>
        /// Adds the bonus after the original recalculation so the recalculation does not overwrite
        /// it. For example, at level 10 a buffed body gains 500 armor and 20 + 10 × 2 = 40 regen;
        /// at level 1 it gains 22 regen.
        /// </summary>
        private void CharacterBody_RecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, RoR2.CharacterBody self)
        {
            orig(self);
            if (self && self.HasBuff(armorBuff))
            {
                self.armor += 500;
                self.regen += 20 + (self.level * 2);
            }
        }
    }
}
