/*
 * Defines a rare item that stuns nearby enemies on landing, cancels fall damage, plays step and
 * landing sounds, and removes damage-over-time projectile zones that hit its holder. Init runs
 * once: it binds the sound setting, registers text, the item and a trimmed ground-impact effect,
 * then installs three game hooks. The landing hook in the main character state fixed update fires
 * a zero-damage stunning blast whose radius grows with the item count. The damage hook either
 * destroys a hitting zone and replays on-kill effects against the zone's owner, or zeroes fall
 * damage before the normal damage path runs. The footstep hook only adds a sound.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using SolreFen.Modules;
using R2API;
using RoR2.Projectile;
using BepInEx.Configuration;
using R2API.Utils;

namespace SolreFen.Content
{
    /// <summary>
    /// Item definition built on the shared ItemBase generic base; the static fields below are
    /// shared by every hook, because the hooks are static game events rather than per-instance
    /// callbacks.
    /// </summary>
    public class HeavyBoot : ItemBase<HeavyBoot>
        {
        public override string ItemName => "Heavy-Duty Boots";
        public override string ItemInternalName => "HeavyBoot";
        public override string ItemLangTokenName => "HEAVY_BOOT";
		public override string ItemPickupDesc => "Destroy DoT zones and stun nearby enemies when landing.";
		/// <summary>
		/// The 12m base and 4m per copy in this text match the landing radius 8 + 4 * count
		/// computed in the landing hook. The one on-kill trigger per copy matches the loop count in
		/// the damage hook.
		/// </summary>
		public override string ItemFullDescription => "Destroy <style=cIsDamage>DoT zones</style> and <style=cIsUtility>stun</style> nearby enemies in a <style=cIsDamage>12m</style> <style=cStack>(+4m per stack)</style> radius when landing. Negates <style=cIsHealth>fall damage</style>. Destroying a <style=cIsDamage>DoT zone</style> triggers any <style=cIsDamage>On-Kill</style> effects you have <style=cIsDamage>1<style=cStack>(+1 per stack)</style></style> time(s).";
        public override string ItemLore => "";
        /// <summary>
        /// Tier3 puts the item in the game's rarest regular drop pool.
        /// </summary>
        public override ItemTier Tier => ItemTier.Tier3;
        public override string CorruptsItem => "";
        /// <summary>
        /// Expression-bodied, so every read of ItemModel or ItemIcon loads from the asset bundle
        /// again rather than reusing one cached object.
        /// </summary>
        public override GameObject ItemModel => Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlHeavyBoot");
        public override Sprite ItemIcon => Modules.RobAssets.mainAssetBundle.LoadAsset<Sprite>("texHeavyBootIcon");
        /// <summary>
        /// Set when display rules are built; every rule below points its followerPrefab at this
        /// same object, so it must be assigned before the rules array is filled.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;

        /// <summary>
        /// Trimmed copy of a ground-slam effect made in CreateEffects; both the landing hook and
        /// the zone-destroy path spawn it, so it must exist before any hook fires.
        /// </summary>
        internal static GameObject groundImpactEffect;

        /// <summary>
        /// Read on every footstep, landing and zone hit. When false, only the sounds are skipped;
        /// stuns, zone removal and fall-damage cancelling still happen.
        /// </summary>
        public static ConfigEntry<bool> enableSFX;

        /// <summary>
        /// Order matters: the config entry and the effect prefab are both read inside the hooks, so
        /// they are created before Hooks() subscribes anything.
        /// </summary>
        public override void Init(ConfigFile config)
        {
            CreateConfig(config);
            CreateLang();
            CreateItem();
            // Must run before Hooks(), otherwise a landing in the first frames could pass a null
            // prefab to EffectManager.SpawnEffect.
            CreateEffects();
            Hooks();
        }

		/// <summary>
		/// Registers two recipes, each pairing two existing ItemDefs, loaded synchronously with
		/// WaitForCompletion, that produce this item. Both recipes use the same second ingredient.
		/// </summary>
		protected override void CreateCraftableDef()
		{
			// Add crafting recipes
			Helpers.NewCraftableDef(UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC3/Items/CritAtLowerElevation/CritAtLowerElevation.asset").WaitForCompletion(), UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Thorns/Thorns.asset").WaitForCompletion(), ItemDef, 1);
			Helpers.NewCraftableDef(UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/FallBoots/FallBoots.asset").WaitForCompletion(), UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Thorns/Thorns.asset").WaitForCompletion(), ItemDef, 1);
		}

        /// <summary>
        /// Builds the impact visual by cloning a stock ground-slam prefab under a new name, then
        /// shrinking it and cutting its flashier parts. The false argument to InstantiateClone
        /// leaves the clone unregistered for networking. Effects are sent through EffectManager
        /// instead.
        /// </summary>
        private void CreateEffects()
        {
			groundImpactEffect = PrefabAPI.InstantiateClone(UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/BeetleGuard/BeetleGuardGroundSlam.prefab").WaitForCompletion(), "RobHeavyBootGroundImpact", false);
			// Each Find path must exist in the source prefab. If one is renamed, Find returns null
			// and the following access throws during Init.
			groundImpactEffect.transform.Find("ParticleInitial/Debris, 3D").localScale *= 0.5f;
            groundImpactEffect.transform.Find("ParticleInitial/Debris").localScale *= 0.5f;
            groundImpactEffect.transform.Find("ParticleInitial/Decal").localScale *= 0.5f;
            // Large and small spikes, flash and dust are switched off rather than removed, so the
            // hierarchy stays as the source prefab built it.
            groundImpactEffect.transform.Find("ParticleInitial/Spikes, Large").gameObject.SetActive(false);
            groundImpactEffect.transform.Find("ParticleInitial/Spikes, Small").gameObject.SetActive(false);
            groundImpactEffect.transform.Find("ParticleInitial/Flash").gameObject.SetActive(false);
            groundImpactEffect.transform.Find("ParticleInitial/Dust").gameObject.SetActive(false);
            // The shader fade and the lifetime below both use 5 seconds, so the decal finishes
            // fading just as the object is removed.
            groundImpactEffect.GetComponentInChildren<AnimateShaderAlpha>().timeMax = 5;
            // Scales camera shake to 30% of the source, e.g. an amplitude of 1 becomes 0.3.
            groundImpactEffect.GetComponent<ShakeEmitter>().wave.amplitude *= 0.3f;
            // The particle-end destroyer is replaced with a fixed 5-second timer, so the effect's
            // lifetime no longer depends on when its remaining particles finish.
            UnityEngine.Object.Destroy(groundImpactEffect.GetComponent<DestroyOnParticleEnd>());
            groundImpactEffect.AddComponent<DestroyOnTimer>().duration = 5;

            // EffectManager can only spawn prefabs that have an effect definition registered, so
            // this step is required for both SpawnEffect calls.
            Modules.RobAssets.AddNewEffectDef(groundImpactEffect);
        }

        private void CreateConfig(ConfigFile config)
        {
            // Binds a boolean under the "Item: HeavyBoot" section, defaulting to true.
            enableSFX = Modules.Config.BindAndOptions("Item: HeavyBoot", "Enable SFX", true, "Set to false to disable the step SFX", true);
        }

        /// <summary>
        /// Builds per-body display rules, keyed by model or body name, that attach the boot model
        /// to named child transforms. A body whose key is not in the dictionary gets no visible
        /// boot.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            // The display prefab gets its ItemDisplay and renderer list added here, so calling
            // this method twice would add a second ItemDisplay to the same prefab.
            ItemBodyModelPrefab = Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayHeavyBoot");
            ItemDisplay ID = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            ID.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab);
            // Starts from an empty rule array; every body is added explicitly below.
            ItemDisplayRuleDict rules = new ItemDisplayRuleDict(Array.Empty<ItemDisplayRule>());

            // Most bodies get two ParentedPrefab rules, one per foot, with the childName matching
            // a transform the body's model exposes. Position, angle and scale are hand-tuned per
            // body.
            rules.Add("mdlCommandoDualies",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",
						localPos = new Vector3(0f, 0.01142f, 0.14001f),
						localAngles = new Vector3(90f, 180f, 0f),
						localScale = new Vector3(0.07975f, 0.07975f, 0.07975f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(0.01597f, 0.01142f, 0.14002f),
						localAngles = new Vector3(90f, 180f, 0f),
						localScale = new Vector3(0.07975f, 0.07975f, 0.07975f)
					}
				});
			rules.Add("mdlHuntress",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",
						localPos = new Vector3(0f, 0.01142f, 0.14001f),
						localAngles = new Vector3(90f, 180f, 0f),
						localScale = new Vector3(0.07975f, 0.07975f, 0.07975f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(0.01597f, 0.01142f, 0.14002f),
						localAngles = new Vector3(90f, 180f, 0f),
						localScale = new Vector3(0.07975f, 0.07975f, 0.07975f)
					}
				});
            // This body gets a single rule on its chest rather than its feet, with a much larger
            // scale of about 0.45.
            rules.Add("mdlToolbot",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "Chest",
						localPos = new Vector3(-2.30851f, -0.48211f, -1.31618f),
						localAngles = new Vector3(30.06449f, 180f, 0f),
						localScale = new Vector3(0.44979f, 0.44979f, 0.44979f)
					}
                });
			rules.Add("mdlEngi",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",
						localPos = new Vector3(-0.01528f, -0.01791f, 0.13993f),
						localAngles = new Vector3(87.19126f, 277.8088f, 97.81805f),
						localScale = new Vector3(0.11452f, 0.09554f, 0.11606f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(0.04003f, -0.0222f, 0.13996f),
						localAngles = new Vector3(75.2774f, 88.54637f, 268.497f),
						localScale = new Vector3(0.11452f, 0.09554f, 0.11606f)
					}
				});
			rules.Add("mdlMage",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",
						localPos = new Vector3(0f, 0.09255f, 0.16649f),
						localAngles = new Vector3(54.08081f, 1E-05f, 180f),
						localScale = new Vector3(0.05253f, 0.05253f, 0.05253f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(0f, 0.09255f, 0.16649f),
						localAngles = new Vector3(54.08081f, 1E-05f, 180f),
						localScale = new Vector3(0.05253f, 0.05253f, 0.05253f)
					}
				});
			rules.Add("mdlMerc",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",
						localPos = new Vector3(-0.02869f, 0.10466f, 0.18196f),
						localAngles = new Vector3(55.62419f, 1E-05f, 188.2215f),
						localScale = new Vector3(0.07099f, 0.07099f, 0.07099f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(-0.00206f, 0.10543f, 0.18308f),
						localAngles = new Vector3(55.6242f, 0f, 182.9099f),
						localScale = new Vector3(0.07099f, 0.07099f, 0.07099f)
					}
				});
			// Four-legged body: one boot per foot child, all with the same local offset.
			rules.Add("mdlTreebot",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootFrontR",
						localPos = new Vector3(5E-05f, 1.65061f, -0.00936f),
						localAngles = new Vector3(357.1827f, 1E-05f, 180f),
						localScale = new Vector3(0.07975f, 0.07975f, 0.07975f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootFrontL",
						localPos = new Vector3(5E-05f, 1.65061f, -0.00936f),
						localAngles = new Vector3(357.1827f, 1E-05f, 180f),
						localScale = new Vector3(0.07975f, 0.07975f, 0.07975f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootBackL",
						localPos = new Vector3(5E-05f, 1.65061f, -0.00936f),
						localAngles = new Vector3(357.1827f, 1E-05f, 180f),
						localScale = new Vector3(0.07975f, 0.07975f, 0.07975f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootBackR",
						localPos = new Vector3(5E-05f, 1.65061f, -0.00936f),
						localAngles = new Vector3(357.1827f, 1E-05f, 180f),
						localScale = new Vector3(0.07975f, 0.07975f, 0.07975f)
					}
				});
			rules.Add("mdlLoader",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",
						localPos = new Vector3(0f, 0.16023f, 0.1837f),
						localAngles = new Vector3(38.495f, 1E-05f, 180f),
						localScale = new Vector3(0.0868f, 0.0868f, 0.0868f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(0f, 0.16023f, 0.1837f),
						localAngles = new Vector3(38.495f, 1E-05f, 180f),
						localScale = new Vector3(0.0868f, 0.0868f, 0.0868f)
					}
				});
			rules.Add("mdlCroco",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",
						localPos = new Vector3(0.04967f, 1.13755f, 0.59806f),
						localAngles = new Vector3(14.92914f, 356.0523f, 178.9815f),
						localScale = new Vector3(0.60982f, 0.44298f, 0.70647f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(0.04967f, 1.13755f, 0.59806f),
						localAngles = new Vector3(14.89541f, 5.5761f, 181.4376f),
						localScale = new Vector3(0.60982f, 0.44298f, 0.70647f)
					}
				});
			rules.Add("mdlCaptain",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",
						localPos = new Vector3(0, 0.23546f, 0.0896f),
						localAngles = new Vector3(12.97737f, 1E-05f, 180f),
						localScale = new Vector3(0.07752f, 0.0676f, 0.07975f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(-0.04239f, 0.19011f, 0.1455f),
						localAngles = new Vector3(31.61905f, 1E-05f, 192.3805f),
						localScale = new Vector3(0.07752f, 0.0676f, 0.07975f)
					}
				});
			rules.Add("mdlBandit2",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",
						localPos = new Vector3(1E-05f, 0.11327f, 0.17305f),
						localAngles = new Vector3(51.89562f, 1E-05f, 180f),
						localScale = new Vector3(0.08383f, 0.08383f, 0.08383f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(1E-05f, 0.11736f, 0.17827f),
						localAngles = new Vector3(51.89562f, 1E-05f, 180f),
						localScale = new Vector3(0.08383f, 0.08383f, 0.08383f)
					}
				});
			rules.Add("RobDriverBody",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",
						localPos = new Vector3(0, 0.12851f, -0.18644f),
						localAngles = new Vector3(51.72847f, 180f, 180f),
						localScale = new Vector3(0.0839f, 0.0839f, 0.0839f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(0, 0.12851f, -0.18644f),
						localAngles = new Vector3(51.72847f, 180f, 180f),
						localScale = new Vector3(0.0839f, 0.0839f, 0.0839f)
					}
				});
			rules.Add("RobRavagerBody",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",
						localPos = new Vector3(0.01536f, 0.1208f, -0.18833f),
						localAngles = new Vector3(53.72737f, 180f, 180f),
						localScale = new Vector3(0.08884f, 0.08884f, 0.08884f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(0.01536f, 0.1208f, -0.18833f),
						localAngles = new Vector3(53.72737f, 180f, 180f),
						localScale = new Vector3(0.08884f, 0.08884f, 0.08884f)
					}
				});
			// Far larger offsets and scale, about 7.1, than the other bodies, so this model's foot
			// transforms use a very different unit scale.
			rules.Add("RobHunkBody",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",
						localPos = new Vector3(-0.46139f, 8.04478f, 19.60025f),
						localAngles = new Vector3(59.37134f, 329.0509f, 152.7066f),
						localScale = new Vector3(7.09947f, 7.09947f, 7.83399f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(-0.64168f, 6.05098f, 20.61267f),
						localAngles = new Vector3(62.71674f, 349.9005f, 171.0046f),
						localScale = new Vector3(7.09947f, 7.09947f, 7.83399f)
					}
				});
			rules.Add("RobBelmontBody",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",
						localPos = new Vector3(0, 0.12851f, -0.18644f),
						localAngles = new Vector3(51.72847f, 180f, 180f),
						localScale = new Vector3(0.0839f, 0.0839f, 0.0839f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(0, 0.12851f, -0.18644f),
						localAngles = new Vector3(51.72847f, 180f, 180f),
						localScale = new Vector3(0.0839f, 0.0839f, 0.0839f)
					}
				});
			rules.Add("RobDanteBody",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",
						localPos = new Vector3(0, 0.12851f, -0.18644f),
						localAngles = new Vector3(51.72847f, 180f, 180f),
						localScale = new Vector3(0.0839f, 0.0839f, 0.0839f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(0, 0.12851f, -0.18644f),
						localAngles = new Vector3(51.72847f, 180f, 180f),
						localScale = new Vector3(0.0839f, 0.0839f, 0.0839f)
					}
                });
			rules.Add("Executioner2Body",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",	
						localPos = new Vector3(0.00173f, 0.11367f, 0.16814f),
						localAngles = new Vector3(49.93196f, 0.91047f, 180.6968f),
						localScale = new Vector3(0.08026f, 0.08026f, 0.08026f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(0.00173f, 0.11367f, 0.16814f),
						localAngles = new Vector3(49.93196f, 0.91047f, 180.6968f),
						localScale = new Vector3(0.08026f, 0.08026f, 0.08026f)
					}
				});
			rules.Add("NemCommandoBody",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",
						localPos = new Vector3(0f, 0.56014f, -0.97512f),
						localAngles = new Vector3(51.33981f, 180, 180),
						localScale = new Vector3(0.35303f, 0.35303f, 0.35303f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(0f, 0.56014f, -0.97512f),
						localAngles = new Vector3(51.33981f, 180, 180),
						localScale = new Vector3(0.35303f, 0.35303f, 0.35303f)
					}
				});
			// Three feet, with a boot on each of FootR, FootL and FootB.
			rules.Add("ChirrBody",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",
						localPos = new Vector3(0.04043f, 0.63686f, 0.02816f),
						localAngles = new Vector3(357.132f, 86.23405f, 179.3952f),
						localScale = new Vector3(0.16852f, 0.16852f, 0.16852f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(-0.0253f, 0.63281f, -0.02968f),
						localAngles = new Vector3(2.92043f, 259.2104f, 180.2497f),
						localScale = new Vector3(0.16852f, 0.16852f, 0.16852f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootB",
						localPos = new Vector3(-0.0235f, 0.63271f, -0.04534f),
						localAngles = new Vector3(359.2654f, 358.8225f, 182.8376f),
						localScale = new Vector3(0.16852f, 0.16852f, 0.16852f)
					}
				});
			rules.Add("NemMercBody",
				new ItemDisplayRule[]
				{
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootR",
						localPos = new Vector3(-0.01923f, 0.07719f, -0.22283f),
						localAngles = new Vector3(58.44336f, 169.3453f, 164.9809f),
						localScale = new Vector3(0.09195f, 0.09195f, 0.09195f)
					},
					new ItemDisplayRule
					{
						ruleType = ItemDisplayRuleType.ParentedPrefab,
						followerPrefab = ItemBodyModelPrefab,
						childName = "FootL",
						localPos = new Vector3(-0.01923f, 0.07719f, -0.22283f),
						localAngles = new Vector3(63.42252f, 166.3437f, 162.3548f),
						localScale = new Vector3(0.09195f, 0.09195f, 0.09195f)
					}
				});
			// Returned to the base class, which attaches these rules when the item is created.
			return rules;

        }
        /// <summary>
        /// Installs the three hooks. Nothing here unsubscribes them, so they stay active for the
        /// whole session once Init has run.
        /// </summary>
        public override void Hooks()
        {
            On.RoR2.FootstepHandler.Footstep_AnimationEvent += FootstepHandler_Footstep_AnimationEvent;
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            On.EntityStates.BaseCharacterMain.FixedUpdate += BaseCharacterMain_FixedUpdate;
        }

        /// <summary>
        /// Adds the heavy step sound in front of the normal footstep handling. It runs when the
        /// handler has a body and an inventory, the body is not flying, and the effective item
        /// count is above zero.
        /// </summary>
        private void FootstepHandler_Footstep_AnimationEvent(On.RoR2.FootstepHandler.orig_Footstep_AnimationEvent orig, FootstepHandler self, AnimationEvent animationEvent)
        {
            // Unity object checks guard against destroyed or missing components. A footstep from a
            // body with no inventory just falls through to orig.
            if (self && self.body && self.bodyInventory)
            {
                // Flying bodies can still fire footstep animation events, so this check keeps them
                // silent.
                if (!self.body.isFlying)
                {
                    if (self.bodyInventory.GetItemCountEffective(ItemDef) > 0)
                    {
                        // Only this sound is added. Skipping it never stops the stock footstep
                        // from running.
                        if(enableSFX.Value) Util.PlaySound("sfx_rob_heavyboot_step", self.gameObject);
                    }
                }
            }
            // Called unconditionally after the extra sound, so the stock footstep effects always
            // play.
            orig(self, animationEvent);
        }

        /// <summary>
        /// Detects the tick a grounded character lands and, if it holds the item, plays the landing
        /// sound, shows the impact effect and, on the authority only, fires a stunning blast. The
        /// check runs before orig, so it reads isGrounded and wasGrounded as they stand when the
        /// hook is entered.
        /// </summary>
        private void BaseCharacterMain_FixedUpdate(On.EntityStates.BaseCharacterMain.orig_FixedUpdate orig, EntityStates.BaseCharacterMain self)
        {
            // States without a character motor have no grounded state to compare, so they skip
            // straight to orig.
            if (self.hasCharacterMotor)
            {
                // True on exactly one tick per landing: grounded now but not on the previous
                // record. Standing still or staying airborne never triggers it.
                if (self.isGrounded && !self.wasGrounded)
                {
                    if (self.characterBody && self.characterBody.inventory)
                    {
                        // A flying body touching ground is not treated as a landing.
                        if (!self.characterBody.isFlying)
                        {

                            // Uses the effective item count, the same call the footstep hook uses.
                            int count = self.characterBody.inventory.GetItemCountEffective(ItemDef);
                            if (count > 0)
                            {
                                // Radius grows by 4 per copy from a base of 8: 1 copy gives 12, 2
                                // give 16, 5 give 28.
                                float radius = 8 + 4 * count;

                                // The sound and the visual run on every machine that simulates
                                // this state. The blast below is limited to the authority.
                                if (enableSFX.Value) Util.PlaySound("sfx_rob_heavyboot_land", self.gameObject);
                                // transmit is false, so each machine spawns its own copy locally
                                // rather than sending it over the network.
                                EffectManager.SpawnEffect(groundImpactEffect, new EffectData
                                {
                                    origin = self.transform.position,
                                    rotation = Quaternion.identity,
                                    scale = 1f,
                                }, false);

                                // Only the machine with authority over this character fires the
                                // blast, so each landing stuns once instead of once per connected
                                // client.
                                if (self.isAuthority)
                                {
                                    // A zero-damage blast that carries only its damage-type flags
                                    // and an upward push.
                                    BlastAttack blastAttack = new BlastAttack();
                                    blastAttack.radius = radius;
                                    blastAttack.procCoefficient = 1f;
                                    blastAttack.position = self.transform.position;
                                    blastAttack.attacker = self.gameObject;
                                    blastAttack.crit = false;
                                    blastAttack.baseDamage = 0f;
                                    // No falloff, so every target inside the radius gets the full
                                    // effect, whether it is at the center or the edge.
                                    blastAttack.falloffModel = BlastAttack.FalloffModel.None;
                                    blastAttack.baseForce = 0f;
                                    // baseForce is zero, so nothing is pushed away from the
                                    // center. Every hit target gets the same straight-up push of
                                    // 1000.
                                    blastAttack.bonusForce = Vector3.up * 1000;
                                    // Team comes from the holder, so the blast's team filtering
                                    // decides who counts as an enemy.
                                    blastAttack.teamIndex = TeamComponent.GetObjectTeam(blastAttack.attacker);
                                    // NonLethal plus zero damage leaves health unchanged in
                                    // practice. Stun1s stuns for one second, and BypassArmor and
                                    // BypassBlock let the hit land past armor and blocking.
                                    blastAttack.damageType = (DamageTypeCombo)(DamageType.NonLethal | DamageType.BypassArmor | DamageType.Stun1s | DamageType.BypassBlock);
                                    blastAttack.attackerFiltering = AttackerFiltering.NeverHitSelf;
                                    // No line-of-sight test, so enemies behind walls inside the
                                    // radius are also stunned.
                                    blastAttack.losType = BlastAttack.LoSType.None;
                                    blastAttack.Fire();
                                }
                            }
                        }
                    }

                }
            }

            // Always runs after the landing check, so the stock main-state update is never
            // skipped.
            orig(self);
        }

        /// <summary>
        /// Runs on every damage event. If a DoT-zone projectile hits a holder, it destroys the
        /// zone, stuns nearby enemies and replays on-kill effects as if the zone's owner had died,
        /// then returns without applying the hit. Otherwise it cancels fall damage for holders and
        /// continues to orig.
        /// </summary>
        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Fall damage can arrive with or without an inflictor, so both branches carry the same
            // fall-damage cancel. Only this branch can look for a zone on the inflictor.
            if (damageInfo.inflictor)
            {
                CharacterBody victim = self.body;
                if (victim)
                {
                    if (victim.inventory)
                    {
                        // Uses GetItemCount here, while the step and landing hooks use
                        // GetItemCountEffective.
                        int count = victim.inventory.GetItemCount(ItemDef);
                        if (count > 0)
                        {
                            // Looks in the inflictor and its children, so a zone component on a
                            // child object still counts.
                            ProjectileDotZone dotZone = damageInfo.inflictor.GetComponentInChildren<ProjectileDotZone>();
                            if (dotZone)
                            {
                                // Both the plain Unity destroy and the network destroy are issued.
                                // The lines below still read the inflictor's ProjectileController
                                // and position within this same call.
                                UnityEngine.Object.Destroy(damageInfo.inflictor);
                                NetworkServer.Destroy(damageInfo.inflictor);
                                // Stays null when the projectile has no controller, no owner, or
                                // an owner without a HealthComponent. The on-kill replay below
                                // then does nothing, but the zone is still destroyed and the stun
                                // still fires.
                                HealthComponent dotZoneOwner = null;
                                ProjectileController PC = damageInfo.inflictor.GetComponent<ProjectileController>();
                                if (PC)
                                {
                                    if (PC.owner)
                                    {
                                        if (PC.owner.GetComponent<HealthComponent>()) dotZoneOwner = PC.owner.GetComponent<HealthComponent>();
                                    }
                                }

                                // Reuses the landing sound for a zone kill.
                                if (enableSFX.Value) Util.PlaySound("sfx_rob_heavyboot_land", self.gameObject);
                                // transmit is true here, unlike in the landing hook, so this copy
                                // is sent over the network instead of being spawned independently
                                // on each client.
                                EffectManager.SpawnEffect(groundImpactEffect, new EffectData
                                {
                                    origin = self.transform.position,
                                    rotation = Quaternion.identity,
                                    scale = 1f,
                                }, true);

                                // Same stun blast as on landing, but with a fixed 5m radius that
                                // does not grow with the item count. It is fired here with no
                                // authority check.
                                BlastAttack blastAttack = new BlastAttack();
                                blastAttack.radius = 5f;
                                blastAttack.procCoefficient = 1f;
                                blastAttack.position = self.transform.position;
                                blastAttack.attacker = self.gameObject;
                                blastAttack.crit = false;
                                blastAttack.baseDamage = 0f;
                                blastAttack.falloffModel = BlastAttack.FalloffModel.None;
                                blastAttack.baseForce = 0f;
                                blastAttack.bonusForce = Vector3.up * 1000;
                                blastAttack.teamIndex = TeamComponent.GetObjectTeam(blastAttack.attacker);
                                blastAttack.damageType = (DamageTypeCombo)(DamageType.NonLethal | DamageType.BypassArmor | DamageType.Stun1s | DamageType.BypassBlock);
                                blastAttack.attackerFiltering = AttackerFiltering.NeverHitSelf;
                                blastAttack.losType = BlastAttack.LoSType.None;
                                blastAttack.Fire();

                                // One on-kill replay per copy. The single-copy branch and the loop
                                // below give the same result for count 1, e.g. 3 copies give 3
                                // calls to OnCharacterDeath.
                                if (count == 1)
                                {
                                    if (dotZoneOwner)
                                    {
                                        // A synthetic 1-damage hit with the holder as attacker and
                                        // the zone's position as its location. The empty proc
                                        // chain lets on-kill items proc from it.
                                        DamageInfo dotDamageInfo = new DamageInfo
                                        {
                                            attacker = self.gameObject,
                                            crit = false,
                                            damage = 1f,
                                            position = damageInfo.inflictor.transform.position,
                                            procCoefficient = 1f,
                                            damageType = DamageType.Generic,
                                            damageColorIndex = DamageColorIndex.Default,
                                            procChainMask = default(ProcChainMask),
                                        };

                                        // Builds the report with the zone owner as victim, so the
                                        // game's death handling runs the holder's on-kill effects
                                        // against that owner. No real damage is applied and the
                                        // owner is not killed.
                                        DamageReport damageReport = new DamageReport(dotDamageInfo, dotZoneOwner, dotDamageInfo.damage, 0);
                                        GlobalEventManager.instance.OnCharacterDeath(damageReport);
                                    }
                                }
                                else
                                {
                                    // Each pass builds a fresh DamageInfo and report, so every
                                    // call gets its own objects.
                                    for (int i = 0; i < count; i++)
                                    {
                                        if (dotZoneOwner)
                                        {
                                            DamageInfo dotDamageInfo = new DamageInfo
                                            {
                                                attacker = self.gameObject,
                                                crit = false,
                                                damage = 1f,
                                                position = damageInfo.inflictor.transform.position,
                                                procCoefficient = 1f,
                                                damageType = DamageType.Generic,
                                                damageColorIndex = DamageColorIndex.Default,
                                                procChainMask = default(ProcChainMask),
                                            };

                                            DamageReport damageReport = new DamageReport(dotDamageInfo, dotZoneOwner, dotDamageInfo.damage, 0);
                                            GlobalEventManager.instance.OnCharacterDeath(damageReport);
                                        }
                                    }
                                }
                                // Returning here means orig never runs for this hit, so the zone's
                                // damage to the holder is dropped completely.
                                return;
                            }

                            // Reached when the inflictor is not a zone. A hit flagged as fall
                            // damage is marked rejected and its damage and proc coefficient are
                            // zeroed, then passed on to orig.
                            if ((damageInfo.damageType & DamageType.FallDamage) != 0)
                            {
                                damageInfo.rejected = true;
                                damageInfo.damage = 0;
                                damageInfo.procCoefficient = 0;
                            }
                        }
                    }
                }
            }
            else
            {
                // The same fall-damage check for hits without an inflictor.
                CharacterBody victim = self.body;
                if (victim)
                {
                    if (victim.inventory)
                    {
                        int count = victim.inventory.GetItemCount(ItemDef);
                        if (count > 0)
                        {
                            // Zeroing the damage as well as setting rejected keeps the hit from
                            // removing health even if later handling reads the damage value.
                            if ((damageInfo.damageType & DamageType.FallDamage) != 0)
                            {
                                damageInfo.rejected = true;
                                damageInfo.damage = 0;
                                damageInfo.procCoefficient = 0;
                            }
                        }
                    }
                }
            }
            // Every path except a destroyed zone reaches orig, including altered fall-damage hits,
            // so all other damage behaves normally.
            orig(self, damageInfo);
        }
    }
}
