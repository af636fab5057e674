/*
 * Heals attackers for a share of the damage they deal, scaled by how many Green Herbs they carry,
 * and builds a proc effect prefab at startup. Init prepares procEffect before the usual config,
 * language, item and hook steps. The TakeDamage hook does the healing after the original damage
 * code runs.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;
using System;
using UnityEngine;
using SolreFen.Components;
using UnityEngine.AddressableAssets;

namespace SolreFen.Content
{
    public class GreenHerb : ItemBase<GreenHerb>
    {
        public override string ItemName => "Green Herb";
        public override string ItemInternalName => "GreenHerb";
        public override string ItemLangTokenName => "GREENHERB";
        public override string ItemPickupDesc => "Heal for a percentage of the damage you deal.";

        public override string ItemFullDescription => "<style=cIsHealing>Heal</style> for <style=cIsHealing>1%<style=cStack>(+1% per stack)</style></style> of the <style=cIsDamage>damage</style> you deal.";
        public override string ItemLore => "";
        public override ItemTier Tier => ItemTier.Tier1;

        public override GameObject ItemModel => Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlGreenHerb");
        public override Sprite ItemIcon => Modules.RobAssets.mainAssetBundle.LoadAsset<Sprite>("texGreenHerbIcon");

        public static GameObject ItemBodyModelPrefab;
        public static GameObject procEffect;

        public override string CorruptsItem => "";

        public override void Init(ConfigFile config)
        {
            // Instantiates a copy of the base-game spore material, so the prefab gets its own
            // material instance rather than the loaded asset. WaitForCompletion blocks until the
            // addressable load finishes.
            var mushroomMat = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Mushroom/matMushroomSpore.mat").WaitForCompletion());

            // Clones the bundle asset under the name RobGreenHerbProcEffect. The false argument
            // leaves the clone unregistered as a networked prefab.
            procEffect = PrefabAPI.InstantiateClone(Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("GreenHerbProcEffect"), "RobGreenHerbProcEffect", false);
            procEffect.GetComponent<ParticleSystemRenderer>().material = mushroomMat;
            // DestroyOnTimer removes each spawned copy after 8 seconds. The scale is then shrunk
            // to 40%, and a sound plays when the object wakes.
            var effect = procEffect.AddComponent<DestroyOnTimer>();
            effect.duration = 8f;
            procEffect.transform.localScale *= 0.4f;
            procEffect.AddComponent<PlaySoundOnAwake>().soundString = "sfx_rob_herb_proc";

            CreateConfig(config);
            CreateLang();
            CreateItem();
            Hooks();
        }

        private void CreateConfig(ConfigFile config)
        {
            
        }
        
        /// <summary>
        /// Returns null, so the herb gets no on-body display rules.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            return null;
        }

        public override void Hooks()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
        }

        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // orig runs first, so healing happens after the hit is applied.
            orig(self, damageInfo);
            if ((bool)damageInfo.attacker)
            {
                var attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                if ((bool)attackerBody)
                {
                    // Requires both an inventory and a master on the attacker.
                    if ((bool)attackerBody.inventory && (bool)attackerBody.master)
                    {
                        int itemCount = attackerBody.inventory.GetItemCount(ItemDef);
                        // Skips zero or negative damage so that Heal is not called with a
                        // non-positive amount.
                        if (itemCount > 0 && damageInfo.damage > 0)
                        {
                            // Heals 1% of damage per stack: 3 herbs and a 200-damage hit heal 0.01
                            // × 3 × 200 = 6 health. Passes a default ProcChainMask and nonRegen
                            // true.
                            attackerBody.healthComponent.Heal(0.01f * (float)itemCount * damageInfo.damage, default(ProcChainMask), nonRegen: true);
                        }
                    }
                }
            }
        }
    }
}
