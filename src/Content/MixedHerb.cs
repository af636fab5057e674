/*
 * Defines the Mixed Herb tier-2 item. It multiplies non-regen healing by 10% per stack and heals
 * the attacker for 3% of damage dealt per stack. Init tints a cloned particle effect, swaps
 * materials on the pickup model, then registers config, language, the ItemDef and hooks in that
 * order. A global inventory listener attaches DelayedHerbTransformation whenever an inventory
 * holds both a green and a red herb. That component performs the swap and spawns procEffect.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using SolreFen.Modules;
using RoR2.ExpansionManagement;

namespace SolreFen.Content
{
    public class MixedHerb : ItemBase<MixedHerb>
    {
        public static GameObject ItemBodyModelPrefab;

        /// <summary>
        /// Shared effect prefab, built in Init and spawned by DelayedHerbTransformation when herbs
        /// combine.
        /// </summary>
        public static GameObject procEffect;

        public override string ItemName => "Mixed Herb";

        public override string ItemInternalName => "MixedHerb";

        public override string ItemLangTokenName => "MIXEDHERB";

        public override string ItemPickupDesc => "Boost healing, and heal on hit.";

        public override string ItemFullDescription => "<style=cIsHealing>Heal</" + "style>" + $" for <style=cIsHealing>3%<style=cStack>(+3% per stack)</style></style> of the <style=cIsDamage>damage</style> you deal. <style=cIsHealing>Heal +10%<style=cStack>(+10% per stack)</style></style> more.";

        public override string ItemLore => "";

        public override ItemTier Tier => ItemTier.Tier2;

        /// <summary>
        /// Empty string, so RegisterVoidPairings skips this item.
        /// </summary>
        public override string CorruptsItem => "";

        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlMixedHerb");
        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texMixedHerbIcon");

        public override void Init(ConfigFile config)
        {
            // Instantiating the loaded material means the tint changes a copy, not the shared
            // firework material.
            var mat = Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Firework/matFireworkSparkle.mat").WaitForCompletion());
            mat.SetColor("_TintColor", new Color(1, 0.18431373f, 0));

            procEffect = PrefabAPI.InstantiateClone(RobAssets.mainAssetBundle.LoadAsset<GameObject>("GreenHerbProcEffect"), "RobMixedHerbProcEffect", true);
            procEffect.GetComponent<ParticleSystemRenderer>().material = mat;
            // Each spawned effect destroys itself after 8 seconds.
            procEffect.AddComponent<DestroyOnTimer>().duration = 8;
            procEffect.transform.localScale *= 0.4f;

            // These lookups rely on the model's child paths. A missing path makes Find return null
            // and GetComponent throw.
            ItemModel.transform.Find("Model/Vial/meshVial").GetComponent<MeshRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/Infusion/matInfusionGlass.mat").WaitForCompletion();
            ItemModel.transform.Find("Model/Vial/meshVial/meshGreenHerb").GetComponent<MeshRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/DLC1/ScrapVoid/matScrapVoidCoreGreen.mat").WaitForCompletion();
            ItemModel.transform.Find("Model/Vial/meshVial/meshRedHerb").GetComponent<MeshRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/DLC1/ScrapVoid/matScrapVoidCoreRed.mat").WaitForCompletion();

            // CreateItem runs after the model edits above, so the ItemDef gets the modified model.
            CreateConfig(config);
            CreateLang();
            CreateItem();
            Hooks();
        }

        private void CreateConfig(ConfigFile config)
        {

        }

        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            return null;
        }

        public override void Hooks()
        {
            On.RoR2.HealthComponent.Heal += HealthComponent_Heal;
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;

            Inventory.onInventoryChangedGlobal += ValidateCombo;
        }

        private static void ValidateCombo(Inventory inventory)
        {
            if (!inventory) return;

            if (inventory.GetItemCount(ItemBase<GreenHerb>.instance.ItemDef) > 0 && inventory.GetItemCount(ItemBase<RedHerb>.instance.ItemDef) > 0)
            {
                // The GetComponent check keeps one pending transformation per inventory, even
                // though inventory changes fire repeatedly during the delay.
                if (!inventory.GetComponent<DelayedHerbTransformation>()) inventory.gameObject.AddComponent<DelayedHerbTransformation>();
            }
        }

        private float HealthComponent_Heal(On.RoR2.HealthComponent.orig_Heal orig, HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            // Only nonRegen heals are boosted. With 2 stacks, a 100 heal becomes 100 × 1.2 = 120.
            if (nonRegen)
            {
                if (self && self.body && self.body.inventory)
                {
                    int itemCount = self.body.inventory.GetItemCount(ItemBase<MixedHerb>.instance.ItemDef);
                    if (itemCount > 0)
                    {
                        amount = amount * (1f + 0.1f * itemCount);
                    }
                }
            }

            return orig.Invoke(self, amount, procChainMask, nonRegen);
        }

        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // The original damage runs first, and the lifesteal is applied afterwards.
            orig.Invoke(self, damageInfo);

            if (damageInfo.attacker)
            {
                CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                if (attackerBody)
                {
                    // The attacker needs both an inventory and a master, so bodies without a
                    // master never heal this way.
                    if (attackerBody.inventory && attackerBody.master)
                    {
                        int itemCount = attackerBody.inventory.GetItemCount(ItemBase<MixedHerb>.instance.ItemDef);
                        if (itemCount > 0)
                        {
                            if (damageInfo.damage > 0f)
                            {
                                // With 3 stacks and 200 damage this heals 0.09 × 200 = 18. The
                                // heal is nonRegen, so it passes through HealthComponent_Heal and
                                // becomes 18 × 1.3 = 23.4.
                                attackerBody.healthComponent.Heal((0.03f * itemCount) * damageInfo.damage, default, nonRegen: true);
                            }
                        }
                    }
                }
            }
        }
    }
}
