using R2API;
using RoR2;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace SolreFen.Modules
{
    /// <summary>
    /// The plugin's own asset bundle, and the helpers that register what the items build from it.
    /// </summary>
    internal static class RobAssets
    {
        internal static AssetBundle mainAssetBundle;

        // Recipes queued by Helpers.NewCraftableDef; ContentPacks puts them into the pack.
        internal static List<CraftableDef> craftableDefs = new List<CraftableDef>();

        // The bundle ships beside the plugin's assembly.
        internal static void PopulateAssets()
        {
            if (mainAssetBundle == null)
            {
                mainAssetBundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Plugin.instance.Info.Location), "Assets", "solrefen.assetbundle.json"));
            }
        }

        /// <summary>
        /// Puts every material of the object's renderers on the game's standard shader, with the
        /// given emission strength.
        /// </summary>
        internal static void ConvertAllRenderersToHopooShader(GameObject objectToConvert, float emission = 1f)
        {
            Shader standardShader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
            foreach (Renderer renderer in objectToConvert.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material)
                    {
                        material.shader = standardShader;
                        material.SetFloat("_EmPower", emission);
                    }
                }
            }
        }

        /// <summary>
        /// Registers the prefab as an effect; a sound name plays whenever the effect is spawned.
        /// </summary>
        internal static void AddNewEffectDef(GameObject effectPrefab, string soundName = "")
        {
            EffectComponent effectComponent = effectPrefab.GetComponent<EffectComponent>();
            if (effectComponent && !string.IsNullOrEmpty(soundName)) effectComponent.soundName = soundName;
            ContentAddition.AddEffect(effectPrefab);
        }

        internal static NetworkSoundEventDef CreateNetworkSoundEventDef(string eventName)
        {
            NetworkSoundEventDef networkSoundEventDef = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            networkSoundEventDef.eventName = eventName;
            ContentAddition.AddNetworkSoundEventDef(networkSoundEventDef);
            return networkSoundEventDef;
        }
    }

    internal static class Utils
    {
        /// <summary>
        /// The renderer infos of every renderer on the object, each with its current material.
        /// </summary>
        internal static CharacterModel.RendererInfo[] ItemDisplaySetup(GameObject obj, bool ignoreOverlays = false)
        {
            List<CharacterModel.RendererInfo> rendererInfos = new List<CharacterModel.RendererInfo>();
            foreach (Renderer renderer in obj.GetComponentsInChildren<Renderer>(true))
            {
                rendererInfos.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = renderer.sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = ignoreOverlays
                });
            }
            return rendererInfos.ToArray();
        }
    }
}
