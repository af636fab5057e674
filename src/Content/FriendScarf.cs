/*
 * Registers an ally-summoning item in Risk of Rain 2 and builds the ally it uses. It clones the
 * stock Beetle body and master, makes the body far tougher, attaches a roar visual with a local
 * blur, and wraps the master in a spawn card. A server-side inventory hook attaches
 * `FriendScarfBodyBehavior` to any body holding the item, with the current stack count.
 * `FriendHandler` rides on the cloned body. It counts down to a roar, scales the model from a
 * captured base size, and hands out optional ally items that another mod defines. `Init` must
 * build the body before the master and the master before the spawn card, because each step reads
 * the static prefab the previous one stored.
 */
using BepInEx.Configuration;
using R2API;
using R2API.Networking;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering.PostProcessing;
using SolreFen.Modules;
using RoR2.Orbs;
using UnityEngine.Networking;

namespace SolreFen.Content
{
    /// <summary>
    /// Singleton item definition, reached elsewhere through `ItemBase`'s `instance`. Besides the
    /// item's text, model, icon and tier, it creates the static ally prefabs, spawn card, roar
    /// effect and display rules that the rest of the item relies on.
    /// </summary>
    public class FriendScarf : ItemBase<FriendScarf>
    {
        public override string ItemName => "Explorer's Scarf";

        public override string ItemInternalName => "ExplorersScarf";

        /// <summary>
        /// Token stem that `ItemBase` turns into the language keys `CreateLang` writes, so renaming
        /// it changes every generated key.
        /// </summary>
        public override string ItemLangTokenName => "FRIEND_SCARF";

        public override string ItemPickupDesc => "Call in a friend to adventure with you!";

        public override string ItemFullDescription => "Summon an ally <style=cIsDamage>Beetle</style> with <style=cIsUtility>extreme durability</style> to occasionally <style=cIsDamage>roar</style> and soak up aggro for you. Stacks increase <style=cIsDamage>size</style> by <style=cIsUtility>20%</style>.";

        public override string ItemLore => "";

        public override ItemTier Tier => ItemTier.Tier1;

        public override string CorruptsItem => "";

        /// <summary>
        /// Expression-bodied, so every read calls `LoadAsset` on the bundle again rather than
        /// returning a cached object.
        /// </summary>
        public override GameObject ItemModel => RobAssets.mainAssetBundle.LoadAsset<GameObject>("mdlFriendScarfPickup");
        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texFriendScarfIcon");
        /// <summary>
        /// Yellow scarf used for survivor displays. It is assigned inside `CreateItemDisplayRules`
        /// and stays null until that has run.
        /// </summary>
        public static GameObject ItemBodyModelPrefab;
        
        /// <summary>
        /// Networked clone of `BeetleBody` with boosted stats and a `FriendHandler`. `CreateMaster`
        /// reads it, so `CreateBody` must run first.
        /// </summary>
        public static GameObject friendBodyPrefab;
        /// <summary>
        /// Clone of `BeetleMaster` whose `bodyPrefab` points at `friendBodyPrefab`.
        /// `CreateSpawnCard` reads it as the card's prefab.
        /// </summary>
        public static GameObject friendMasterPrefab;

        /// <summary>
        /// This is the bundle asset itself, not a clone, so the material and component changes in
        /// `CreateBody` alter the shared loaded asset.
        /// </summary>
        public static GameObject roarEffectPrefab;

        /// <summary>
        /// Spawn card for the ally, built once in `Init` and kept in a static field so any code can
        /// spawn the ally from it.
        /// </summary>
        public static CharacterSpawnCard friendSpawnCard;

