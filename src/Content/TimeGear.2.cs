/*
 * Defines a Tier3 item that, for a player-controlled holder, freezes nearby enemies for a while
 * and then swaps itself for a consumed version. TimeGear builds the effect prefabs and display
 * rules at load, and hooks inventory changes so that the server attaches a TimeGearBodyBehavior to
 * each holder. Each physics tick that behavior checks health and teleporter charge. When it
 * activates, it spawns the visuals, adds a TimeGearWard to the body and starts a cooldown. The
 * ward re-freezes non-allies within 48 units every 0.2 seconds for 13 seconds and then stuns them
 * briefly, while TimeGearEffect counts down and at zero exchanges one Time Gear for
 * TimeGearConsumed.
 */
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using SolreFen.Modules;
using System;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;

namespace SolreFen.Content
{
    /// <summary>
    /// Item definition; its Init fills the static prefabs that Activate instantiates, so Init must
    /// have run before any holder can trigger.
    /// </summary>
    public class TimeGear : ItemBase<TimeGear>
    {
        /// <summary>
        /// Display model shared by every rule in CreateItemDisplayRules as their followerPrefab.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;
        /// <summary>
        /// Gear-and-countdown prefab built in Init; Activate instantiates one copy per activation
        /// and configures its TimeGearEffect.
        /// </summary>
        public static GameObject activationEffect;
        /// <summary>
        /// Area indicator and post-process prefab built in Init; Activate instantiates one copy
        /// parented to the holder.
        /// </summary>
        public static GameObject radiusEffect;

        public override string ItemName => "Time Gear";

        public override string ItemInternalName => "TimeGear";

        public override string ItemLangTokenName => "TIME_GEAR";

        public override string ItemPickupDesc => "At low health or when starting a teleporter event, freeze enemies in time for 10 seconds.";

        public override string ItemFullDescription => "Falling below <style=cIsHealth>25% health</style> or <style=cIsUtility>starting a teleporter event</style> causes ALL <style=cIsUtility>currently alive</style> enemies to be <style=cIsUtility>frozen in time</style> for <style=cIsDamage>10</style> seconds. This item recharges every stage.";

        public override string ItemLore => "This might be the most groundbreaking artifact we've discovered on the planet. It appears to be a simple gear with a slight blue hue to it. However, nothing on this primitive world could have made it. It's just too well machined, the metal's internal structure is too consistent. Perfect craftsmanship.\n\nBut that's not the impressive part.\n\nThe gear seems to allow anything in contact with it to interact with the world without any time passing. I have yet to ascertain the mechanism through which it achieves this effect, but my initial hypothesis was that the artifact passively generates a bubble of distorted time around itself, and that contact with it allows one to maneuver within that bubble.\n\nWe've been able to perform a number of tests, and my colleagues have noted that they are unable to observe events occurring under the effects of the bubble - only the outcomes once its influence is released, such as a coffee cup appearing to teleport when moved by the bearer of the gear. This suggests the artifact does not just massively accelerate relative time, but actually separates its bubble from the flow of time entirely.\n\nI've since become our designated guinea pig for experiments with this object, but I must admit it is no selfless sense of duty or scientific curiosity that motivates me. I feel I cannot adequately describe the sensation of being freed from the yoke of time. At first it seemed a liberty most compelling, but instead it has affected me... profoundly.\n\nI see them, my colleagues. I see their still faces, as fish suspended in a frozen waterfall of un-time, and I cannot bear to be one of them.\n\nThe thought of becoming another statue within this inner world, my body, mind, and soul arrested between the seconds ticking on the clock, fills me with dread I believe my kind was never meant to know. I cannot bring myself to relinquish this, cannot convince myself to put the gear down again.\n\nSo I continue my work, my study; in silence, in stillness.\n\nIn perpetuity.";

        public override ItemTier Tier => ItemTier.Tier3;

        public override string CorruptsItem => "";

        public override GameObject ItemModel => Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlTimeGear");

        public override Sprite ItemIcon => Modules.RobAssets.mainAssetBundle.LoadAsset<Sprite>("texTimeGearIcon");

