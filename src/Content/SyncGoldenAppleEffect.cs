/*
 * Sends a golden apple proc to every peer as a network message and replays its feedback there: a
 * sound, two material overlays on the character model and a spawned effect. Serialize and
 * Deserialize move the body's network id and a GameObject in the same order. OnReceived then looks
 * up the body by that id and builds everything from GoldenApple's static assets.
 */
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine.Networking;
using UnityEngine;

namespace SolreFen.Content {
    internal class SyncGoldenAppleEffect : INetMessage, ISerializableObject {
        NetworkInstanceId netId;
        GameObject target;

        /// <summary>
        /// An empty message is needed so the receiving side can create one and fill it through
        /// Deserialize.
        /// </summary>
        public SyncGoldenAppleEffect() {}

        public SyncGoldenAppleEffect(NetworkInstanceId netId, GameObject target) {
            this.netId = netId;
            this.target = target;
        }

        /// <summary>
        /// The read order must match Serialize, network id first and then the GameObject, or the
        /// stream is misread.
        /// </summary>
        public void Deserialize(NetworkReader reader) {
            netId = reader.ReadNetworkId();
            target = reader.ReadGameObject();
        }

        public void OnReceived() {
            GameObject body = Util.FindNetworkObject(netId);
            // If no object on this peer has the id, nothing plays, not even the sound.
            if(!body) return;
            Util.PlaySound("sfx_rob_golden_apple_proc", body.gameObject);
            ModelLocator modelLocator = body.GetComponent<ModelLocator>();
            // The sound has already played, so a body without a model transform gets only the
            // sound and no overlays or effect.
            if (modelLocator && modelLocator.modelTransform) {
                TemporaryOverlayInstance overlay = TemporaryOverlayManager.AddOverlay(modelLocator.modelTransform.gameObject);
                overlay.duration = 1f;
                overlay.destroyComponentOnEnd = true;
                overlay.originalMaterial = GoldenApple.procOverlay;
                overlay.inspectorCharacterModel = modelLocator.modelTransform.GetComponent<CharacterModel>();
                // Alpha eases from 5 down to 0 over the 1 second duration, which gives a short,
                // strong flash.
                overlay.alphaCurve = AnimationCurve.EaseInOut(0f, 5f, 1f, 0f);
                overlay.animateShaderAlpha = true;

                TemporaryOverlayInstance minorOverlay = TemporaryOverlayManager.AddOverlay(modelLocator.modelTransform.gameObject);
                minorOverlay.duration = 5f;
                minorOverlay.destroyComponentOnEnd = true;
                minorOverlay.originalMaterial = GoldenApple.procOverlayMinor;
                minorOverlay.inspectorCharacterModel = modelLocator.modelTransform.GetComponent<CharacterModel>();
                // Start and end alpha are both 1, so this weaker overlay stays steady for its full
                // 5 seconds.
                minorOverlay.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 1f);
                minorOverlay.animateShaderAlpha = true;

                var effect = GameObject.Instantiate(GoldenApple.procEffect);
                effect.transform.rotation = Quaternion.identity;
                effect.transform.localScale = Vector3.one;
                effect.transform.position = body.GetComponent<CharacterBody>().corePosition;
                // The effect is placed at the body's core position first and then parented to the
                // model base, which keeps that world position and makes the effect follow the
                // character afterwards.
                effect.transform.SetParent(modelLocator.modelBaseTransform);
            }
        }

        public void Serialize(NetworkWriter writer) {
            writer.Write(netId);
            writer.Write(target);
        }
    }
}
