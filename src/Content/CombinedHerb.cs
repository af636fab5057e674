/*
 * Registers a hidden, untiered herb item that has an icon but no world or display model. It also
 * prepares a combination effect whose canvas turns every frame to stay aligned with the camera
 * view.
 */
using UnityEngine;
using R2API;
using BepInEx.Configuration;
using RoR2;
using SolreFen.Modules;

namespace SolreFen.Content
{
    public class CombinedHerb : ItemBase<CombinedHerb>
    {
        public static GameObject ItemBodyModelPrefab;

        public static GameObject combineEffect;
        #region Item Data
        public override string ItemName => "Combined Herb";
        public override string ItemInternalName => "CombinedHerb";
        public override string ItemLangTokenName => "HERB_COMBINED";
        public override string ItemPickupDesc => "";

        public override string ItemFullDescription => "";

        public override string ItemLore => "";

        public override ItemTier Tier => ItemTier.NoTier;

        public override string CorruptsItem => "";

        public override GameObject ItemModel => null;
        public override Sprite ItemIcon => RobAssets.mainAssetBundle.LoadAsset<Sprite>("texCombinedHerbIcon");
        #endregion
        public override void Init(ConfigFile config)
        {
            // BillboardUI goes onto the loaded bundle asset itself, so every copy spawned from
            // combineEffect carries it. The child path Model/Canvas must exist, or Find returns
            // null and the next line throws.
            combineEffect = RobAssets.mainAssetBundle.LoadAsset<GameObject>("HerbCombination");
            combineEffect.transform.Find("Model/Canvas").gameObject.AddComponent<BillboardUI>();
            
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

        }
    }

    public class BillboardUI : MonoBehaviour
    {

        /// <summary>
        /// Sets the forward axis to the camera's back direction and the up axis to the camera's up.
        /// The label therefore matches the view orientation rather than aiming at the camera
        /// position. Nothing happens when there is no main camera.
        /// </summary>
        void Update()
        {
            if (Camera.main)
                transform.LookAt(transform.position + Camera.main.transform.rotation * Vector3.back,
                    Camera.main.transform.rotation * Vector3.up);
        }
    }
}