        public override void Init(ConfigFile config)
        {
            activationEffect = Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("TimeGearActivation");
            RobAssets.ConvertAllRenderersToHopooShader(activationEffect);
            // Adding TimeGearEffect to the prefab means every instantiated copy already carries
            // it, which Activate relies on when it calls GetComponent on the copy.
            activationEffect.AddComponent<TimeGearEffect>();

            // Instantiate clones the shared game material before tinting, so the blue tint does
            // not change the original asset that other effects load.
            Material mat = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Firework/matFireworkSparkle2.mat").WaitForCompletion());
            mat.SetColor("_TintColor", new Color(0, 70/255f, 255/255f, 255/255f));

            activationEffect.transform.Find("Model/Particles").GetComponent<ParticleSystemRenderer>().material = mat;

            activationEffect.transform.Find("Model/meshTimeGear/Ring").gameObject.SetActive(false);

            // A copy of BearProc is reused as extra visuals inside the prefab: its EffectComponent
            // is removed and its DestroyOnTimer disabled, so its lifetime follows the parent
            // prefab rather than its own timer.
            GameObject obj = UnityEngine.Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/BearProc"));
            UnityEngine.Object.Destroy(obj.GetComponent<EffectComponent>());
            obj.transform.parent = activationEffect.transform;
            obj.transform.localPosition = new Vector3(0, 10.5f, 0);
            obj.transform.localRotation = Quaternion.identity;
            obj.transform.localScale = Vector3.one * 5;
            obj.GetComponent<DestroyOnTimer>().enabled = false;
            // The ObjectScaleCurve would keep animating the child's scale; DestroyImmediate
            // removes it at once, so the fixed 1.25 scale set next is the one that holds.
            var scaleCurve = obj.GetComponentInChildren<ObjectScaleCurve>();
            Transform child = scaleCurve.transform;
            UnityEngine.Object.DestroyImmediate(scaleCurve);
            child.transform.localScale = Vector3.one * 1.25f;

            radiusEffect = Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("TimeGearRadius");

            // This tinted clone goes only to the Radius child; OuterIndicator below gets the
            // Captain material as loaded, uncloned.
            mat = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/RadarTower/matRadarTowerAreaIndicator.mat").WaitForCompletion());
            mat.SetColor("_TintColor", new Color(0, 36 / 255f, 65 / 255f, 255 / 255f));

            radiusEffect.transform.Find("OuterIndicator").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/Captain/matCaptainSupplyDropAreaIndicator2.mat").WaitForCompletion();
            radiusEffect.transform.Find("Radius").GetComponent<ParticleSystemRenderer>().material = mat;

            var ppObj = radiusEffect.transform.Find("PP").gameObject;
            ppObj.layer = 20;
            // The profile is cloned, so the volume below works on its own copy and not on the
            // shared game asset.
            var ppToCopy = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<PostProcessProfile>("RoR2/Base/Common/ppLocalVoidDeathBombWarning.asset").WaitForCompletion());
            ppToCopy.TryGetSettings(out ColorGrading newCG);
            var pp = ppObj.AddComponent<PostProcessVolume>();
            pp.sharedProfile = ppToCopy;
            pp.blendDistance = 80;
            pp.priority = 6;
            pp.weight = 10;
            // A non-global volume only affects cameras inside its collider, which is why a trigger
            // sphere is added below; blendDistance 80 fades the effect in over that distance
            // outside it.
            pp.isGlobal = false;
            // PostProcessDuration drives the volume weight along the curve borrowed from
            // ImpBossBlink over 13 seconds, the same length as TimeGearWard's duration, with
            // destroyOnEnd set.
            var ppDur = ppObj.AddComponent<PostProcessDuration>();
            ppDur.ppVolume = pp;
            ppDur.ppWeightCurve = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ImpBoss/ImpBossBlink.prefab").WaitForCompletion().GetComponentInChildren<PostProcessDuration>().ppWeightCurve;
            ppDur.maxDuration = 13f;
            ppDur.destroyOnEnd = true;

