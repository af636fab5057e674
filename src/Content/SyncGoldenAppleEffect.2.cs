/*
 * A network message that replays the golden apple proc visuals on a character. The sender packs a
 * network id and a GameObject. Each receiver looks the object up by id, plays a sound, adds two
 * timed overlays to its model and spawns the proc effect at its core position.
 */
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SolreFen.Content
{
    class SyncGoldenAppleEffect : INetMessage, ISerializableObject
    {
        private NetworkInstanceId netId;
        private GameObject target;
        /// <summary>
        /// The empty constructor lets the networking layer create an instance before Deserialize
        /// fills its fields.
        /// </summary>
        public SyncGoldenAppleEffect()
        {
        }

        public SyncGoldenAppleEffect(NetworkInstanceId netId, GameObject target)
        {
            this.netId = netId;
            this.target = target;
        }

        /// <summary>
        /// Reads fields in the same order that Serialize writes them; changing one order without
        /// the other breaks the message.
        /// </summary>
        public void Deserialize(NetworkReader reader)
        {
            netId = reader.ReadNetworkId();
            target = reader.ReadGameObject();
        }

        public void OnReceived()
        {
            // Only netId is used to find the object, and the method returns early if no object
            // matches.
            var gameObject = Util.FindNetworkObject(netId);
            if (!gameObject) return;
            Util.PlaySound("sfx_rob_golden_apple_proc", gameObject.gameObject);
            var component = gameObject.GetComponent<ModelLocator>();
            if ((bool)component && (bool)component.modelTransform)
            {
                // The first overlay lasts 1 second, and its alpha eases from 5 down to 0.
                var temporaryOverlayInstance = TemporaryOverlayManager.AddOverlay(component.modelTransform.gameObject);
                temporaryOverlayInstance.duration = 1f;
                temporaryOverlayInstance.destroyComponentOnEnd = true;
                temporaryOverlayInstance.originalMaterial = GoldenApple.procOverlay;
                temporaryOverlayInstance.inspectorCharacterModel = component.modelTransform.GetComponent<CharacterModel>();
                temporaryOverlayInstance.alphaCurve = AnimationCurve.EaseInOut(0f, 5f, 1f, 0f);
                temporaryOverlayInstance.animateShaderAlpha = true;
                // The second overlay lasts 5 seconds, with alpha held at 1 throughout.
                var procOverlay = TemporaryOverlayManager.AddOverlay(component.modelTransform.gameObject);
                procOverlay.duration = 5f;
                procOverlay.destroyComponentOnEnd = true;
                procOverlay.originalMaterial = GoldenApple.procOverlayMinor;
                procOverlay.inspectorCharacterModel = component.modelTransform.GetComponent<CharacterModel>();
                procOverlay.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 1f);
                procOverlay.animateShaderAlpha = true;
                // The effect is placed at the body's core position, then parented to
                // modelBaseTransform so that it moves with the model.
                var effect = Object.Instantiate(GoldenApple.procEffect);
                effect.transform.rotation = Quaternion.identity;
                effect.transform.localScale = Vector3.one;
                effect.transform.position = gameObject.GetComponent<CharacterBody>().corePosition;
                effect.transform.SetParent(component.modelBaseTransform);
            }
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(netId);
            writer.Write(target);
        }
    }
}