        public override void Init(ConfigFile config)
        {
            // The `SyncChip` message type must be registered with R2API networking before any
            // instance of it is sent or received.
            NetworkingAPI.RegisterMessageType<SyncChip>();
            CreateConfig(config);
            CreateLang();
            CreateBody();
            CreateMaster();
            CreateSpawnCard();
            CreateItem();
            Hooks();
            // Registers `ChipMegaRoar` as an entity state so the state machines driven by
            // `FriendHandler.TryRoar` can enter it.
            ContentAddition.AddEntityState<ChipMegaRoar>(out _);
        }
        /// <summary>
        /// Each call passes item definitions loaded synchronously with `WaitForCompletion`, plus a
        /// trailing integer. The first two calls place this item's def in different argument slots
        /// from the rest.
        /// </summary>
        protected override void CreateCraftableDef()
        {
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/RoboBallBuddy/RoboBallBuddy.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC3/Items/PhysicsProjectile/PhysicsProjectile.asset").WaitForCompletion(), 1);
            Helpers.NewCraftableDef(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/BeetleGland/BeetleGland.asset").WaitForCompletion(), Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC3/Items/PhysicsProjectile/PhysicsProjectile.asset").WaitForCompletion(), ItemDef, 5);

            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/FlatHealth/FlatHealth.asset").WaitForCompletion(), ItemDef, 2);
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Mushroom/Mushroom.asset").WaitForCompletion(), ItemDef, 2);
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/HealWhileSafe/HealWhileSafe.asset").WaitForCompletion(), ItemDef, 2);
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC1/HealingPotion/HealingPotion.asset").WaitForCompletion(), ItemDef, 2);
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC1/HealingPotion/HealingPotionConsumed.asset").WaitForCompletion(), ItemDef, 1);

            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Squid/Squid.asset").WaitForCompletion(), ItemDef, 2);
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Plant/Plant.asset").WaitForCompletion(), ItemDef, 4);
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/TPHealingNova/TPHealingNova.asset").WaitForCompletion(), ItemDef, 2);
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/HealWhileSafe/HealWhileSafe.asset").WaitForCompletion(), ItemDef, 2);
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC1/HealingPotion/HealingPotion.asset").WaitForCompletion(), ItemDef, 2);
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC1/HealingPotion/HealingPotionConsumed.asset").WaitForCompletion(), ItemDef, 2);
            Helpers.NewCraftableDef(ItemDef, Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/Mushroom/Mushroom.asset").WaitForCompletion(), ItemDef, 2);
        }
        private void CreateConfig(ConfigFile config)
        {
        }
        private void CreateBody()
        {
            // The third argument marks the clone for network registration, which lets the
            // server-spawned ally exist on clients.
            friendBodyPrefab = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleBody.prefab").WaitForCompletion(), "RobFriendBody", true);

            CharacterBody body = friendBodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = "Chip";
            body.portraitIcon = RobAssets.mainAssetBundle.LoadAsset<Texture>("texChipIcon");
            // Health is multiplied rather than set, so it scales with the Beetle's own base and
            // per-level values: ten times each.
            body.baseMaxHealth *= 10;
            body.levelMaxHealth *= 10;
            // Under the game's armor formula, 500 armor cuts incoming damage by 500/(100+500),
            // about 83%, before the regen of 10 per second is counted.
            body.baseArmor = 500;
            body.baseRegen = 10;

            // Added to the prefab, so every spawned ally body carries its own handler from `Awake`
            // onward.
            friendBodyPrefab.AddComponent<FriendHandler>();
            ContentAddition.AddBody(friendBodyPrefab);

            roarEffectPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("ChipRoar");
            // The child objects `Nova`, `Distortion` and `PP` must exist in the `ChipRoar` asset,
            // or `Find` returns null and the next call throws.
            roarEffectPrefab.transform.Find("Nova").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matAreaIndicatorRim.mat").WaitForCompletion();
            roarEffectPrefab.transform.Find("Distortion").GetComponent<ParticleSystemRenderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matDistortion.mat").WaitForCompletion();
            var ppObject = roarEffectPrefab.transform.Find("PP").gameObject;
            ppObject.layer = 20;
            // The volume is local (`isGlobal` false), so the `SphereCollider` added below defines
            // where it applies. Its 120 radius matches `blendDistance`, so the blur fades out over
            // the same 120 units from the sphere's edge.
            var ppVolume = ppObject.AddComponent<PostProcessVolume>();
            ppVolume.sharedProfile = Addressables.LoadAssetAsync<PostProcessProfile>("RoR2/GlobalContent/ppLocalBlur.asset").WaitForCompletion();
            ppVolume.blendDistance = 120;
            ppVolume.priority = 6;
            ppVolume.weight = 1;
            ppVolume.isGlobal = false;
            var ppDuration = ppObject.AddComponent<PostProcessDuration>();
            ppDuration.ppVolume = ppVolume;
            // Borrows the weight curve from the Imp Boss blink effect. Over its 5-second
            // `maxDuration` that curve drives the blur's weight, and then the object is destroyed.
            ppDuration.ppWeightCurve = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ImpBoss/ImpBossBlink.prefab").WaitForCompletion().GetComponentInChildren<PostProcessDuration>().ppWeightCurve;
            ppDuration.maxDuration = 5;
            ppDuration.destroyOnEnd = true;
            var coll = ppObject.AddComponent<SphereCollider>();
            coll.contactOffset = 0.01f;
            // The collider is a trigger so it only bounds the post-process volume and never blocks
            // physics.
            coll.isTrigger = true;
            coll.radius = 120;
        }
        private void CreateMaster()
        {
            friendMasterPrefab = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab").WaitForCompletion(), "RobFriendMaster", true);

            CharacterMaster master = friendMasterPrefab.GetComponent<CharacterMaster>();
            // Without this the clone would still spawn the stock Beetle body, not the tougher
            // `RobFriendBody`.
            master.bodyPrefab = friendBodyPrefab;

            ContentAddition.AddMaster(friendMasterPrefab);
        }
        private void CreateSpawnCard()
        {
            friendSpawnCard = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            friendSpawnCard.name = "cscBeetleFriend";
            friendSpawnCard.prefab = friendMasterPrefab;
            friendSpawnCard.sendOverNetwork = true;
            friendSpawnCard.hullSize = HullClassification.Human;
            friendSpawnCard.nodeGraphType = RoR2.Navigation.MapNodeGroup.GraphType.Ground;
            friendSpawnCard.requiredFlags = RoR2.Navigation.NodeFlags.None;
            // Rejects nodes flagged as teleporter-suitable when the director places the ally on
            // the ground node graph.
            friendSpawnCard.forbiddenFlags = RoR2.Navigation.NodeFlags.TeleporterOK;
            // A credit cost of zero, together with `noElites` and `forbiddenAsBoss`, keeps the
            // director from making the ally elite or a boss.
            friendSpawnCard.directorCreditCost = 0;
            friendSpawnCard.occupyPosition = false;
            // Copies the stock Beetle spawn card's loadout so the cloned master starts with the
            // same skill setup.
            friendSpawnCard.loadout = Addressables.LoadAssetAsync<CharacterSpawnCard>("RoR2/Base/Beetle/cscBeetle.asset").WaitForCompletion().loadout;
            friendSpawnCard.noElites = true;
            friendSpawnCard.forbiddenAsBoss = true;
        }
        public override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            // The yellow scarf goes on every survivor entry. The blue scarf, prepared just below,
            // is used only for the `mdlBeetle` entry.
            ItemBodyModelPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayScarfYellow");

