/*
 * Defines a Tier3 item that, on a successful proc roll after a hit, fires missiles at the victim,
 * along with its gold pickup model, per-body display rules and a crafting entry. Init runs config,
 * language and item setup, then registers two global hooks. The TakeDamage hook rolls the proc
 * after each damaging hit and calls MissileUtils.FireMissile. Around that call it raises the
 * static forceMoreMissile flag. While the flag is up, the GetItemCount hook reports at least one
 * MoreMissile stack for any inventory that asks. The display prefab is cloned inside
 * CreateItemDisplayRules and shared by every display rule.
 */
using BepInEx.Configuration;
using R2API;
using SolreFen.Modules;
using RoR2;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace SolreFen.Content
{
    //This is an example of an item that can be put in a chest
    public class RedATG : ItemBase<RedATG>
    {

        public override string ItemName => "AtG Missile Mk. 2";

        public override string ItemInternalName => "RedATG";

        public override string ItemLangTokenName => "REDDATG";

        public override string ItemPickupDesc => "Chance to fire missiles.";

        /// <summary>
        /// The 300% per stack matches damageCoefficient in HealthComponent_TakeDamage, which is 3
        /// per stack. The 7% is the base chance of the proc roll there, before it is scaled by the
        /// proc coefficient.
        /// </summary>
        public override string ItemFullDescription => "<style=cIsDamage>7%</style> to fire three missiles that deal <style=cIsDamage>3x300%</style> <style=cStack>(+300% per stack)</style> TOTAL damage.";

        public override string ItemLore => "";

        public override ItemTier Tier => ItemTier.Tier3;

        public override string CorruptsItem => "";

        /// <summary>
        /// Expression-bodied, so every read of ItemModel calls CreateModel and builds a fresh clone
        /// rather than returning a cached one.
        /// </summary>
        public override GameObject ItemModel => CreateModel();
        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texRedATGIcon");

        /// <summary>
        /// Assigned in CreateItemDisplayRules and used as followerPrefab by every rule built there,
        /// so it is null until that method has run.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;

        /// <summary>
        /// The only link between the two hooks. It is true only between the assignments around
        /// FireMissile in HealthComponent_TakeDamage. Because it is static, it affects GetItemCount
        /// calls on every inventory during that window, not just the attacker's.
        /// </summary>
        public static bool forceMoreMissile = false;

        public override void Init(ConfigFile config)
        {
            CreateConfig(config);
            CreateLang();
            CreateItem();
            // Hooks is called last, after the item is created, so ItemDef is already available
            // when the hooks read it.
            Hooks();
        }

        protected override void CreateCraftableDef()
        {
            // Loads the base-game Missile ItemDef twice and passes both, followed by this item's
            // ItemDef, to Helpers.NewCraftableDef.
            Modules.Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Missile/Missile.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Missile/Missile.asset").WaitForCompletion(), ItemDef);
        }

        public static GameObject CreateModel()
        {
            var item = "RoR2/Base/Missile/PickupMissileLauncher.prefab";

            // Clones the base-game missile launcher pickup under a new name, so the material
            // change below does not touch the original prefab.
            var model = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>(item).WaitForCompletion(), "PickupRedATG");
            // GetComponentInChildren returns the first SkinnedMeshRenderer found, including one on
            // the root. Only that renderer gets the gold material, and the mesh stays the
            // base-game one.
            model.GetComponentInChildren<SkinnedMeshRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/DLC2/helminthroost/Assets/matHRGold.mat").WaitForCompletion();
            return model;
        }

        private void CreateConfig(ConfigFile config)
        {

        }

        /// <summary>
        /// Builds one ParentedPrefab rule per body key, each attaching the same cloned display
        /// prefab to a named child transform with a hand-tuned offset, rotation and uniform scale.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            var inameAssetLoc = "RoR2/Base/Missile/DisplayMissileLauncher.prefab";
            var inameAssetPrefab = Addressables.LoadAssetAsync<GameObject>(inameAssetLoc).WaitForCompletion();


            // Cloning keeps the base-game display prefab unchanged when its material is replaced
            // and an ItemDisplay is added.
            ItemBodyModelPrefab = PrefabAPI.InstantiateClone(inameAssetPrefab, "DisplayRedATG");

            //------------------------------------
            //if using an asset from a previous game you must add the mesh renderers
            ItemBodyModelPrefab.GetComponentInChildren<SkinnedMeshRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/DLC2/helminthroost/Assets/matHRGold.mat").WaitForCompletion(); 
            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            // Renderer infos are gathered from the prefab after the gold material has been
            // assigned to it.
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab);
            //------------------------------------

            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();

            // Commando, Mage and Merc share the same rotation and 0.10475 scale; only their chest
            // offsets differ.
            rules.Add("mdlCommandoDualies", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.22966F, 0.76148F, -0.07406F),
                    localAngles = new Vector3(5.46055F, 358.2124F, 341.8423F),
                    localScale = new Vector3(0.10475F, 0.10475F, 0.10475F)
                }
            });
            rules.Add("mdlHuntress", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.1913F, 0.58058F, 0.00542F),
                    localAngles = new Vector3(350.6059F, 313.1984F, 343.4855F),
                    localScale = new Vector3(0.10475F, 0.10475F, 0.10475F)
                }
            });
            // Toolbot uses a scale about five times the common 0.10475, with offsets of similar
            // magnitude.
            rules.Add("mdlToolbot", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(2.54401F, 4.08782F, -1.73103F),
                    localAngles = new Vector3(1.7715F, 359.4217F, 341.9186F),
                    localScale = new Vector3(0.52131F, 0.52131F, 0.52131F)
                }
            });
            rules.Add("mdlEngi", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.09F, 0.89401F, -0.24898F),
                    localAngles = new Vector3(347.5188F, 0F, 0F),
                    localScale = new Vector3(0.1F, 0.1F, 0.1F)
                }
            });
            rules.Add("mdlMage", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.26268F, 0.56734F, -0.11591F),
                    localAngles = new Vector3(5.46055F, 358.2124F, 341.8423F),
                    localScale = new Vector3(0.10475F, 0.10475F, 0.10475F)
                }
            });
            rules.Add("mdlMerc", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.19956F, 0.5821F, -0.09216F),
                    localAngles = new Vector3(5.46055F, 358.2124F, 341.8423F),
                    localScale = new Vector3(0.10475F, 0.10475F, 0.10475F)
                }
            });
            // Treebot is parented to FlowerBase rather than Chest, and the model is rolled about
            // 70 degrees on its z axis.
            rules.Add("mdlTreebot", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "FlowerBase",
                    localPos = new Vector3(-1.43783F, 0.1277F, -0.46937F),
                    localAngles = new Vector3(341.4009F, 6.33598F, 70.80502F),
                    localScale = new Vector3(0.13783F, 0.13783F, 0.13783F)
                }
            });
            rules.Add("mdlLoader", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.27726F, 0.74529F, -0.06779F),
                    localAngles = new Vector3(3.20127F, 351.4156F, 341.3283F),
                    localScale = new Vector3(0.10475F, 0.10475F, 0.10475F)
                }
            });
            // Croco's rule is turned roughly 180 degrees about y and scaled to 0.86606, far above
            // the common 0.10475.
            rules.Add("mdlCroco", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-3.08107F, 3.43737F, 5.01773F),
                    localAngles = new Vector3(313.7906F, 180.7727F, 322.6523F),
                    localScale = new Vector3(0.86606F, 0.86606F, 0.86606F)
                }
            });
            rules.Add("mdlCaptain", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.2112F, 0.72774F, -0.18548F),
                    localAngles = new Vector3(1.52244F, 25.42173F, 334.4399F),
                    localScale = new Vector3(0.10475F, 0.10475F, 0.10475F)
                }
            });
            rules.Add("mdlBandit2", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.2651F, 0.5971F, -0.02968F),
                    localAngles = new Vector3(344.9968F, 290.6564F, 348.314F),
                    localScale = new Vector3(0.10475F, 0.10475F, 0.10475F)
                }
            });
            // Driver, Executioner2 and NemMerc attach at Pelvis with a scale of about 0.05, much
            // smaller than the chest-mounted rules.
            rules.Add("RobDriverBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.23055f, 0.03596f, -0.03267f),
                    localAngles = new Vector3(42.27256f, 180F, 180F),
                    localScale = new Vector3(0.04879f, 0.04879f, 0.04879f)
                }
            });
            // Ravager attaches to its Sword child, not to a body bone.
            rules.Add("RobRavagerBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Sword",
                    localPos = new Vector3(0f, -0.15891f, -0.01772f),
                    localAngles = new Vector3(27.05436F, 180F, 180F),
                    localScale = new Vector3(0.04879f, 0.04879f, 0.04879f)
                }
            });
            // Hunk's scale of 6.39348 and position offsets in the tens are far outside the other
            // rules' ranges.
            rules.Add("RobHunkBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(19.87928f, 40.38994f, -5.84139f),
                    localAngles = new Vector3(4.04053F, 359.6588F, 335.9989F),
                    localScale = new Vector3(6.39348f, 6.39348f, 6.39348f)
                }
            });
            rules.Add("RobBelmontBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.26582f, 0.70042f, -0.09826f),
                    localAngles = new Vector3(18.38354f, 14.93482f, 330.9027f),
                    localScale = new Vector3(0.08393f, 0.08393f, 0.08393f)
                }
            });
            rules.Add("RobDanteBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.34047f, 0.72285f, 0.02786f),
                    localAngles = new Vector3(358.2003F, 322.3756F, 333.355F),
                    localScale = new Vector3(0.11243f, 0.11243f, 0.11243f)
                }
            });
            // Copies Belmont's position, rotation and scale exactly.
            rules.Add("RocketRacBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.26582f, 0.70042f, -0.09826f),
                    localAngles = new Vector3(18.38354F, 14.93482F, 330.9027F),
                    localScale = new Vector3(0.08393f, 0.08393f, 0.08393f)
                }
            });
            rules.Add("Executioner2Body", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.25118f, -0.0075f, 0.00241f),
                    localAngles = new Vector3(17.83035F, 180F, 163.0085F),
                    localScale = new Vector3(0.04957f, 0.04957f, 0.04957f)
                }
            });
            // NemCommando sits on Pelvis but at 0.35303 scale, about seven times the other pelvis
            // rules.
            rules.Add("NemCommandoBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(0.18887f, -0.00058f, 1.03965f),
                    localAngles = new Vector3(359.9614F, 348.6438F, 89.80801F),
                    localScale = new Vector3(0.35303f, 0.35303f, 0.35303f)
                }
            });
            // Chirr attaches to ShoulderL.
            rules.Add("ChirrBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "ShoulderL",
                    localPos = new Vector3(0.27618f, 0.37767f, 0f),
                    localAngles = new Vector3(11.86533F, 176.0856F, 161.5931F),
                    localScale = new Vector3(0.16852f, 0.16852f, 0.16852f)
                }
            });
            rules.Add("NemMercBody", new RoR2.ItemDisplayRule[]
            {
                new RoR2.ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Pelvis",
                    localPos = new Vector3(-0.25606f, 0.10018f, -0.07686f),
                    localAngles = new Vector3(15.82455F, 180F, 171.8965F),
                    localScale = new Vector3(0.05858f, 0.05858f, 0.05858f)
                }
            });

            return rules;
        }

        public override void Hooks()
        {
            // Both are global hooks: the damage hook runs for every HealthComponent, and the count
            // hook runs on every GetItemCount(ItemDef) call from any inventory.
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            On.RoR2.Inventory.GetItemCount_ItemDef += Inventory_GetItemCount_ItemDef;
        }

        /// <summary>
        /// While forceMoreMissile is set, any MoreMissile count of 0 or 1 is reported as 1 and higher counts
        /// pass through. Outside that window the real count is returned unchanged.
        /// </summary>
        private int Inventory_GetItemCount_ItemDef(On.RoR2.Inventory.orig_GetItemCount_ItemDef orig, Inventory self, ItemDef itemDef)
        {
            // The real count is always fetched first. The override below can only raise it, and
            // only for MoreMissile while the flag is set.
            int itemCount = orig(self, itemDef);

            if (forceMoreMissile)
            {
                // The Unity truthiness check rejects a null or destroyed ItemDef before comparing
                // it with the MoreMissile def.
                if (itemDef && itemDef == DLC1Content.Items.MoreMissile)
                {
                    if (itemCount <= 1)
                    {
                        itemCount = 1;
                    }
                }
            }

            return itemCount;
        }

        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // The original damage is applied before any proc logic, so the missile roll happens
            // after the hit regardless of what the hit did to the target.
            orig(self, damageInfo);

            GameObject attacker = damageInfo.attacker;

            // Each Unity truthiness check stops at the first missing piece. Damage with no
            // attacker, no CharacterBody, no inventory or no master never procs.
            if (attacker)
            {
                CharacterBody attackerBody = attacker.GetComponent<CharacterBody>();
                if (attackerBody)
                {
                    if (attackerBody.inventory && attackerBody.master)
                    {
                        // This call also passes through Inventory_GetItemCount_ItemDef, but
                        // forceMoreMissile is false here and ItemDef is not MoreMissile, so the
                        // real stack count comes back.
                        int itemCount = attackerBody.inventory.GetItemCount(ItemDef);
                        if (itemCount > 0)
                        {
                            // A zero-damage hit never procs. The chance scales with proc
                            // coefficient: at 0.5 it becomes 3.5%, and at 0 the roll can never
                            // pass. Passing the master lets luck affect the roll. A missile's own
                            // hit carries the missile proc and never rolls.
                            if (damageInfo.damage > 0f && !damageInfo.procChainMask.HasProc(ProcType.Missile) && Util.CheckRoll(7f * damageInfo.procCoefficient, attackerBody.master))
                            {
                                // Raised immediately before FireMissile and cleared immediately
                                // after it, so the forced MoreMissile count applies only to
                                // queries made during that call.
                                forceMoreMissile = true;

                                // Scales linearly with stacks: one stack gives 3, two give 6,
                                // three give 9.
                                float damageCoefficient = 3f * (float)itemCount;
                                // Combines the hit's damage, the attacker's base damage and the
                                // stack coefficient into the missile damage.
                                var baseDamage = Util.OnHitProcDamage(damageInfo.damage, attackerBody.damage, damageCoefficient);
                                // Launched from the attacker's core position at the damaged
                                // object. It reuses the triggering hit's proc chain mask and crit
                                // flag and colours its damage numbers as item damage.
                                MissileUtils.FireMissile(attackerBody.corePosition, attackerBody, damageInfo.procChainMask, self.gameObject, baseDamage, damageInfo.crit, GlobalEventManager.CommonAssets.missilePrefab, DamageColorIndex.Item, true);
                                forceMoreMissile = false;

                            }
                        }
                    }
                }
            }
        }
    }
}
