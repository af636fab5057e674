/*
 * Adds a rare item whose owner's hits can launch a homing missile. Its pickup and body models are
 * clones of the game's missile launcher, recoloured with a gold material. Init sets up config,
 * language, the item and then the hooks. The damage hook runs after each hit lands and rolls a
 * chance scaled by the hit's proc coefficient; on success it calls the missile helper once, with a
 * coefficient of three per stack. Around that one call a static flag is raised, so the item-count
 * hook reports at least one MoreMissile copy for any inventory; the flag is lowered straight
 * after.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using RoR2.Items;
using UnityEngine;
using R2API;
using SolreFen.Modules;
using static R2API.RecalculateStatsAPI;
using RoR2.ExpansionManagement;
using RoR2.ContentManagement;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;

namespace SolreFen.Content
{
    /// <summary>
    /// The item's names, tier and models come from the overrides below, and the behaviour comes
    /// from the two hooks that Hooks attaches.
    /// </summary>
    public class RedATG : ItemBase<RedATG>
    {
        /// <summary>
        /// A shared display prefab built in CreateItemDisplayRules. Every display rule points at
        /// this same object, so a change to its material or components shows on every character.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;

        public override string ItemName => "AtG Missile Mk. 2";
        public override string ItemInternalName => "RedATG";
        public override string ItemLangTokenName => "REDDATG";
        public override string ItemPickupDesc => "Chance to fire missiles.";
        /// <summary>
        /// The 7% here and the 300% per stack match the roll chance and the per-stack coefficient
        /// in HealthComponent_TakeDamage. Change the text and the code together.
        /// </summary>
        public override string ItemFullDescription => "<style=cIsDamage>7%</style> to fire three missiles that deal <style=cIsDamage>3x300%</style> <style=cStack>(+300% per stack)</style> TOTAL damage.";
        public override string ItemLore => "";

        public override ItemTier Tier => ItemTier.Tier3;

        public override string CorruptsItem => "";

        /// <summary>
        /// Each read of this property calls CreateModel, which makes a new clone of the pickup
        /// prefab every time.
        /// </summary>
        public override GameObject ItemModel => CreateModel();

        /// <summary>
        /// LoadAsset looks the sprite up by name in the shared bundle and returns null if no asset
        /// has that name.
        /// </summary>
        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texRedATGIcon");

        /// <summary>
        /// Hooks runs last, after CreateItem. The damage hook reads instance.ItemDef, so the item
        /// must be created before any hit can reach that hook.
        /// </summary>
        public override void Init(ConfigFile config)
        {
            CreateConfig(config);
            CreateLang();
            CreateItem();
            Hooks();
        }

        protected override void CreateCraftableDef()
        {
            // Passes the base missile item definition twice, then this item and a count of 1.
            // Together these form the crafting recipe that turns two of the common missile item
            // into one of this item.
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Missile/Missile.asset").WaitForCompletion(),
                Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Missile/Missile.asset").WaitForCompletion(),
                ItemDef, 1);
        }

        public static GameObject CreateModel()
        {
            // WaitForCompletion blocks until the addressable asset is loaded. The clone gets its
            // own name, and the final true asks R2API to register the clone for networking.
            var model = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Missile/PickupMissileLauncher.prefab").WaitForCompletion(), "PickupRedATG", true);

            // Only the first SkinnedMeshRenderer found under the clone gets the gold material.
            model.GetComponentInChildren<SkinnedMeshRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/DLC2/helminthroost/Assets/matHRGold.mat").WaitForCompletion();

            return model;
        }

        private void CreateConfig(ConfigFile config)
        {
            
        }

        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            // This is built in the same way as the pickup model but from the display prefab. It is
            // stored in the static field so that every rule below can reference it.
            ItemBodyModelPrefab = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Missile/DisplayMissileLauncher.prefab").WaitForCompletion(), "DisplayRedATG", true);
            ItemBodyModelPrefab.GetComponentInChildren<SkinnedMeshRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/DLC2/helminthroost/Assets/matHRGold.mat").WaitForCompletion();

            // The ItemDisplay component gets its renderer infos from the clone's own renderers, so
            // the gold material set just above is what gets recorded.
            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);

            // Each key names a character, and each value holds one ParentedPrefab rule. Position,
            // rotation and scale are all in the local space of the named child bone.
            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();

            // Commando, Artificer and Mercenary share the same angles and scale and differ only in
            // position on the chest.
            rules.Add("mdlCommandoDualies", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Commando
                    childName = "Chest",
                    localPos = new Vector3(0.22966F, 0.76148F, -0.07406F),
                    localAngles = new Vector3(5.46055F, 358.2124F, 341.8423F),
                    localScale = new Vector3(0.10475F, 0.10475F, 0.10475F),
                }
            });
            rules.Add("mdlHuntress", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, // Huntress
                    childName = "Chest",
                    localPos = new Vector3(0.1913F, 0.58058F, 0.00542F),
                    localAngles = new Vector3(350.6059F, 313.1984F, 343.4855F),
                    localScale = new Vector3(0.10475F, 0.10475F, 0.10475F),
                }
            });
            // This body's rig uses much larger local units, so the offset and the scale of about
            // 0.52 are several times those of the human-sized characters.
            rules.Add("mdlToolbot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Toolbot
                    childName = "Chest",
                    localPos = new Vector3(2.54401F, 4.08782F, -1.73103F),
                    localAngles = new Vector3(1.7715F, 359.4217F, 341.9186F),
                    localScale = new Vector3(0.52131F, 0.52131F, 0.52131F),
                }
            });
            rules.Add("mdlEngi", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Engi
                    childName = "Chest",
                    localPos = new Vector3(0.09F, 0.89401F, -0.24898F),
                    localAngles = new Vector3(347.5188F, 0F, 0F),
                    localScale = new Vector3(0.1F, 0.1F, 0.1F),
                }
            });
            rules.Add("mdlMage", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Artificer
                    childName = "Chest",
                    localPos = new Vector3(0.26268F, 0.56734F, -0.11591F),
                    localAngles = new Vector3(5.46055F, 358.2124F, 341.8423F),
                    localScale = new Vector3(0.10475F, 0.10475F, 0.10475F),
                }
            });
            rules.Add("mdlMerc", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Merc
                    childName = "Chest",
                    localPos = new Vector3(0.19956F, 0.5821F, -0.09216F),
                    localAngles = new Vector3(5.46055F, 358.2124F, 341.8423F),
                    localScale = new Vector3(0.10475F, 0.10475F, 0.10475F),
                }
            });
            rules.Add("mdlTreebot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    // This body has no Chest entry, so the launcher is attached to the FlowerBase
                    // child instead, rotated about 70 degrees around Z.
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Treebot
                    childName = "FlowerBase",
                    localPos = new Vector3(-1.43783F, 0.1277F, -0.46937F),
                    localAngles = new Vector3(341.4009F, 6.33598F, 70.80502F),
                    localScale = new Vector3(0.13783F, 0.13783F, 0.13783F),
                }
            });
            rules.Add("mdlLoader", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Loader
                    childName = "Chest",
                    localPos = new Vector3(0.27726F, 0.74529F, -0.06779F),
                    localAngles = new Vector3(3.20127F, 351.4156F, 341.3283F),
                    localScale = new Vector3(0.10475F, 0.10475F, 0.10475F),
                }
            });
            rules.Add("mdlCroco", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Croco
                    childName = "Chest",
                    localPos = new Vector3(-3.08107F, 3.43737F, 5.01773F),
                    localAngles = new Vector3(313.7906F, 180.7727F, 322.6523F),
                    localScale = new Vector3(0.86606F, 0.86606F, 0.86606F),
                }
            });
            rules.Add("mdlCaptain", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Captain
                    childName = "Chest",
                    localPos = new Vector3(0.2112F, 0.72774F, -0.18548F),
                    localAngles = new Vector3(1.52244F, 25.42173F, 334.4399F),
                    localScale = new Vector3(0.10475F, 0.10475F, 0.10475F),
                }
            });
            rules.Add("mdlBandit2", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Bandit2
                    childName = "Chest",
                    localPos = new Vector3(0.2651F, 0.5971F, -0.02968F),
                    localAngles = new Vector3(344.9968F, 290.6564F, 348.314F),
                    localScale = new Vector3(0.10475F, 0.10475F, 0.10475F),
                }
            });
            // From here on, the keys are body names rather than mdl model names.
            rules.Add("RobDriverBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Driver
                    childName = "Pelvis",
                    localPos = new Vector3(0.23055F, 0.03596F, -0.03267F),
                    localAngles = new Vector3(42.27256F, 180F, 180F),
                    localScale = new Vector3(0.04879F, 0.04879F, 0.04879F),
                }
            });
            rules.Add("RobRavagerBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Ravager
                    childName = "Sword",
                    localPos = new Vector3(0F, -0.15891F, -0.01772F),
                    localAngles = new Vector3(27.05436F, 180F, 180F),
                    localScale = new Vector3(0.04879F, 0.04879F, 0.04879F),
                }
            });
            rules.Add("RobHunkBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    // The offsets and the scale of about 6.4 are far larger than any other entry.
                    // They only make sense in this rig's chest space, so don't copy them to other
                    // bodies.
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Hunk
                    childName = "Chest",
                    localPos = new Vector3(19.87928F, 40.38994F, -5.84139F),
                    localAngles = new Vector3(4.04053F, 359.6588F, 335.9989F),
                    localScale = new Vector3(6.39348F, 6.39348F, 6.39348F),
                }
            });
            rules.Add("RobBelmontBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Belmont
                    childName = "Chest",
                    localPos = new Vector3(0.26582F, 0.70042F, -0.09826F),
                    localAngles = new Vector3(18.38354F, 14.93482F, 330.9027F),
                    localScale = new Vector3(0.08393F, 0.08393F, 0.08393F),
                }
            });
            rules.Add("RobDanteBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Dante
                    childName = "Chest",
                    localPos = new Vector3(0.34047F, 0.72285F, 0.02786F),
                    localAngles = new Vector3(358.2003F, 322.3756F, 333.355F),
                    localScale = new Vector3(0.11243F, 0.11243F, 0.11243F),
                }
            });
            // Uses exactly the same position, angles and scale as the Belmont entry above.
            rules.Add("RocketRacBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Rocket
                    childName = "Chest",
                    localPos = new Vector3(0.26582F, 0.70042F, -0.09826F),
                    localAngles = new Vector3(18.38354F, 14.93482F, 330.9027F),
                    localScale = new Vector3(0.08393F, 0.08393F, 0.08393F),
                }
            });
            rules.Add("Executioner2Body", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Executioner
                    childName = "Pelvis",
                    localPos = new Vector3(-0.25118F, -0.0075F, 0.00241F),
                    localAngles = new Vector3(17.83035F, 180F, 163.0085F),
                    localScale = new Vector3(0.04957F, 0.04957F, 0.04957F),
                }
            });
            // The Z offset of about 1.04 and the roughly 90 degree roll set this entry apart from
            // the other Pelvis mounts.
            rules.Add("NemCommandoBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Nemesis Commando
                    childName = "Pelvis",
                    localPos = new Vector3(0.18887F, -0.00058F, 1.03965F),
                    localAngles = new Vector3(359.9614F, 348.6438F, 89.80801F),
                    localScale = new Vector3(0.35303F, 0.35303F, 0.35303F),
                }
            });
            rules.Add("ChirrBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Chirr
                    childName = "ShoulderL",
                    localPos = new Vector3(0.27618F, 0.37767F, 0F),
                    localAngles = new Vector3(11.86533F, 176.0856F, 161.5931F),
                    localScale = new Vector3(0.16852F, 0.16852F, 0.16852F),
                }
            });
            rules.Add("NemMercBody", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab, //Nemesis Mercenary
                    childName = "Pelvis",
                    localPos = new Vector3(-0.25606F, 0.10018F, -0.07686F),
                    localAngles = new Vector3(15.82455F, 180F, 171.8965F),
                    localScale = new Vector3(0.05858F, 0.05858F, 0.05858F),
                }
            });

            return rules;
        }

        /// <summary>
        /// Both hooks are global. The damage hook runs for every hit in the game, and the count
        /// hook runs for every item lookup on every inventory.
        /// </summary>
        public override void Hooks()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            On.RoR2.Inventory.GetItemCount_ItemDef += Inventory_GetItemCount_ItemDef;
        }

        /// <summary>
        /// Asks the game for the real count first. The result is only changed while forceMoreMissile is
        /// raised.
        /// </summary>
        private int Inventory_GetItemCount_ItemDef(On.RoR2.Inventory.orig_GetItemCount_ItemDef orig, Inventory self, ItemDef itemDef)
        {
            int itemCount = orig(self, itemDef);
            // While the flag is raised, a MoreMissile count of 0 or 1 reads as 1 and higher counts
            // pass through unchanged. For example, a real count of 0 returns 1, and a real count
            // of 3 returns 3. The itemDef truth test keeps a null definition from being compared.
            if (forceMoreMissile && itemDef && itemDef == DLC1Content.Items.MoreMissile && itemCount <= 1) itemCount = 1;
            return itemCount;
        }
        /// <summary>
        /// Static and shared by all inventories. It is raised only for the span of the FireMissile
        /// call in the damage hook.
        /// </summary>
        public static bool forceMoreMissile;
        /// <summary>
        /// Calls the original first, so the hit is fully applied before the item can proc. The
        /// missile is an extra effect on top of that hit.
        /// </summary>
        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            orig(self, damageInfo);

            // Hits with no attacker, or with an attacker that has no CharacterBody, never proc.
            if (damageInfo.attacker)
            {
                CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                if (attackerBody)
                {
                    // A master is required because it is passed to the chance roll, so bodies
                    // without a master cannot proc.
                    if (attackerBody.inventory && attackerBody.master)
                    {
                        // Counts are read through the hooked GetItemCount. The flag is not raised
                        // yet, so this is the real stack count.
                        int itemCount = attackerBody.inventory.GetItemCount(instance.ItemDef);

                        if (itemCount > 0)
                        {
                            // The chance is 7 percent times the proc coefficient. A coefficient of
                            // 1 gives 7%, 0.5 gives 3.5%, and 0 never procs. Hits dealing no
                            // damage, and the missiles' own hits, are skipped before any roll is
                            // made.
                            if (damageInfo.damage > 0 && !damageInfo.procChainMask.HasProc(ProcType.Missile) && Util.CheckRoll(7 * damageInfo.procCoefficient, attackerBody.master))
                            {
                                // Raised just before the missile call, so any MoreMissile count
                                // lookup made inside FireMissile sees at least one copy.
                                forceMoreMissile = true;
                                // The coefficient grows by 3 per stack: one copy gives 3, two give
                                // 6 and four give 12. It is applied to the triggering hit's damage
                                // by Util.OnHitProcDamage.
                                float damageCoefficient = 3 * itemCount;
                                float missileDamage = Util.OnHitProcDamage(damageInfo.damage, attackerBody.damage, damageCoefficient);
                                // Launches from the attacker's core position toward the body that
                                // was just hit. It reuses the hit's proc chain mask and crit flag
                                // and uses the common missile prefab with the item damage colour.
                                MissileUtils.FireMissile(attackerBody.corePosition, attackerBody, damageInfo.procChainMask, self.gameObject, missileDamage, damageInfo.crit, GlobalEventManager.CommonAssets.missilePrefab, DamageColorIndex.Item, true);
                                // Lowered straight after the call, so GetItemCount reports real
                                // MoreMissile counts again for every other lookup.
                                forceMoreMissile = false;
                            }
                        }
                    }
                }
            }
        }
    }
}
