/*
 * Defines a Tier1 item that multiplies non-regen healing by 1 + 0.08 per stack and spawns a red
 * spore particle effect on the healed body each time it applies. Init must build that effect
 * before the hook can run. It tints a copied mushroom spore material red, puts it on a clone of a
 * bundle effect prefab, and adds an 8-second self-destruct at quarter scale. Only then does it
 * create the item and register the hook.
 */
using System;
using R2API;
using BepInEx.Configuration;
using SolreFen.Modules;
using RoR2;
using UnityEngine.AddressableAssets;
using Unity.Jobs;

using SolreFen;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.Orbs;
using RiskOfOptions;
using Unity;

namespace SolreFen.Content
{
    //This is an example of an item that can be put in a chest
    public class RedHerb : ItemBase<RedHerb>
    {

        public override string ItemName => "Red Herb";

        public override string ItemInternalName => "RedHerb";

        public override string ItemLangTokenName => "REDHERB";

        public override string ItemPickupDesc => "Slightly boost the strength of healing.";

        public override string ItemFullDescription => "<style=cIsHealing>Heal +8%<style=cStack>(+8% per stack)</style></style> more.";

        public override string ItemLore => "";

        public override ItemTier Tier => ItemTier.Tier1;

        public override string CorruptsItem => "";

        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlRedHerb");
        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texRedHerbIcon");

        public static GameObject ItemBodyModelPrefab;

        public static GameObject procEffect;

        public override void Init(ConfigFile config)
        {
            // Instantiate copies the base-game material, so SetColor changes only this copy and
            // not the shared asset.
            var mushroomSpore = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Mushroom/matMushroomSpore.mat").WaitForCompletion());
            mushroomSpore.SetColor("_TintColor", Color.red);

            // The false argument tells PrefabAPI not to register the clone for networking.
            procEffect = PrefabAPI.InstantiateClone(RobAssets.mainAssetBundle.LoadAsset<GameObject>("GreenHerbProcEffect"), "RobGreenHerbProcEffect", false);
            procEffect.GetComponent<ParticleSystemRenderer>().material = mushroomSpore;

            var shadow = procEffect.AddComponent<DestroyOnTimer>();
            // Each spawned instance removes itself 8 seconds after it is created.
            shadow.duration = 8f;
            procEffect.transform.localScale *= 0.25f;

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

            // Returning null gives the item no display on character bodies.
            return null;
        }

        public override void Hooks()
        {
            On.RoR2.HealthComponent.Heal += HealthComponent_Heal;
        }

        private float HealthComponent_Heal(On.RoR2.HealthComponent.orig_Heal orig, HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            // Only non-regen heals are changed. Regeneration ticks pass straight through, with no
            // boost and no effect spawned.
            if (nonRegen)
            {
                if (self && self.body && self.body.inventory)
                {
                    int itemCount = self.body.inventory.GetItemCount(ItemDef);
                    if (itemCount > 0)
                    {
                        // Example: with three stacks the multiplier is 1.24, so a 50 heal becomes
                        // 62.
                        amount *= 1f + (0.08f * itemCount);

                        // Parented to the healed object and moved to the body's core position. A
                        // new instance spawns on every qualifying heal.
                        GameObject visualEffect = GameObject.Instantiate(procEffect, self.transform);
                        visualEffect.transform.position = self.body.corePosition;
                    }
                }
            }

            // The boosted amount goes to the original Heal, so other Heal hooks and the heal logic
            // see the raised value.
            return orig(self, amount, procChainMask, nonRegen);
        }
    }
}
