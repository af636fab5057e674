/*
 * Adds a legendary item that heals its holder on every kill and sometimes fires the kill events
 * again. Init registers the network message, builds the item, its effects and hooks, and creates a
 * cooldown buff; CreateCraftableDef adds recipe entries. On the server the death handler heals the
 * killer and sends a red orb to it. On a luck-adjusted roll it adds the cooldown buff, tells
 * clients to flash a red overlay on the killer's model, plays a burst effect and re-raises the
 * character death event once per stack. SyncDragonGemOverlayEffect carries the overlay request
 * from server to clients.
 */
using System;
using R2API;
using UnityEngine;
using RoR2;
using BepInEx.Configuration;
using SolreFen.Modules;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.ContentManagement;
using SolreFen.Content;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace SolreFen.Content
{
	public class DragonGem : ItemBase<DragonGem>
	{
		
		

		public override string ItemName => "Large Elder Dragon Gem";

		public override string ItemInternalName => "DragonGem";

		public override string ItemLangTokenName => "DRAGON_GEM";

		public override string ItemPickupDesc => "Heal on kill. Chance to proc on-kills again.";

		public override string ItemFullDescription => "On killing an enemy, <style=cIsHealing>heal</style> for <style=cIsHealing>10</style> plus an additional <style=cIsHealing>1% <style=cStack>(+1% per stack)</style></style> of <style=cIsHealing>maximum health</style>. <style=cIsDamage>20%</style> chance to <style=cIsUtility>re-proc</style> every <style=cIsDamage>On-Kill</style> effect you have <style=cIsDamage>1<style=cStack>(+1 per stack)</style></style> time(s).";

		public override string ItemLore => "";

		public override ItemTier Tier => ItemTier.Tier3;

		public override string CorruptsItem => "";

		public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlDragonGem");

		public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texDragonGemIcon");

		public static GameObject ItemBodyModelPrefab;

		/// <summary>
		/// Effect prefabs built in CreateEffects and spawned from the death handler: procEffect is
		/// the burst shown on a successful re-proc, orbEffect flies from the kill to the killer on
		/// every heal.
		/// </summary>
		internal static GameObject procEffect;
		internal static GameObject orbEffect;

		/// <summary>
		/// Red-tinted copy of a crit material, applied by SyncDragonGemOverlayEffect on clients as
		/// a fading model overlay.
		/// </summary>
		public static Material procOverlay;
		/// <summary>
		/// Short timed buff that blocks a new re-proc roll while it is on the killer; created at
		/// the end of Init.
		/// </summary>
		public static BuffDef cooldownBuff;

		public override void Init(ConfigFile config)
		{
			// The message type is registered first so the server can send
			// SyncDragonGemOverlayEffect and clients can decode it once kills start.
			NetworkingAPI.RegisterMessageType<SyncDragonGemOverlayEffect>();

			CreateConfig(config);
			CreateLang();
			CreateItem();
			CreateEffects();
			Hooks();
			// The buff is made with no icon and a white colour; the death handler only checks
			// whether the buff is present, so its look has no effect on the logic.
			cooldownBuff = SolreFen.Modules.Buffs.AddNewBuff("buffDragonGemCooldown", null, Color.white, false, false, true);
		}

		protected override void CreateCraftableDef()
        {
			// Each call pairs this item's def with one base-game item and one elite equipment,
			// with a count of 1. Every asset is loaded synchronously with WaitForCompletion, and
			// the calls are grouped by the elite equipment they use.
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Behemoth/Behemoth.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteFire/EliteFireEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC2/Items/MeteorAttackOnHighDamage/MeteorAttackOnHighDamage.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteFire/EliteFireEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC1/MoreMissile/MoreMissile.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteFire/EliteFireEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/UtilitySkillMagazine/UtilitySkillMagazine.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteFire/EliteFireEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/FireballsOnHit/FireballsOnHit.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteFire/EliteFireEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Icicle/Icicle.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteIce/EliteIceEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/BarrierOnOverHeal/BarrierOnOverHeal.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteIce/EliteIceEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC2/Items/StunAndPierce/StunAndPierce.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteLightning/EliteLightningEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/FallBoots/FallBoots.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteLightning/EliteLightningEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/LaserTurbine/LaserTurbine.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteLightning/EliteLightningEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ShockNearby/ShockNearby.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteLightning/EliteLightningEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/LightningStrikeOnHit/LightningStrikeOnHit.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteLightning/EliteLightningEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC3/Items/ShockDamageAura/ShockDamageAura.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteLightning/EliteLightningEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/NovaOnHeal/NovaOnHeal.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/ElitePoison/ElitePoisonEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/GhostOnKill/GhostOnKill.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/ElitePoison/ElitePoisonEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Dagger/Dagger.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/ElitePoison/ElitePoisonEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC1/PermanentDebuffOnHit/PermanentDebuffOnHit.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/ElitePoison/ElitePoisonEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/KillEliteFrenzy/KillEliteFrenzy.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteHaunted/EliteHauntedEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Talisman/Talisman.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteHaunted/EliteHauntedEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/IncreaseHealing/IncreaseHealing.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/DLC1/EliteEarth/EliteEarthEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC2/Items/BoostAllStats/BoostAllStats.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/DLC1/EliteEarth/EliteEarthEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC1/ImmuneToDebuff/ImmuneToDebuff.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/DLC1/EliteEarth/EliteEarthEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Plant/Plant.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/DLC1/EliteEarth/EliteEarthEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/TitanGoldDuringTP/TitanGoldDuringTP.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/DLC2/Elites/EliteAurelionite/EliteAurelioniteEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/LunarTrinket/LunarTrinket.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/DLC2/Elites/EliteBead/EliteBeadEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC1/RandomEquipmentTrigger/RandomEquipmentTrigger.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/DLC2/Elites/EliteBead/EliteBeadEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC3/Items/SharedSuffering/SharedSuffering.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/DLC3/Collective/EliteCollectiveEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC3/Items/PhysicsProjectile/PhysicsProjectile.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/DLC3/Collective/EliteCollectiveEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC3/Items/ExtraEquipment/ExtraEquipment.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/DLC3/Collective/EliteCollectiveEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Clover/Clover.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteLunar/EliteLunarEquipment.asset").WaitForCompletion(), 1);
			Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ShinyPearl/ShinyPearl.asset").WaitForCompletion(), Addressables.LoadAssetAsync<EquipmentDef>("RoR2/Base/EliteLunar/EliteLunarEquipment.asset").WaitForCompletion(), 1);
		}

		private void CreateEffects()
        {
			// Cloned from an existing orb prefab without network registration. Its trail gets a
			// blood material, its quad is hidden and it ends with a flash effect. It is then
			// registered as an effect so EffectManager can spawn it.
			orbEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Huntress/ArrowOrbEffect.prefab").WaitForCompletion(), "RobDragonGemOrbEffect", false);
			orbEffect.transform.Find("TrailParent/Trail").GetComponent<TrailRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/moon2/matBloodSiphon.mat").WaitForCompletion();
			orbEffect.transform.Find("Quad").gameObject.SetActive(false);
			orbEffect.GetComponent<OrbEffect>().endEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Infusion/InfusionOrbFlash.prefab").WaitForCompletion();
			RobAssets.AddNewEffectDef(orbEffect);

			procEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Golem/ExplosionGolem.prefab").WaitForCompletion(), "RobDragonGemProcEffect", false);
			// Materials are copied with Instantiate before their texture and boost values change,
			// so the shared base-game materials used elsewhere stay as they are.
			Material lightShaftMat = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matOmniHitspark1.mat").WaitForCompletion());
			lightShaftMat.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampDeathmark.png").WaitForCompletion());
			lightShaftMat.SetFloat("_Boost", 20f);
			lightShaftMat.SetFloat("_AlphaBoost", 15f);
			Material ringMat = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Huntress/matOmniRing2Huntress.mat").WaitForCompletion());
			ringMat.SetTexture("_RemapTex", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampDeathmark.png").WaitForCompletion());
			ringMat.SetFloat("_Boost", 5f);
			ringMat.SetFloat("_AlphaBoost", 5f);

			procEffect.transform.Find("Fire, Electric").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/DeathMark/matDeathMarkFire.mat").WaitForCompletion();
			procEffect.transform.Find("Ring, Mesh").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/DeathMark/matDeathMarkSkull.mat").WaitForCompletion();
			// The skull ring is scaled up 12 times and the plain ring 2.5 times compared with the
			// cloned explosion prefab; the debris child is turned off.
			procEffect.transform.Find("Ring, Mesh").localScale = Vector3.one * 12;
			procEffect.transform.Find("LightShafts").GetComponent<ParticleSystemRenderer>().material = lightShaftMat;
			procEffect.transform.Find("Ring").GetComponent<ParticleSystemRenderer>().material = ringMat;
			procEffect.transform.Find("Ring").localScale = Vector3.one * 2.5f;
			procEffect.transform.Find("Debris").gameObject.SetActive(false);
			RobAssets.AddNewEffectDef(procEffect, "sfx_rob_dragongem_proc");

			// Also a copy, so tinting it red leaves the original crit material unchanged.
			procOverlay = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/CritOnUse/matFullCrit.mat").WaitForCompletion());
			procOverlay.SetColor("_TintColor", Color.red);
		}

		private void CreateConfig(ConfigFile config)
		{

		}

		public override ItemDisplayRuleDict CreateItemDisplayRules()
		{
			// A copied gemstone material recoloured red, plus a copied glow material. Both are set
			// on the pickup model and on the display prefab so the two look the same.
			Material gemGemMat = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/ElementalRings/matIceRingGemstone.mat").WaitForCompletion());
			gemGemMat.SetColor("_Color", Color.red);
			gemGemMat.SetTexture("_FresnelRamp", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Engi/texEngiAltColossusFresnel.png").WaitForCompletion());
			gemGemMat.SetTexture("_FlowHeightRamp", Addressables.LoadAssetAsync<Texture>("RoR2/Base/Common/ColorRamps/texRampCaptainDefenseMatrix.png").WaitForCompletion());
			Material gemGlowMat = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matGlow1TransparentBehind.mat").WaitForCompletion());
			ItemModel.transform.Find("Model/meshDragonGem/meshGem").GetComponent<MeshRenderer>().material = gemGemMat;
			ItemModel.transform.Find("Model/Glow").GetComponent<ParticleSystemRenderer>().material = gemGlowMat;

			ItemBodyModelPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayDragonGem");
			ItemBodyModelPrefab.transform.Find("Model/meshDragonGem/meshGem").GetComponent<MeshRenderer>().material = gemGemMat;
			ItemBodyModelPrefab.transform.Find("Model/Glow").GetComponent<ParticleSystemRenderer>().material = gemGlowMat;
			// The ItemDisplay gets its renderer list from the prefab's own renderers. The
			// dictionary returned below is empty, so no body attachment points are defined here.
			ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
			itemDisplay.rendererInfos = SolreFen.Modules.Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);

			return new ItemDisplayRuleDict();
		}

		public override void Hooks()
		{
			// Only this server-side death event is used, so healing, rolls and re-procs all happen
			// on the server.
			GlobalEventManager.onCharacterDeathServer += GlobalEventManager_onCharacterDeathServer;
		}

		private void GlobalEventManager_onCharacterDeathServer(DamageReport damageReport)
		{
			// Each level of the nested checks stops quietly if the killer's body, health
			// component, master or inventory is missing, as with kills that have no character
			// attacker.
			if(damageReport != null && damageReport.attackerBody)
            {
				HealthComponent attackerHealth = damageReport.attackerBody.healthComponent;
				if (attackerHealth)
				{
					CharacterMaster attackerMaster = damageReport.attackerBody.master;
					if (attackerMaster && attackerMaster.inventory)
					{
						// The effective stack count drives both the heal and the number of
						// re-procs; with zero stacks nothing happens.
						int itemCount = attackerMaster.inventory.GetItemCountEffective(ItemBase<DragonGem>.instance.ItemDef);
						if(itemCount > 0)
                        {
							// Heal is 10 plus 1% of full health per stack. For 3 stacks and 500
							// full health: 10 + 3 × 5 = 25. The final true argument marks it as
							// non-regen healing.
							attackerHealth.Heal(10f + itemCount * (attackerHealth.fullHealth * 0.01f), default, true);
							if(damageReport.attackerBody.mainHurtBox)
                            {
								// The orb starts at the kill position and targets the killer's
								// main hurtbox through SetHurtBoxReference; genericFloat is the
								// orb's travel time of 0.25 seconds. It is only spawned when that
								// hurtbox exists, and the true argument sends it to clients.
								EffectData effectData = new EffectData
								{
									origin = damageReport.damageInfo.position,
									genericFloat = 0.25f
								};
								effectData.SetHurtBoxReference(damageReport.attackerBody.mainHurtBox);
								EffectManager.SpawnEffect(orbEffect, effectData, true);
							}
							// Util.CheckRoll with the master applies the killer's luck to the 20%
							// chance. The roll is skipped entirely while the cooldown buff is on
							// the body.
							if(!damageReport.attackerBody.HasBuff(cooldownBuff) && Util.CheckRoll(20f, attackerMaster))
                            {
								// The buff is added before the death events are raised again. Any
								// nested run of this handler within the next 0.25 seconds
								// therefore fails the HasBuff check and cannot start another chain
								// of re-procs.
								damageReport.attackerBody.AddTimedBuff(cooldownBuff, 0.25f);
								NetworkIdentity networkIdentity = damageReport.attackerBody.GetComponent<NetworkIdentity>();
								// The body's network id is sent so each client can find its own
								// copy of the body; without a NetworkIdentity only the overlay is
								// skipped, and the burst and re-procs still happen.
								if (networkIdentity) new SyncDragonGemOverlayEffect(networkIdentity.netId, damageReport.attackerBody.gameObject).Send(NetworkDestination.Clients);
								EffectManager.SpawnEffect(procEffect, new EffectData
								{
									origin = damageReport.damageInfo.position,
									rotation = Quaternion.identity,
									scale = 1
								}, true);
								// Both branches build the same synthetic kill report. One stack
								// raises it once, and N stacks raise it N times, so 3 stacks means
								// 3 extra kill events.
								if(itemCount == 1)
                                {
									// A 1-damage, non-crit generic hit from the original attacker
									// at the original kill position, with full proc coefficient,
									// stands in as the damage that caused the repeated kill.
									DamageInfo damageInfo = new DamageInfo
									{
										attacker = damageReport.attacker,
										crit = false,
										damage = 1,
										position = damageReport.damageInfo.position,
										procCoefficient = 1,
										damageType = DamageType.Generic,
										damageColorIndex = DamageColorIndex.Default
									};
									// An empty proc chain mask means on-kill effects raised from
									// this report are not blocked by procs already in the original
									// chain.
									damageInfo.procChainMask = default;
									// The victim's health component is used when the victim body
									// still exists, otherwise null. The original hit's damage is
									// passed as damage dealt, and 0 is passed as the combined
									// health before damage.
									DamageReport reprocReport = new DamageReport(damageInfo, damageReport.victimBody ? damageReport.victimBody.healthComponent : null, damageReport.damageInfo.damage, 0);
									GlobalEventManager.instance.OnCharacterDeath(reprocReport);
                                }
                                else
                                {
                                    // Each pass builds a fresh DamageInfo and DamageReport, so
                                    // listeners of one raised death never share objects with
                                    // another.
                                    for (int i = 0; i < itemCount; i++)
                                    {
										DamageInfo damageInfo = new DamageInfo
										{
											attacker = damageReport.attacker,
											crit = false,
											damage = 1,
											position = damageReport.damageInfo.position,
											procCoefficient = 1,
											damageType = DamageType.Generic,
											damageColorIndex = DamageColorIndex.Default
										};
										damageInfo.procChainMask = default;
										DamageReport reprocReport = new DamageReport(damageInfo, damageReport.victimBody ? damageReport.victimBody.healthComponent : null, damageReport.damageInfo.damage, 0);
										GlobalEventManager.instance.OnCharacterDeath(reprocReport);
									}
								}

							}
						}
					}
				}
			}
		}
	}
	/// <summary>
	/// Network message from server to clients that asks them to flash the proc overlay on one
	/// character's model.
	/// </summary>
	internal class SyncDragonGemOverlayEffect : INetMessage, ISerializableObject
    {
		/// <summary>
		/// The id is what OnReceived uses to find the body; the target reference is written and
		/// read with it but is not used after receipt.
		/// </summary>
		NetworkInstanceId netId;
		GameObject target;
		/// <summary>
		/// Left empty because the receiving side creates an instance and fills it through
		/// Deserialize.
		/// </summary>
		public SyncDragonGemOverlayEffect()
        {

        }
		public SyncDragonGemOverlayEffect(NetworkInstanceId netId, GameObject target)
		{
			this.netId = netId;
			this.target = target;
		}

		/// <summary>
		/// Fields must be read in the same order Serialize writes them: network id first, then the
		/// GameObject.
		/// </summary>
		public void Deserialize(NetworkReader reader)
		{
			netId = reader.ReadNetworkId();
			target = reader.ReadGameObject();
		}

		public void OnReceived()
		{
			// The body is looked up locally by its network id; if it no longer exists on this
			// client, the overlay is skipped.
			GameObject gameObject = Util.FindNetworkObject(netId);
			if (!gameObject) return;
			ModelLocator modelLocator = gameObject.GetComponent<ModelLocator>();
			if(modelLocator && modelLocator.modelTransform)
            {
				// The overlay goes on the model's GameObject, not the body, and removes its
				// component after 0.5 seconds.
				var temporaryOverlay = TemporaryOverlayManager.AddOverlay(modelLocator.modelTransform.gameObject);
				temporaryOverlay.duration = 0.5f;
				temporaryOverlay.destroyComponentOnEnd = true;
				temporaryOverlay.originalMaterial = DragonGem.procOverlay;
				temporaryOverlay.inspectorCharacterModel = modelLocator.modelTransform.GetComponent<CharacterModel>();
				// The ease-in-out curve from 1 to 0, with animateShaderAlpha on, fades the red
				// overlay out smoothly over its duration.
				temporaryOverlay.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
				temporaryOverlay.animateShaderAlpha = true;
			}
		}

		/// <summary>
		/// Written in the order Deserialize expects; changing one order without the other would
		/// break decoding.
		/// </summary>
		public void Serialize(NetworkWriter writer)
		{
			writer.Write(netId);
			writer.Write(target);
		}
	}
}
