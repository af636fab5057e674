/*
 * A timed freeze state for a character: on entry it records the body's position, puts a glass
 * overlay on the model and stops its animator. Each fixed update then snaps the body back to that
 * position and zeroes motor velocity. Once the duration passes, the authority hands off to a
 * half-second stun, and exit removes the overlay and restarts animation.
 */
using EntityStates;
using UnityEngine;
using RoR2;

namespace SolreFen.Content
{
    public class TimeGearFrozenState : BaseState
    {
        /// <summary>
        /// Seconds frozen before the stun follows; set it on the instance before it is entered.
        /// </summary>
        public float duration = 1f;
        private Animator animator;
        private Vector3 storedPosition; // To keep the character frozen in place
        private RoR2.TemporaryOverlayInstance overlay;

        public override void OnEnter()
        {
            base.OnEnter();
            this.animator = GetModelAnimator();
            this.storedPosition = transform.position;

            // Apply the "Prism" visual effect
            var modelLocator = GetComponent<RoR2.ModelLocator>();
            if (modelLocator)
            {
                Transform modelTransform = modelLocator.modelTransform;
                if (modelTransform)
                {
                    // Use the game's Temporary Overlay system
                    this.overlay = RoR2.TemporaryOverlayManager.AddOverlay(modelTransform.gameObject);
                    // Kept far longer than the default one-second freeze, so the Destroy call in
                    // OnExit ends it, not its own timer.
                    this.overlay.duration = 99f;
                    this.overlay.destroyComponentOnEnd = true;
                    
                    // The 'Prism' (Glass) overlay material
                    this.overlay.originalMaterial = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Material>("RoR2/Base/artifactworld/matArtifactGlassOverlay.mat").WaitForCompletion();
                    
                    this.overlay.inspectorCharacterModel = modelTransform.GetComponent<RoR2.CharacterModel>();
                    // Alpha stays at 1 from start to end, so the glass shows at full strength with
                    // no fade.
                    this.overlay.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 1f);
                    this.overlay.animateShaderAlpha = true;
                }
            }

            // Completely stop animations
            if (this.animator) this.animator.speed = 0f;
        }

        public override void OnExit()
        {
            if (this.overlay != null) this.overlay.Destroy();
            // Resets speed to 1 rather than to a saved value.
            if (this.animator) this.animator.speed = 1f;
            base.OnExit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            
            // Hard lock position: snaps the character back to the stored position every fixed update
            // This stops even innate movement/knockback while frozen
            transform.position = this.storedPosition;
            // Zeroing velocity as well stops the motor from building speed that would push the
            // body off the stored spot.
            if (this.characterMotor) this.characterMotor.velocity = Vector3.zero;

            if (base.fixedAge >= this.duration)
            {
                // Only the authority changes state. With duration 1, the stun begins at fixedAge
                // 1.0.
                if (base.isAuthority)
                {
                    this.outer.SetNextState(new EntityStates.StunState
                    {
                        duration = 0.5f
                    });
                }
            }
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
        {
            // Only interrupts at Frozen priority or higher can replace this state.
            return EntityStates.InterruptPriority.Frozen;
        }
    }
}
