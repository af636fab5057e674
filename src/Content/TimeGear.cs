/*
 * Adds a tier-3 item that, while its carrier is low on health or at set teleporter charge values,
 * puts enemies near the carrier into a frozen body state for a span that grows with stack count.
 * Init builds the shared effect prefabs and materials, registers the item and hooks inventory
 * changes. On the server, the hook keeps a TimeGearBodyBehavior on each body sized to its stack.
 * When that behavior fires, it clones the prefabs onto the body and adds a TimeGearWard. The ward
 * re-freezes nearby members of other teams every 0.2 seconds and, when its time runs out, stuns
 * them briefly and removes itself.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;
using static SolreFen.Modules.Helpers;

namespace SolreFen.Content
{
    /// <summary>
    /// CreateItemDisplayRules reads timeGearMat1 and timeGearMat2, so Init must assign both before
    /// the display rules are built.
    /// </summary>
    public class TimeGear : ItemBase<TimeGear>
    {
        public override string ItemName => "Time Gear";
        public override string ItemInternalName => "TimeGear";
        public override string ItemLangTokenName => "TIME_GEAR";
        public override string ItemPickupDesc => "At low health or when starting a teleporter event, freeze enemies in time for 10 seconds.";
        public override string ItemFullDescription => $"Falling below <style=cIsHealth>25% health</style> or <style=cIsUtility>starting a teleporter event</style> causes all <style=cIsUtility>enemies</style> in a <style=cIsUtility>100m radius</style> to be <style=cIsUtility>frozen in time</style> for <style=cIsDamage>10 <style=cStack>(+5 per stack)</style></style> seconds. This item recharges every stage.";
        public override string ItemLore => "This might be the most groundbreaking artifact we've discovered on the planet. It appears to be a simple gear with a slight blue hue to it. However, nothing on this primitive world could have made it. It's just too well machined, the metal's internal structure is too consistent. Perfect craftsmanship.\n\nBut that's not the impressive part.\n\nThe gear seems to allow anything in contact with it to interact with the world without any time passing. I have yet to ascertain the mechanism through which it achieves this effect, but my initial hypothesis was that the artifact passively generates a bubble of distorted time around itself, and that contact with it allows one to maneuver within that bubble.\n\nWe've been able to perform a number of tests, and my colleagues have noted that they are unable to observe events occurring under the effects of the bubble - only the outcomes once its influence is released, such as a coffee cup appearing to teleport when moved by the bearer of the gear. This suggests the artifact does not just massively accelerate relative time, but actually separates its bubble from the flow of time entirely.\n\nI've since become our designated guinea pig for experiments with this object, but I must admit it is no selfless sense of duty or scientific curiosity that motivates me. I feel I cannot adequately describe the sensation of being freed from the yoke of time. At first it seemed a liberty most compelling, but instead it has affected me... profoundly.\n\nI see them, my colleagues. I see their still faces, as fish suspended in a frozen waterfall of un-time, and I cannot bear to be one of them.\n\nThe thought of becoming another statue within this inner world, my body, mind, and soul arrested between the seconds ticking on the clock, fills me with dread I believe my kind was never meant to know. I cannot bring myself to relinquish this, cannot convince myself to put the gear down again.\n\nSo I continue my work, my study; in silence, in stillness.\n\nIn perpetuity.";

        public override ItemTier Tier => ItemTier.Tier3;

        public override string CorruptsItem => "";

        public override GameObject ItemModel => SolreFen.Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlTimeGear");
        public override Sprite ItemIcon => SolreFen.Modules.RobAssets.mainAssetBundle.LoadAsset<Sprite>("texTimeGearIcon");

        /// <summary>
        /// Assigned in CreateItemDisplayRules and used as the follower prefab in every display rule
        /// there.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;

        /// <summary>
        /// Template prefab built once in Init; Activate clones it for each activation and reads the
        /// TimeGearEffect that Init adds to it.
        /// </summary>
        public static GameObject activationEffect;

        /// <summary>
        /// Template for the area visuals and post-processing volume; Activate writes particle
        /// durations onto this shared prefab before cloning it, so each clone carries the latest
        /// stack's timing.
        /// </summary>
        public static GameObject radiusEffect;

        /// <summary>
        /// Tinted copies shared by the activation effect, the pickup model and the body display
        /// prefab.
        /// </summary>
        public static Material timeGearMat1, timeGearMat2;

        /// <summary>
        /// Read at every activation, so a change to this setting applies to the next trigger
        /// without a restart.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<bool> bgm;

        /// <summary>
        /// Order matters: the materials and effect prefabs are built before CreateItem and Hooks,
        /// and the frozen state is registered last so FreezeTeam can use it.
        /// </summary>
        public override void Init(BepInEx.Configuration.ConfigFile config)
        {
            bgm = SolreFen.Modules.Config.BindAndOptions("Item: TimeGear", "BGM", false, "Adds custom BGM for the duration of the Time Gear's activation");

            // Instantiate makes a copy of the loaded material, so the SetColor below tints only
            // this item's copy and leaves the game's lunar chest material unchanged.
            timeGearMat1 = UnityEngine.GameObject.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/LunarChest/matLunarChest.mat").WaitForCompletion());
            timeGearMat1.SetColor("_Color", new Color(0.32156862745f, 0.6627450980f, 0.843137254f));

            timeGearMat2 = UnityEngine.GameObject.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/EliteIce/matEliteIcePickup.mat").WaitForCompletion());

            //Effect Assets
            activationEffect = SolreFen.Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("TimeGearActivation");

            // Converts the prefab's renderers, then attaches TimeGearEffect so every clone made in
            // Activate already has one for GetComponent to find.
            SolreFen.Modules.RobAssets.ConvertAllRenderersToHopooShader(activationEffect, 0f);
            activationEffect.AddComponent<TimeGearEffect>();

            // These child paths must match the asset hierarchy exactly, including the leading
            // space in the second path, or Find returns null and the material assignment throws.
            activationEffect.transform.Find("Model/meshTimeGear").GetComponent<MeshRenderer>().material = timeGearMat1;
            activationEffect.transform.Find("Model/meshTimeGear/ meshTimeGear.001").GetComponent<MeshRenderer>().material = timeGearMat2;

            //Particles
            Material particlesMat = UnityEngine.GameObject.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/Firework/matFireworkSparkle2.mat").WaitForCompletion());
            particlesMat.SetColor("_TintColor", new Color(0f, 0.2745098039f, 1f, 1f));
            // Uses a tinted copy so the base firework material keeps its own colour.
            activationEffect.transform.Find("Model/Particles").GetComponent<ParticleSystemRenderer>().material = particlesMat;

            activationEffect.transform.Find("Model/meshTimeGear/Ring").gameObject.SetActive(false);

            //Shockwave
            GameObject shockwave = UnityEngine.GameObject.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/BearProc"));
            GameObject.Destroy(shockwave.GetComponent<EffectComponent>());

            // Places the shockwave as a child 10.5 units above the effect root at five times
            // scale, so it moves and scales with the gear effect.
            shockwave.transform.parent = activationEffect.transform;
            shockwave.transform.localPosition = new Vector3(0f, 10.5f, 0f);
            shockwave.transform.localRotation = Quaternion.identity;
            shockwave.transform.localScale = Vector3.one * 5f;
            // With its own timer disabled, the shockwave does not remove itself early and stays as
            // long as the parent effect exists.
            shockwave.GetComponent<RoR2.DestroyOnTimer>().enabled = false;
            // The transform is read before the scale curve is destroyed. DestroyImmediate removes
            // the curve right away, and the ring then holds a fixed 1.25 scale instead of
            // animating.
            var scaleCurve = shockwave.GetComponentInChildren<ObjectScaleCurve>();
            var ringTransform = scaleCurve.transform;
            GameObject.DestroyImmediate(scaleCurve);
            ringTransform.transform.localScale = Vector3.one * 1.25f;




            //Freeze Wave
            radiusEffect = SolreFen.Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("TimeGearRadius");

            //Area Indicator Particle
            Material particles2Mat = UnityEngine.GameObject.Instantiate(Addressables.LoadAssetAsync<Material>("RoR2/Base/RadarTower/matRadarTowerAreaIndicator.mat").WaitForCompletion());
            particles2Mat.SetColor("_TintColor", new Color(0f, 0.1411764706f, 0.2549019608f, 1f));
            // The outer ring uses the game's material directly, while the inner radius uses the
            // tinted copy made just above.
            radiusEffect.transform.Find("OuterIndicator").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/Captain/matCaptainSupplyDropAreaIndicator2.mat").WaitForCompletion();
            radiusEffect.transform.Find("Radius").GetComponent<ParticleSystemRenderer>().material = particles2Mat;

            //Post Processing
            GameObject pp = radiusEffect.transform.Find("PP").gameObject;
            // Post-processing volumes are only picked up by cameras whose volume layer mask
            // includes the volume's layer, so this layer decides which cameras see the effect.
            pp.layer = 20;

            // The profile is cloned, so this item's settings stay separate from the base asset.
            PostProcessProfile profile = UnityEngine.Object.Instantiate(Addressables.LoadAssetAsync<PostProcessProfile>("RoR2/Base/Common/ppLocalVoidDeathBombWarning.asset").WaitForCompletion());
            if (profile.TryGetSettings(out ColorGrading colorGrading))
            {
            }

            // A local volume whose strength fades in over 80 m outside its collider, with priority
            // 6 to decide which volume wins where volumes overlap.
            PostProcessVolume ppVolume = pp.AddComponent<PostProcessVolume>();
            ppVolume.sharedProfile = profile;
            ppVolume.blendDistance = 80f;
            ppVolume.priority = 6f;
            ppVolume.weight = 10f;
            // Because the volume is not global, it acts only through the trigger collider added
            // below.
            ppVolume.isGlobal = false;

            // Drives the volume's weight over time with the curve borrowed from an existing blink
            // effect, then destroys the object after 13 seconds, the ward duration Activate
            // computes for one stack.
            PostProcessDuration ppDuration = pp.AddComponent<PostProcessDuration>();
            ppDuration.ppVolume = ppVolume;
            PostProcessDuration impBossBlinkPPDuration = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ImpBoss/ImpBossBlink.prefab").WaitForCompletion().GetComponentInChildren<PostProcessDuration>();
            ppDuration.ppWeightCurve = impBossBlinkPPDuration.ppWeightCurve;
            ppDuration.maxDuration = 13f;
            ppDuration.destroyOnEnd = true;

            // The trigger sphere gives the local volume its shape; as a trigger it takes part in
            // no physical collisions.
            SphereCollider ppCollider = pp.AddComponent<SphereCollider>();
            ppCollider.contactOffset = 0.01f;
            ppCollider.isTrigger = true;
            ppCollider.radius = 100f;

            // The PP child starts inactive in the prefab, so every clone starts inactive too.
            pp.gameObject.SetActive(false);

            //Item Assets
            CreateConfig(config);
            CreateLang();
            CreateItem();
            Hooks();

            // Registers TimeGearFrozenState as an entity state type, which FreezeTeam hands to
            // state machines on each freeze pass.
            R2API.ContentAddition.AddEntityState<TimeGearFrozenState>(out _);
        }
        /// <summary>
        /// Registers two combinations through Helpers.NewCraftableDef. Each one passes two
        /// base-game item definitions, loaded synchronously, together with this item's ItemDef and
        /// a count of 1.
        /// </summary>
        protected override void CreateCraftableDef()
        {
            SolreFen.Modules.Helpers.NewCraftableDef(

                Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Phasing/Phasing.asset").WaitForCompletion(),
                Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/TPHealingNova/TPHealingNova.asset").WaitForCompletion(),
                ItemDef, 1);

            SolreFen.Modules.Helpers.NewCraftableDef(

                Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/NovaOnLowHealth/NovaOnLowHealth.asset").WaitForCompletion(),
                Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/TPHealingNova/TPHealingNova.asset").WaitForCompletion(),
                ItemDef, 1);
        }
        private void CreateConfig(BepInEx.Configuration.ConfigFile config)
        {
        }

        /// <summary>
        /// Applies the shared tinted materials to both the pickup model and the body display
        /// prefab. ItemDisplay is added and its renderer infos built only after the materials are
        /// set.
        /// </summary>
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            ItemBodyModelPrefab = SolreFen.Modules.RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayTimeGear");
            ItemModel.transform.Find("meshTimeGear").GetComponent<MeshRenderer>().material = timeGearMat1;
            ItemModel.transform.Find("meshTimeGear/ meshTimeGear.001").GetComponent<MeshRenderer>().material = timeGearMat2;
            ItemBodyModelPrefab.transform.Find("meshTimeGear").GetComponent<MeshRenderer>().material = timeGearMat1;
            ItemBodyModelPrefab.transform.Find("meshTimeGear/ meshTimeGear.001").GetComponent<MeshRenderer>().material = timeGearMat2;

            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = SolreFen.Modules.Utils.ItemDisplaySetup(ItemBodyModelPrefab);

            // Keys are either character model names or body names. Each entry parents the display
            // prefab to one named child bone with that character's own position, rotation and
            // uniform scale, fitted by hand.
            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();

            rules.Add("mdlCommandoDualies", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "Chest",
        localPos = new Vector3(0.00000F, 0.36284F, -0.19364F),
        localAngles = new Vector3(0.00000F, 90.00000F, 27.90765F),
        localScale = new Vector3(0.03405F, 0.03405F, 0.03405F)
            }});

            rules.Add("mdlHuntress", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "Chest",
        localPos = new Vector3(0.02887F, 0.02978F, -0.12968F),
        localAngles = new Vector3(340.75660F, 90.00000F, 0.00000F),
        localScale = new Vector3(0.03424F, 0.03424F, 0.03424F)
            }});

            rules.Add("mdlToolbot", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "Chest",
        localPos = new Vector3(0.00000F, 0.97002F, -2.39463F),
        localAngles = new Vector3(0.00000F, 90.00000F, 341.95060F),
        localScale = new Vector3(0.26641F, 0.26641F, 0.26641F)
            }});

            rules.Add("mdlEngi", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "Chest",
        localPos = new Vector3(0.00000F, 0.12579F, -0.35765F),
        localAngles = new Vector3(0.00000F, 90.00000F, 3.12423F),
        localScale = new Vector3(0.03719F, 0.03719F, 0.03719F)
            }});

            rules.Add("mdlMage", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "LowerArmR",
        localPos = new Vector3(0.00000F, 0.00000F, -0.00893F),
        localAngles = new Vector3(0.00000F, 0.00000F, 90.00000F),
        localScale = new Vector3(0.02381F, 0.02381F, 0.02381F)
            }});

            rules.Add("mdlMerc", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "Chest",
        localPos = new Vector3(0.00000F, -0.07358F, -0.24961F),
        localAngles = new Vector3(0.00000F, 90.00000F, 317.89560F),
        localScale = new Vector3(0.03221F, 0.03221F, 0.03221F)
            }});

            rules.Add("mdlTreebot", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "LowerArmL",
        localPos =  new Vector3(-0.07258F, -0.00001F, 0.00000F),
        localAngles = new Vector3(0.00000F, 0.00000F, 0.00000F),
        localScale = new Vector3(0.05626F, 0.05626F, 0.05626F)
            }});

            rules.Add("mdlLoader", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "Chest",
        localPos = new Vector3(0.00000F, -0.04314F, -0.38678F),
        localAngles = new Vector3(0.00000F, 90.00000F, 6.16408F),
        localScale = new Vector3(0.04255F, 0.04255F, 0.04255F)
            }});

            rules.Add("mdlCroco", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "LowerArmL",
        localPos = new Vector3(0.00002F, 2.64342F, -0.10295F),
        localAngles = new Vector3(0.00000F, 0.00000F, 90.00000F),
        localScale = new Vector3(0.34937F, 0.34937F, 0.34937F)
            }});

            rules.Add("mdlCaptain", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "Chest",
        localPos = new Vector3(0.00001F, 0.16942F, -0.26694F),
        localAngles = new Vector3(0.00000F, 90.00000F, 0.00000F),
        localScale = new Vector3(0.04119F, 0.04119F, 0.04119F)
            }});

            rules.Add("mdlBandit2", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "Chest",
        localPos = new Vector3(0.00430F, 0.21344F, -0.20058F),
        localAngles = new Vector3(329.19430F, 90.00000F, 0.00000F),
        localScale = new Vector3(0.02637F, 0.02637F, 0.02637F)
            }});

            rules.Add("RobDriverBody", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "Chest",
        localPos = new Vector3(0.00000F, 0.21073F, -0.20540F),
        localAngles = new Vector3(0.00000F, 90.00000F, 352.70250F),
        localScale = new Vector3(0.03694F, 0.03694F, 0.03694F)
            }});

            rules.Add("RobRavagerBody", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "Chest",
        localPos = new Vector3(0.00000F, 0.26950F, -0.18209F),
        localAngles = new Vector3(0.00000F, 90.00000F, 0.00000F),
        localScale = new Vector3(0.03518F, 0.03518F, 0.03518F)
            }});

            rules.Add("RobHunkBody", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "Stomach",
        localPos = new Vector3(-16.80060F, 14.25307F, -10.64606F),
        localAngles = new Vector3(0.00000F, 318.23270F, 0.00000F),
        localScale = new Vector3(1.38745F, 1.38745F, 1.38745F)
            }});

            rules.Add("RobBelmontBody", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "Chest",
        localPos = new Vector3(0.00002F, 0.45318F, -0.20919F),
        localAngles = new Vector3(0.00000F, 90.00000F, 25.70526F),
        localScale = new Vector3(0.02826F, 0.02826F, 0.02826F)
            }});

            rules.Add("RobDanteBody", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "Chest",
        localPos = new Vector3(0.00002F, 0.45318F, -0.20919F),
        localAngles = new Vector3(0.00000F, 90.00000F, 25.70526F),
        localScale = new Vector3(0.02826F, 0.02826F, 0.02826F)
            }});

            rules.Add("RocketRacBody", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "Chest",
        localPos = new Vector3(0.00002F, 0.31647F, -0.27501F),
        localAngles = new Vector3(0.00000F, 90.00000F, 25.70526F),
        localScale = new Vector3(0.02826F, 0.02826F, 0.02826F)
            }});

            rules.Add("Executioner2Body", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "Chest",
        localPos = new Vector3(0.00000F, 0.11844F, -0.23429F),
        localAngles = new Vector3(0.00000F, 90.00000F, 0.00000F),
        localScale = new Vector3(0.02968F, 0.02968F, 0.02968F)
            }});

            rules.Add("NemCommandoBody", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "Chest",
        localPos = new Vector3(-1.32110F, 0.87101F, -1.54910F),
        localAngles = new Vector3(0.00000F, 329.87800F, 0.00000F),
        localScale = new Vector3(0.12494F, 0.12494F, 0.12494F)
            }});

            rules.Add("ChirrBody", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "LowerLegB",
        localPos = new Vector3(0.03060F, 0.97440F, 0.05432F),
        localAngles = new Vector3(0.00000F, 0.00000F, 90.00000F),
        localScale = new Vector3(0.08131F, 0.08131F, 0.08131F)
            }});

            rules.Add("NemMercBody", new ItemDisplayRule[]{ new ItemDisplayRule
            {
        ruleType = ItemDisplayRuleType.ParentedPrefab,
        followerPrefab = ItemBodyModelPrefab,
        childName = "Chest",
        localPos = new Vector3(0.00000F, -0.00001F, -0.29392F),
        localAngles = new Vector3(330.67330F, 90.00000F, 0.00000F),
        localScale = new Vector3(0.04428F, 0.04428F, 0.04428F)
            }});

            return rules;
        }

        /// <summary>
        /// Subscribes to the inventory-changed hook; this is the only route by which bodies get the
        /// item behavior.
        /// </summary>
        public override void Hooks()
        {
            On.RoR2.CharacterBody.OnInventoryChanged += CharacterBody_OnInventoryChanged;
        }

        private static void CharacterBody_OnInventoryChanged(On.RoR2.CharacterBody.orig_OnInventoryChanged orig, CharacterBody self)
        {
            // The original handler runs first, so the inventory and body state are current before
            // the stack count is read.
            orig(self);
            if (self && NetworkServer.active)
            {
                // Runs only on the server. The stack count passed here sizes the behavior; in the
                // game's ItemBehavior helper a count of zero removes the component.
                self.AddItemBehavior<TimeGearBodyBehavior>(self.inventory.GetItemCount(TimeGear.instance.ItemDef));
            }
        }
    }
    /// <summary>
    /// Server-side, per-body trigger logic: it watches for teleporter and low-health conditions,
    /// rate-limits activations with a cooldown, and spawns the effects and the freezing ward.
    /// </summary>
    public class TimeGearBodyBehavior : CharacterBody.ItemBehavior
    {
        /// <summary>
        /// After each activation, further triggers are ignored for this many seconds.
        /// </summary>
        private static readonly float baseCooldown = 15f;
        /// <summary>
        /// Starts at zero, so the first trigger after the behavior is added fires at once.
        /// </summary>
        private float currentCooldown = 0f;
        private bool hasActivated = false;
        /// <summary>
        /// OnDisable invokes each handler once and then clears the list, so subscribers must add
        /// themselves again after the next enable.
        /// </summary>
        public event Action<TimeGearBodyBehavior> onDisabled;
        private void Awake()
        {
            // Starts disabled; Unity calls FixedUpdate only on enabled components, so nothing runs
            // until the behavior is enabled.
            enabled = false;
        }

        private void OnEnable()
        {
        }

        private void OnDisable()
        {
            // Invokes and then clears every subscriber, so handlers are called once per disable
            // and are not carried into a later enable.
            onDisabled?.Invoke(this);
            onDisabled = null;
        }

        private void FixedUpdate()
        {
            // Fetches the body if it is missing. Bodies without a master or inventory, and those
            // not controlled by a player, are skipped, so AI carriers never trigger the item.
            if (!body) body = GetComponent<CharacterBody>();
            if (!body || !body.master) return;
            if (!body.inventory) return;
            if (!body.isPlayerControlled) return;
            
            // Decrements every physics step without a lower bound; Activate only checks whether
            // the value is still above zero.
            currentCooldown -= Time.fixedDeltaTime;

            if(TeleporterInteraction.instance)
            {
                // Asks for an activation whenever the teleporter charge equals exactly one of
                // these two values. Any request within 15 seconds of the last activation returns
                // early in Activate.
                if(TeleporterInteraction.instance.chargePercent == 2f || TeleporterInteraction.instance.chargePercent == 0.02f)
                {
                    Activate();
                }
            }

            // Checked every step, so a carrier that stays at low health triggers again each time
            // the cooldown runs out, for example at 0 s, 15 s and 30 s.
            if (body.healthComponent.isHealthLow)
            {
                Activate();
            }
        }

        private void Activate()
        {
            // Cooldown gate shared by both triggers, so a teleporter trigger and a low-health
            // trigger on the same step produce only one activation.
            if (currentCooldown > 0f) return;

            // The effective count is read at activation time. A count of zero stops the activation
            // before any effect spawns or the cooldown resets.
            int stack = body.inventory.GetItemCountEffective(TimeGear.instance.ItemDef);
            if (stack <= 0) return;

            // The effect is placed at the core position while parented to the body, then moved
            // under the model base. Setting transform.parent keeps the world position, so it stays
            // centred on the core.
            GameObject gearEffect = GameObject.Instantiate(TimeGear.activationEffect);
            gearEffect.transform.parent = body.transform;
            gearEffect.transform.position = body.corePosition;
            gearEffect.transform.localScale = Vector3.one * 0.15f;
            gearEffect.transform.parent = body.modelLocator.modelBaseTransform;
            gearEffect.transform.localRotation = Quaternion.identity;

            var ringEffect = TimeGear.radiusEffect;

            // Worked example: one stack gives 13 seconds and three stacks give 13 + 5 × 2 = 23
            // seconds. The same value drives the particles, the ward and the countdown.
            var duration = 13f + 5 * (stack - 1);
            // These particle durations are written onto the shared template prefab just before it
            // is cloned, so the clone below starts with this activation's duration.
            var outerParticle = ringEffect.transform.Find("OuterIndicator").GetComponent<ParticleSystem>().main;
            outerParticle.duration = duration;
            var innerParticle = ringEffect.transform.Find("Radius").GetComponent<ParticleSystem>().main;
            innerParticle.duration = duration;

            // The area visual is parented to the body and scaled by 128, so it follows the carrier
            // for as long as it exists.
            GameObject radius = GameObject.Instantiate(TimeGear.radiusEffect);
            radius.transform.parent = body.transform;

            radius.transform.position = body.transform.position;
            radius.transform.localRotation = Quaternion.identity;
            radius.transform.localScale = Vector3.one * 128f;

            // With the setting on, music is attached to the gear effect, so it lasts only as long
            // as that effect object does.
            if (TimeGear.bgm.Value) gearEffect.AddComponent<MusicPlayer>();

            // A new ward is added to the carrier for each activation and left at its default
            // radius. It takes the carrier's team so that team is not frozen.
            var timeGearWard = gameObject.AddComponent<TimeGearWard>();
            timeGearWard.teamIndex = body.teamComponent.teamIndex;
            timeGearWard.duration = duration;

            var effectComponent = gearEffect.GetComponent<TimeGearEffect>();
            // The countdown shown is four seconds shorter than the ward duration, rounded: 13 s
            // gives 9 and 18 s gives 14.
            effectComponent.GetComponentInChildren<LanguageTextMeshController>().token = Mathf.RoundToInt(duration - 4f).ToString();
            effectComponent.count = Mathf.RoundToInt(duration - 4f);
            effectComponent.body = body;

            // Resets the cooldown and gives the carrier three seconds of hidden invincibility as
            // the freeze begins.
            currentCooldown = baseCooldown;
            RoR2.Util.PlaySound("sfx_rob_timegear_activate", gameObject);
            body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 3f);
        }
    }
    /// <summary>
    /// Lives on the carrier's GameObject, so its freezing area is centred on the carrier and moves
    /// with it until the ward removes itself.
    /// </summary>
    public class TimeGearWard : MonoBehaviour
    {
        [Tooltip("The area of effect.")]
        public float radius = 64f;
        /// <summary>
        /// Counts down to zero in FixedUpdate; Activate overwrites the default with the stack-based
        /// value.
        /// </summary>
        public float duration = 13f;
        public TeamIndex teamIndex = default(TeamIndex);
        /// <summary>
        /// Starts at zero, so the first FixedUpdate runs a freeze pass at once.
        /// </summary>
        private float stopwatch;

        /// <summary>
        /// Every 0.2 seconds a freeze pass hands each nearby body a fresh one-second frozen state,
        /// keeping it frozen while the ward lasts; with duration 13 that is about 65 passes. At
        /// expiry the ward runs one unfreeze pass and destroys itself.
        /// </summary>
        private void FixedUpdate()
        {
            stopwatch -= Time.fixedDeltaTime;
            duration -= Time.fixedDeltaTime;
            if(stopwatch <= 0f)
            {
                stopwatch = 0.2f;
                TryFreeze();
            }
            if(duration <= 0f)
            {
                stopwatch = 99f;
                TryUnfreeze();
                UnityEngine.Object.Destroy(this);
            }
        }
        /// <summary>
        /// Runs only on the server. It loops over every team index from Neutral up to Count and
        /// skips only the owner's team, so neutral bodies are frozen as well.
        /// </summary>
        private void TryFreeze()
        {
            if (!NetworkServer.active) return;
            for (TeamIndex teamIndex = TeamIndex.Neutral; teamIndex < TeamIndex.Count; teamIndex += 1)
            {
                if (!(teamIndex == this.teamIndex))
                {
                    FreezeTeam(TeamComponent.GetTeamMembers(teamIndex));
                }
            }
        }

        /// <summary>
        /// Compares squared distances to avoid a square root. With radius 64 the limit is 4096, so
        /// a body 50 m away (2500) is affected and one 70 m away (4900) is not. Dead bodies, and
        /// entries without a body, are skipped.
        /// </summary>
        private void FreezeTeam(ReadOnlyCollection<TeamComponent> teamMembers, bool unfreeze = false)
        {
            float sqrRadius = radius * radius;
            for (int i = 0; i < teamMembers.Count; i++)
            {
                if ((teamMembers[i].transform.position - base.transform.position).sqrMagnitude <= sqrRadius)
                {
                    HealthComponent healthComponent = teamMembers[i].GetComponent<HealthComponent>();
                    if (healthComponent && healthComponent.body && healthComponent.alive)
                    {
                        foreach (EntityStateMachine entityStateMachine in healthComponent.GetComponents<EntityStateMachine>())
                        {
                            if (entityStateMachine)
                            {
                                if (unfreeze)
                                {
                                    // On release, the Body machine gets a half-second stun instead
                                    // of resuming at once, and every other machine is sent to its
                                    // main state.
                                    if (entityStateMachine.customName == "Body") entityStateMachine.SetNextState(new StunState { duration = 0.5f });
                                    else entityStateMachine.SetNextStateToMain();
                                }
                                else
                                {
                                    // The Body machine is frozen for one second, which each
                                    // 0.2-second pass renews. Every other machine, such as a
                                    // weapon machine, is returned to its main state, so no other
                                    // state runs alongside the frozen Body machine.
                                    if (entityStateMachine.customName == "Body") entityStateMachine.SetNextState(new TimeGearFrozenState { duration = 1f });
                                    else entityStateMachine.SetNextStateToMain();
                                }
                                
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same team loop as TryFreeze, but it passes the unfreeze flag. Only bodies inside the
        /// radius at expiry get the short stun.
        /// </summary>
        private void TryUnfreeze()
        {
            if (!NetworkServer.active) return;
            for (TeamIndex teamIndex = TeamIndex.Neutral; teamIndex < TeamIndex.Count; teamIndex += 1)
            {
                if (!(teamIndex == this.teamIndex))
                {
                    FreezeTeam(TeamComponent.GetTeamMembers(teamIndex), true);
                }
            }
        }
    }
}