            // `AddComponent` runs on the bundle asset itself, so calling this method twice would
            // stack two `ItemDisplay` components on each scarf prefab.
            ItemDisplay itemDisplay = ItemBodyModelPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(ItemBodyModelPrefab, false);

            var beetleScarfPrefab = RobAssets.mainAssetBundle.LoadAsset<GameObject>("DisplayScarfBlue");
            itemDisplay = beetleScarfPrefab.AddComponent<ItemDisplay>();
            itemDisplay.rendererInfos = Utils.ItemDisplaySetup(beetleScarfPrefab, false);

            ItemDisplayRuleDict rules = new ItemDisplayRuleDict();
            // Each entry uses a `ParentedPrefab` rule that attaches the scarf to the named child
            // transform of that model, with a fixed local position, rotation and scale.
            rules.Add("mdlCommandoDualies", new ItemDisplayRule[]
            {
                                
                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.01088F, 0.40893F, -0.07944F),
                    localAngles = new Vector3(24.26764F, 48.27858F, 18.71767F),
                    localScale = new Vector3(1.05264F, 1.05264F, 1.05264F)
                }
            });
            rules.Add("mdlHuntress", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.05215F, 0.27889F, -0.04779F),
                    localAngles = new Vector3(9.72317F, 0.08314F, 7.73664F),
                    localScale = new Vector3(0.7724F, 0.7724F, 0.7724F)
                }
            });
            rules.Add("mdlToolbot", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "CalfR",
                    localPos = new Vector3(-0.12617F, 3.04214F, -0.70759F),
                    localAngles = new Vector3(316.7378F, 81.10331F, 264.3281F),
                    localScale = new Vector3(3.45884F, 3.45884F, 3.45884F)
                }
            });
            rules.Add("mdlEngi", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    // This is the one non-uniform scale here: 1.418 wide, 1.044 tall and 1.405
                    // deep.
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.00015F, 0.47753F, -0.11987F),
                    localAngles = new Vector3(21.79238F, 41.25515F, 16.16616F),
                    localScale = new Vector3(1.41792F, 1.04387F, 1.40468F)
                }
            });
            rules.Add("mdlMage", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.01611F, 0.31019F, -0.05432F),
                    localAngles = new Vector3(23.09627F, 53.65968F, 21.0152F),
                    localScale = new Vector3(0.67123F, 0.67123F, 0.67123F)
                }
            });
            rules.Add("mdlMerc", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.00421F, 0.31278F, -0.05758F),
                    localAngles = new Vector3(23.02818F, 47.16924F, 18.35137F),
                    localScale = new Vector3(0.80933F, 0.80933F, 0.80933F)
                }
            });
            rules.Add("mdlTreebot", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    // Treebot has no `Chest` child in use here, so the scarf hangs off `Eye` with
                    // zero rotation.
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Eye",
                    localPos = new Vector3(0.08716F, 0.61579F, -0.09613F),
                    localAngles = new Vector3(0F, 0F, 0F),
                    localScale = new Vector3(1.3651F, 1.3651F, 1.3651F)
                }
            });
            rules.Add("mdlLoader", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.00072F, 0.3239F, -0.1098F),
                    localAngles = new Vector3(18.12152F, 41.82724F, 15.75141F),
                    localScale = new Vector3(1F,1F,1F)
                }
            });
            rules.Add("mdlCroco", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Neck",
                    localPos = new Vector3(-0.0419F, 1.62811F, 2.00065F),
                    localAngles = new Vector3(34.17698F, 234.9417F, 36.88946F),
                    localScale = new Vector3(18.8066F, 18.8066F, 18.8066F)
                }
            });
            rules.Add("mdlCaptain", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.01592F, 0.38895F, -0.08042F),
                    localAngles = new Vector3(18.15138F, 54.84495F, 17.67838F),
                    localScale = new Vector3(1F, 1F, 1F)
                }
            });
            rules.Add("mdlBandit2", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.02915F, 0.35327F, -0.05734F),
                    localAngles = new Vector3(23.37714F, 28.08413F, 11.36251F),
                    localScale = new Vector3(0.84864F, 0.84864F, 0.84864F)
                }
            });

            // Covers the ally itself, since `friendBodyPrefab` is a Beetle clone. It gets the blue
            // scarf on the `Head` child instead of the yellow one.
            rules.Add("mdlBeetle", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = beetleScarfPrefab,
                    childName = "Head",
                    localPos = new Vector3(0.00318F, -0.34953F, 0.30448F),
                    localAngles = new Vector3(0F, 219.0335F, 0F),
                    localScale = new Vector3(2.73783F, 2.73783F, 2.73783F)
                }
            });

            rules.Add("RobDriverBody", new ItemDisplayRule[]
                        {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.02129F, 0.41283F, -0.11819F),
                    localAngles = new Vector3(23.94937F, 26.23936F, 10.64189F),
                    localScale = new Vector3(1.05382F, 1.05382F, 1.05382F)
                }
            });

            rules.Add("RobRavagerBody", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.09035F, 0.37055F, -0.09273F),
                    localAngles = new Vector3(33.78331F, 23.27454F, 27.64068F),
                    localScale = new Vector3(1.14223F, 1.14223F, 1.14223F)
                }
            });
            rules.Add("RobHunkBody", new ItemDisplayRule[]
                        {

                new ItemDisplayRule
                {
                    // The scale of about 49.6 and the large offsets fit this model's transform
                    // hierarchy. They would not carry over to any other entry.
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "LowerArmL",
                    localPos = new Vector3(-0.87851F, -1.37576F, -7.29232F),
                    localAngles = new Vector3(323.2245F, 322.918F, 227.7609F),
                    localScale = new Vector3(49.62209F, 49.62209F, 49.62209F)
                }
            });
            rules.Add("RobBelmontBody", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.0076F, 0.43871F, -0.07355F),
                    localAngles = new Vector3(35.12255F, 47.54487F, 27.53071F),
                    localScale = new Vector3(1.05382F, 1.05382F, 1.05382F)
                }
            });
            // These values are identical to the `RobBelmontBody` entry above.
            rules.Add("RobDanteBody", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.0076F, 0.43871F, -0.07355F),
                    localAngles = new Vector3(35.12255F, 47.54487F, 27.53071F),
                    localScale = new Vector3(1.05382F, 1.05382F, 1.05382F)
                }
            });
            rules.Add("RocketRacBody", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.017F, 0.2299F, -0.06441F),
                    localAngles = new Vector3(12.37F, 31.74045F, 21.49793F),
                    localScale = new Vector3(1.05382F, 1.05382F, 1.05382F)
                }
            });
            rules.Add("Executioner2Body", new ItemDisplayRule[]
                        {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.03172F, 0.36022F, -0.12491F),
                    localAngles = new Vector3(28.47717F, 32.67157F, 23.59809F),
                    localScale = new Vector3(1F, 1F, 1F)
                }
            });
            rules.Add("NemCommandoBody", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.08235F, 1.58365F, -0.73164F),
                    localAngles = new Vector3(32.0354F, 40.19007F, 18.2012F),
                    localScale = new Vector3(5.21289F, 5.21289F, 5.21289F)
                }
            });
            rules.Add("ChirrBody", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Neck",
                    localPos = new Vector3(0.01007F, 0.03164F, 0.28756F),
                    localAngles = new Vector3(18.69165F, 222.4333F, 15.30656F),
                    localScale = new Vector3(2.4264F, 2.4264F, 2.4264F)
                }
            });
            rules.Add("NemMercBody", new ItemDisplayRule[]
            {

                new ItemDisplayRule
                {
                    ruleType = ItemDisplayRuleType.ParentedPrefab,
                    followerPrefab = ItemBodyModelPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.09453F, 0.29132F, -0.04252F),
                    localAngles = new Vector3(18.49644F, 86.00987F, 18.17988F),
                    localScale = new Vector3(1.07999F, 1.07999F, 1.07999F)
                }
            });
            return rules;

            
        }

        /// <summary>
        /// Registered once from `Init` after the item exists, because the handler reads
        /// `instance.ItemDef`.
        /// </summary>
        public override void Hooks()
        {
            On.RoR2.CharacterBody.OnInventoryChanged += CharacterBody_OnInventoryChanged;
        }
        private static void CharacterBody_OnInventoryChanged(On.RoR2.CharacterBody.orig_OnInventoryChanged orig, CharacterBody self)
        {
            // The original runs first, so the inventory is fully updated before the stack count is
            // read.
            orig(self);
            // Runs only on the server. Clients never attach or remove the behavior themselves.
            if (self && NetworkServer.active)
            {
                // `AddItemBehavior` adds the component when the count is above zero, updates its
                // stack, and removes it once the count drops to zero. For example, losing the last
                // scarf destroys the behavior.
                self.AddItemBehavior<FriendScarfBodyBehavior>(self.inventory.GetItemCount(instance.ItemDef));
            }
        }

    }
    /// <summary>
    /// Lives on every ally body spawned from `friendBodyPrefab`. Each physics tick it applies
    /// `sizeBonus` to the model and counts down to a roar. Shortly after spawn it grants optional
    /// ally items. `sizeBonus` and `stacks` are public and nothing here sets them.
    /// </summary>
    public class FriendHandler : MonoBehaviour
    {
        public float sizeBonus;
        public int stacks;
        /// <summary>
        /// Seconds left until the next roar attempt. It starts at 60 and is reset to 60 only when a
        /// roar state is accepted.
        /// </summary>
        private float roarStopwatch = 60;

        public CharacterBody characterBody;
        private Transform modelTransform;

        /// <summary>
        /// Zero means "not captured yet". `HandleSize` records the model's first seen scale here
        /// and scales from it from then on.
        /// </summary>
        private Vector3 baseSize = Vector3.zero;

        private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            // The model transform is cached once here. If the body has no `ModelLocator`, this
            // line throws.
            modelTransform = GetComponent<ModelLocator>().modelTransform;

            roarStopwatch = 60f;
        }
        private void Start()
        {
            Util.PlaySound("sfx_chip_spawn", gameObject);
            // Defers the item grant by 0.2 seconds instead of running it inside `Start`.
            Invoke(nameof(GiveItems), 0.2f);
        }
        private void GiveItems()
        {
            AttemptAddRiskyModAllyItems(characterBody.inventory);
        }

        private void FixedUpdate()
        {
            // The countdown keeps running even when the body is dead or missing. The size update
            // also runs before the alive check.
            roarStopwatch -= Time.fixedDeltaTime;
            HandleSize();
            if (!characterBody || !characterBody.healthComponent.alive) return;
            // Once the countdown passes zero, `TryRoar` is called every tick until a state machine
            // accepts the roar, so a busy ally roars at the first moment it can be interrupted.
            if (roarStopwatch <= 0f)
            {
                TryRoar();
            }
        }
        private void TryRoar()
        {
            // Only machines named `Body` are asked, so weapon or other state machines on the
            // object are never interrupted.
            foreach (EntityStateMachine entityStateMachine in GetComponents<EntityStateMachine>())
            {
                if (entityStateMachine && entityStateMachine.customName == "Body")
                {
                    // `InterruptPriority.Any` succeeds only if the current state allows
                    // interruption at that level. On success the next roar is 60 seconds away; on
                    // failure the timer stays at or below zero.
                    if (entityStateMachine.SetInterruptState(new ChipMegaRoar(), EntityStates.InterruptPriority.Any)) roarStopwatch = 60f;
                }
            }
        }
        /// <summary>
        /// Each lookup is by catalog name. `FindItemIndex` returns `ItemIndex.None` when no loaded
        /// mod defines that item, so each grant is skipped independently.
        /// </summary>
        private static void AttemptAddRiskyModAllyItems(Inventory inv)
        {
            #region risky mods support
            ItemIndex allyMarkerIndex = ItemCatalog.FindItemIndex("RiskyModAllyMarkerItem");
            if (allyMarkerIndex != ItemIndex.None)
            {
                inv.GiveItem(allyMarkerIndex);
            }

            ItemIndex allyScalingIndex = ItemCatalog.FindItemIndex("RiskyModAllyScalingItem");
            if (allyScalingIndex != ItemIndex.None)
            {
                inv.GiveItem(allyScalingIndex);
            }

            ItemIndex allyRegenIndex = ItemCatalog.FindItemIndex("RiskyModAllyRegenItem");
            if (allyRegenIndex != ItemIndex.None)
            {
                // This item is granted with a count of 40. Every other item here is granted once.
                inv.GiveItem(allyRegenIndex, 40);
            }

            ItemIndex allowVoidDeathIndex = ItemCatalog.FindItemIndex("RiskyModAllyAllowVoidDeathItem");
            if (allowVoidDeathIndex != ItemIndex.None)
            {
                inv.GiveItem(allowVoidDeathIndex);
            }

            ItemIndex allowOverheatDeathIndex = ItemCatalog.FindItemIndex("RiskyModAllyAllowOverheatDeathItem");
            if (allowOverheatDeathIndex != ItemIndex.None)
            {
                inv.GiveItem(allowOverheatDeathIndex);
            }
            #endregion
        }
        private void HandleSize()
        {
            if (modelTransform)
            {
                // Capturing the base scale once keeps the resize from compounding. For example, a
                // base of (1,1,1) with `sizeBonus` 0.4 gives 1.4 on every tick, not 1.4, then
                // 1.96, and so on.
                if (baseSize == Vector3.zero) baseSize = modelTransform.localScale;
                // A `sizeBonus` of 0 leaves the model at its captured base size. Any change to
                // `sizeBonus` takes effect on the next physics tick.
                modelTransform.localScale = baseSize * (1 + sizeBonus);
            }
        }
    }
}