            // The trigger sphere gives the local volume its bounds; its 48 radius is in the
            // object's local space, so the 80 scale that Activate puts on the instance enlarges it
            // in the world.
            var ppCollider = ppObj.AddComponent<SphereCollider>();
            ppCollider.contactOffset = 0.01f;
            ppCollider.isTrigger = true;
            ppCollider.radius = 48f;

            // The PP child starts inactive, so its volume and duration timer do not run until the
            // object is activated.
            ppObj.gameObject.SetActive(false);

            CreateConfig(config);
            CreateLang();
            CreateItem();
            Hooks();

            // Registers TimeGearFrozenState as an entity state type; TimeGearWard assigns it to
            // enemy Body state machines.
            ContentAddition.AddEntityState<TimeGearFrozenState>(out _);
        }

        /// <summary>
        /// Two calls register crafting definitions that pair TPHealingNova first with Phasing and
        /// then with NovaOnLowHealth, each naming this item's ItemDef.
        /// </summary>
        protected override void CreateCraftableDef()
        {
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Phasing/Phasing.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/TPHealingNova/TPHealingNova.asset").WaitForCompletion(), ItemDef, 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/NovaOnLowHealth/NovaOnLowHealth.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/TPHealingNova/TPHealingNova.asset").WaitForCompletion(), ItemDef, 1);
        }

        private void CreateConfig(ConfigFile config)
        {

        }

        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
			// Every rule below reuses this one prefab; the ItemDisplay added to it takes its
			// renderer list from Modules.Utils.ItemDisplaySetup.
			ItemBodyModelPrefab = Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayTimeGear");

			ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();

			itemDisplay.rendererInfos = Modules.Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);
			// Keys are model or body names; each entry mounts the prefab as a ParentedPrefab on a
			// named child transform of that rig, with a hand-tuned offset, rotation and uniform
			// scale.
			ItemDisplayRuleDict rules = new ItemDisplayRuleDict();

			rules.Add("mdlCommandoDualies", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",

					localPos = new Vector3(0F, 0.36284F, -0.19364F),
					localAngles = new Vector3(0F, 90F, 27.90765F),
					localScale = new Vector3(0.03405F, 0.03405F, 0.03405F),
				} });

			rules.Add("mdlHuntress", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",

					localPos = new Vector3(0.02887F, 0.02978F, -0.12968F),
					localAngles = new Vector3(340.7566F, 90F, 0F),
					localScale = new Vector3(0.03424F, 0.03424F, 0.03424F),
				} });

			rules.Add("mdlToolbot", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",

					localPos = new Vector3(0F, 0.97002F, -2.39463F),
					localAngles = new Vector3(0F, 90F, 341.9506F),
					localScale = new Vector3(0.26641F, 0.26641F, 0.26641F),
				} });

			rules.Add("mdlEngi", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",

					localPos = new Vector3(0F, 0.12579F, -0.35765F),
					localAngles = new Vector3(0F, 90F, 3.12423F),
					localScale = new Vector3(0.03719F, 0.03719F, 0.03719F),
				} });

			// This rig mounts the gear on the lower right arm instead of the chest, so its
			// position and angles are relative to that bone.
			rules.Add("mdlMage", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "LowerArmR",

					localPos = new Vector3(0F, 0F, -0.00893F),
					localAngles = new Vector3(0F, 0F, 90F),
					localScale = new Vector3(0.02381F, 0.02381F, 0.02381F),
				} });

			rules.Add("mdlMerc", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",

					localPos = new Vector3(0F, -0.07358F, -0.24961F),
					localAngles = new Vector3(0F, 90F, 317.8956F),
					localScale = new Vector3(0.03221F, 0.03221F, 0.03221F),
				} });

			rules.Add("mdlTreebot", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "LowerArmL",

					localPos = new Vector3(-0.07258F, -0.00001F, 0F),
					localAngles = new Vector3(0F, 0F, 0F),
					localScale = new Vector3(0.05626F, 0.05626F, 0.05626F),
				} });

			rules.Add("mdlLoader", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",

					localPos = new Vector3(0F, -0.04314F, -0.38678F),
					localAngles = new Vector3(0F, 90F, 6.16408F),
					localScale = new Vector3(0.04255F, 0.04255F, 0.04255F),
				} });

			rules.Add("mdlCroco", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "LowerArmL",

					localPos = new Vector3(0.00002F, 2.64342F, -0.10295F),
					localAngles = new Vector3(0F, 0F, 90F),
					localScale = new Vector3(0.34937F, 0.34937F, 0.34937F),
				} });

			rules.Add("mdlCaptain", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",

					localPos = new Vector3(0.00001F, 0.16942F, -0.26694F),
					localAngles = new Vector3(0F, 90F, 0F),
					localScale = new Vector3(0.04119F, 0.04119F, 0.04119F),
				} });

			rules.Add("mdlBandit2", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",

					localPos = new Vector3(0.0043F, 0.21344F, -0.20058F),
					localAngles = new Vector3(329.1943F, 90F, 0F),
					localScale = new Vector3(0.02637F, 0.02637F, 0.02637F),
				} });

			rules.Add("RobDriverBody", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",

					localPos = new Vector3(0F, 0.21073F, -0.2054F),
					localAngles = new Vector3(0F, 90F, 352.7025F),
					localScale = new Vector3(0.03694F, 0.03694F, 0.03694F),
				} });

			rules.Add("RobRavagerBody", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",

					localPos = new Vector3(0F, 0.2695F, -0.18209F),
					localAngles = new Vector3(0F, 90F, 0F),
					localScale = new Vector3(0.03518F, 0.03518F, 0.03518F),
				} });

			// This rig uses a Stomach child with offsets and scale far larger than the others
			// (1.387 against roughly 0.03), so its values cannot be copied to or from other
			// entries.
			rules.Add("RobHunkBody", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Stomach",

					localPos = new Vector3(-16.8006F, 14.25307F, -10.64606F),
					localAngles = new Vector3(0F, 318.2327F, 0F),
					localScale = new Vector3(1.38745F, 1.38745F, 1.38745F),
				} });

			rules.Add("RobBelmontBody", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",

					localPos = new Vector3(0.00002F, 0.45318F, -0.20919F),
					localAngles = new Vector3(0F, 90F, 25.70526F),
					localScale = new Vector3(0.02826F, 0.02826F, 0.02826F),
				} });

			// Uses exactly the same values as the RobBelmontBody entry.
			rules.Add("RobDanteBody", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",

					localPos = new Vector3(0.00002F, 0.45318F, -0.20919F),
					localAngles = new Vector3(0F, 90F, 25.70526F),
					localScale = new Vector3(0.02826F, 0.02826F, 0.02826F),
				} });

			rules.Add("RocketRacBody", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",

					localPos = new Vector3(0.00002F, 0.31647F, -0.27501F),
					localAngles = new Vector3(0F, 90F, 25.70526F),
					localScale = new Vector3(0.02826F, 0.02826F, 0.02826F),
				} });

			rules.Add("Executioner2Body", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",

					localPos = new Vector3(0F, 0.11844F, -0.23429F),
					localAngles = new Vector3(0F, 90F, 0F),
					localScale = new Vector3(0.02968F, 0.02968F, 0.02968F),
				} });

			rules.Add("NemCommandoBody", new ItemDisplayRule[]
			{new ItemDisplayRule
				{
					ruleType = ItemDisplayRuleType.ParentedPrefab,
					followerPrefab = ItemBodyModelPrefab,
					childName = "Chest",

					localPos = new Vector3(-1.3211F, 0.87101F, -1.5491F),
					localAngles = new Vector3(0F, 329.878F, 0F),
					localScale = new Vector3(0.12494F, 0.12494F, 0.12494F),
				} });
            // Mounted on a lower-leg child with a 90-degree roll, unlike the chest mounts around
            // it.
            rules.Add("ChirrBody", new ItemDisplayRule[]{
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "LowerLegB",

                    localPos = new Vector3(0.0306f, 0.9744f, 0.05432f),
                    localAngles = new Vector3(0, 0, 90),
                    localScale = new Vector3(0.08131f, 0.08131f, 0.08131f),
                }
            });
            rules.Add("NemMercBody", new ItemDisplayRule[]
            {new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",

					localPos = new Vector3(0F, -0.00001F, -0.29392F),
					localAngles = new Vector3(330.6733F, 90F, 0F),
					localScale = new Vector3(0.04428F, 0.04428F, 0.04428F),
				} });

			return rules;
        }

        public override void Hooks()
        {
            // This is the only hook; every activation path starts from the behavior that the
            // handler attaches.
            On.RoR2.CharacterBody.OnInventoryChanged += CharacterBody_OnInventoryChanged;
        }

        /// <summary>
        /// Runs the original first so the inventory is current, then calls AddItemBehavior on the
        /// server only; that adds the behavior when the stack is above zero and removes it at zero,
        /// so all of Activate runs server side.
        /// </summary>
        private static void CharacterBody_OnInventoryChanged(On.RoR2.CharacterBody.orig_OnInventoryChanged orig, CharacterBody self)
        {
            orig(self);
            if (self && NetworkServer.active)
                self.AddItemBehavior<TimeGearBodyBehavior>(self.inventory.GetItemCount(instance.ItemDef));
        }
    }

    /// <summary>
    /// Per-holder component that watches for the two triggers and fires Activate, limited by a
    /// cooldown.
    /// </summary>
    public class TimeGearBodyBehavior : CharacterBody.ItemBehavior
    {
        private float currentCooldown;
        private bool hasActivated;
        /// <summary>
        /// Because the 15-second cooldown is longer than a ward's 13-second life, each TimeGearWard
        /// has ended before the same holder can add another.
        /// </summary>
        private static readonly float baseCooldown = 15;

        /// <summary>
        /// Subscribers are called once when the component is disabled and then dropped.
        /// </summary>
        public event Action<TimeGearBodyBehavior> onDisabled;

        private void Awake()
        {
            // Starts disabled, so FixedUpdate does not run until something enables the component
            // after it is attached.
            enabled = false;
        }

        private void OnEnable()
        {
        }

        private void OnDisable()
        {
            onDisabled?.Invoke(this);
            // Clearing after invoking means a later disable does not call handlers that were
            // already notified.
            onDisabled = null;
        }

        private void FixedUpdate()
        {
            // Falls back to looking up the body if it was not assigned.
            if (!body)
                body = GetComponent<CharacterBody>();

            if (!body || !body.master)
                return;

            if (!body.inventory)
                return;

            // AI holders keep the behavior but never trigger it; only player-controlled bodies get
            // past this check.
            if (!body.isPlayerControlled)
                return;

            // The cooldown keeps going below zero; Activate only blocks while it is above zero, so
            // any value at or under zero means ready.
            currentCooldown -= Time.fixedDeltaTime;

            if (TeleporterInteraction.instance)
            {
                // Matches the teleporter reporting a charge of 2 or of .02; because several ticks
                // can report the same charge, the cooldown check in Activate keeps this from
                // firing more than once per 15 seconds.
                if (TeleporterInteraction.instance.chargePercent == 2 || TeleporterInteraction.instance.chargePercent == .02f)
                {
                    Activate();
                }
            }

            // Stays true for as long as health is low, so with the cooldown it can fire again
            // every 15 seconds while the holder still has a Time Gear.
            if (body.healthComponent.isHealthLow)
            {
                Activate();
            }
        }

        private void Activate()
        {
            // Both gates return without side effects; the stack count is read fresh from the
            // inventory rather than taken from the behavior's stack.
            if (currentCooldown > 0) return;
            var count = body.inventory.GetItemCount(TimeGear.instance.ItemDef);
            if (count <= 0) return;

            // The 0.15 scale is set while the effect is a child of the body transform; reparenting
            // to modelBaseTransform keeps its world pose, and zero local rotation then lines it up
            // with the model base.
            var effect = UnityEngine.Object.Instantiate(TimeGear.activationEffect);
            effect.transform.parent = body.transform;
            effect.transform.position = body.corePosition;
            effect.transform.localScale = Vector3.one * 0.15f;
            effect.transform.parent = body.modelLocator.modelBaseTransform;
            effect.transform.localRotation = Quaternion.identity;

            // The indicator stays parented to the body, so it moves with the holder; its 80 scale
            // also scales the PP trigger sphere inside it.
            var radiusInd = UnityEngine.Object.Instantiate(TimeGear.radiusEffect);
            radiusInd.transform.parent = body.transform;
            radiusInd.transform.position = body.transform.position;
            radiusInd.transform.localRotation = Quaternion.identity;
            radiusInd.transform.localScale = Vector3.one * 80;

            // The ward sits on the body's own GameObject, so the centre of the freeze is the
            // holder's position each tick, and the holder's team is the one it skips.
            gameObject.AddComponent<TimeGearWard>().teamIndex = body.teamComponent.teamIndex;

            var fx = effect.GetComponent<TimeGearEffect>();
            // The label starts at "10" and stays there until TimeGearEffect's first tick, 3
            // seconds later, when count 9 becomes 8 and the label shows 9.
            fx.GetComponentInChildren<RoR2.UI.LanguageTextMeshController>().token = 10.ToString();
            fx.count = 9;
            fx.body = body;

            currentCooldown = baseCooldown;

            Util.PlaySound("sfx_rob_timegear_activate", gameObject);

            // Grants the holder 3 seconds of HiddenInvincibility along with the activation.
            body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 3);
        }
    }

    /// <summary>
    /// Added by Activate; it keeps enemies within radius frozen for 13 seconds, then releases them
    /// with a short stun.
    /// </summary>
    public class TimeGearWard : MonoBehaviour
    {
        /// <summary>
        /// World-space distance from this object's position; FreezeTeam compares it squared.
        /// </summary>
        [Tooltip("The area of effect.")]
        public float radius = 48f;
        public TeamIndex teamIndex;

        /// <summary>
        /// Awake resets this to 13 seconds for each new ward.
        /// </summary>
        private float duration = 13f;
        /// <summary>
        /// Starts at zero, so the first FixedUpdate freezes at once.
        /// </summary>
        private float stopwatch;

        private void Awake()
        {
            duration = 13;
        }

        private void FixedUpdate()
        {
            stopwatch -= Time.fixedDeltaTime;
            duration -= Time.fixedDeltaTime;

            if (stopwatch <= 0)
            {
                // A freeze pass runs every 0.2 seconds with a frozen-state duration of 1, so a
                // frozen enemy is renewed five times within that duration, and one that walks in
                // mid-way is caught on the next pass.
                stopwatch = 0.2f;
                TryFreeze();
            }

            if (duration <= 0)
            {
                // Setting 99 blocks any further freeze pass; Destroy(this) removes only this
                // component, not the body it sits on.
                stopwatch = 99;
                TryUnfreeze();
                Destroy(this);
            }
        }

        private void TryFreeze()
        {
            // State changes are made only on the server.
            if (!NetworkServer.active) return;

            // Walks team indices 0 to 5 and skips the ward's own team, so every other team index,
            // 0 included, is affected.
            for (TeamIndex team = (TeamIndex)0; (int)team < 6; team++)
            {
                if (team == teamIndex)
                    continue;
                FreezeTeam(TeamComponent.GetTeamMembers(team));
            }
        }

        private void FreezeTeam(ReadOnlyCollection<TeamComponent> teamMembers, bool unfreeze = false)
        {
            // Compares squared distances to avoid a square root: with radius 48 the limit is 2304,
            // so a member 40 away (1600) is caught and one 50 away (2500) is not.
            float radiusSquared = radius * radius;
            for (int i = 0; i < teamMembers.Count; i++)
            {
                if ((teamMembers[i].transform.position - transform.position).sqrMagnitude <= radiusSquared)
                {
                    HealthComponent healthComponent = teamMembers[i].GetComponent<HealthComponent>();
                    // Members without a body, or that are dead, are skipped.
                    if (healthComponent && healthComponent.body && healthComponent.alive)
                    {
                        // Every state machine on the object is changed: the one named "Body" gets
                        // the frozen or stun state, and the rest are sent to their main state,
                        // which cuts off whatever they were running.
                        var entityStateMachines = healthComponent.GetComponents<EntityStateMachine>();
                        foreach (var entityStateMachine in entityStateMachines)
                        if (entityStateMachine)
                            {
                                if (unfreeze)
                                {
                                    // On release the Body machine gets a 0.5-second stun instead
                                    // of going straight back to normal.
                                    if(entityStateMachine.customName=="Body") entityStateMachine.SetNextState(new StunState() { duration = 0.5f });
                                    else entityStateMachine.SetNextStateToMain();
                                } else
                                {
                                    if(entityStateMachine.customName == "Body") entityStateMachine.SetNextState(new TimeGearFrozenState() { duration = 1f });
                                    else entityStateMachine.SetNextStateToMain();
                                }
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Same sweep with unfreeze set; only enemies inside the radius at the end are stunned, and
        /// those that left earlier are not touched.
        /// </summary>
        private void TryUnfreeze()
        {
            if (!NetworkServer.active) return;

            for (TeamIndex team = (TeamIndex)0; (int)team < 6; team++)
            {
                if (team == teamIndex)
                    continue;
                FreezeTeam(TeamComponent.GetTeamMembers(team), true);
            }
        }

    }

    /// <summary>
    /// On-screen countdown for one activation; Activate sets count and body right after
    /// instantiating it.
    /// </summary>
    public class TimeGearEffect : MonoBehaviour
    {
        /// <summary>
        /// Set by BOOM so that a second call does nothing.
        /// </summary>
        private bool isBroken = false;

        public int count;
        public CharacterBody body;

        private Animator animator;
        private RoR2.UI.LanguageTextMeshController countdownText;
        private float tickStopwatch;

        private void Awake()
        {
            animator = GetComponent<Animator>();
            countdownText = GetComponentInChildren<RoR2.UI.LanguageTextMeshController>();
            // The first tick comes 3 seconds after spawn, and Tick then schedules one each second.
            tickStopwatch = 3;
        }

        private void FixedUpdate()
        {
            tickStopwatch -= Time.fixedDeltaTime;

            if (tickStopwatch <= 0)
                Tick();
        }

        /// <summary>
        /// With count 9 from Activate, ticks at 3, 4 … 10 seconds leave 8 down to 1 and show 9 down
        /// to 2; the ninth tick, at 11 seconds, reaches 0 and calls BOOM.
        /// </summary>
        public void Tick()
        {
            Util.PlaySound("sfx_rob_timegear_tick", gameObject);
            tickStopwatch = 1;
            count--;
            animator.PlayInFixedTime("Tick", animator.GetLayerIndex("Body"));
            if (count <= 0)
            {
                // 99 keeps further ticks from firing in the second before the object is destroyed.
                tickStopwatch = 99;
                BOOM();
                countdownText.token = "";
            }
            else
            {
                countdownText.token = (count + 1).ToString(); 
                countdownText.textMeshPro.text = (count + 1).ToString();
            }
        }

        /// <summary>
        /// Called by Tick when the count reaches zero.
        /// </summary>
        public void BOOM()
        {
            if (isBroken)
                return;

            Util.PlaySound("sfx_rob_timegear_end", gameObject);
            countdownText.token = "";
            animator.PlayInFixedTime("Death", animator.GetLayerIndex("Body"));
            // Swaps one Time Gear for one TimeGearConsumed; that inventory change runs the
            // OnInventoryChanged hook again, which removes TimeGearBodyBehavior if this was the
            // last stack.
            if (body && body.inventory)
            {
                body.inventory.RemoveItemPermanent(TimeGear.instance.ItemDef, 1);
                body.inventory.GiveItemPermanent(TimeGearConsumed.instance.ItemDef, 1);
                // The transform notification needs a master, so it is skipped for a body without
                // one.
                if (body.master)
                    CharacterMasterNotificationQueue.SendTransformNotification(body.master, TimeGear.instance.ItemDef.itemIndex, TimeGearConsumed.instance.ItemDef.itemIndex, CharacterMasterNotificationQueue.TransformationType.Default);
            }
            isBroken = true;
            // The 1-second delay gives the Death animation time to play before the object is
            // removed.
            Destroy(gameObject, 1);
        }
    }
}
