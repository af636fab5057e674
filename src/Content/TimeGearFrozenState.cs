/*
 * Holds a character in place for a set time. On entry it records the position, freezes the model's
 * animator and puts a glass overlay on the model. Every physics step snaps the body back and
 * zeroes its velocity. Once fixedAge reaches duration, the authority moves on to a half-second
 * StunState. OnExit removes the overlay and restarts the animator, so any way of leaving the state
 * restores the model.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace SolreFen.Content
{
    public class TimeGearFrozenState : BaseState
    {
        /// <summary>
        /// Seconds to stay frozen, compared against fixedAge; set it before the state is entered to
        /// change the hold.
        /// </summary>
        public float duration = 1f;
        private Animator animator;
        private Vector3 storedPosition;
        private TemporaryOverlayInstance overlay;

        public override void OnEnter()
        {
            base.OnEnter();
            animator = GetModelAnimator();
            storedPosition = transform.position;
            ModelLocator modelLocator = GetComponent<ModelLocator>();

            if (modelLocator)
            {
                Transform modelTransform = modelLocator.modelTransform;
                if (modelTransform)
                {
                    overlay = TemporaryOverlayManager.AddOverlay(modelTransform.gameObject);
                    // 99 seconds is longer than the hold, so the overlay is normally removed by
                    // OnExit; destroyComponentOnEnd only cleans up if it does run out.
                    overlay.duration = 99f;
                    overlay.destroyComponentOnEnd = true;
                    overlay.originalMaterial = Addressables.LoadAssetAsync<Material>("RoR2/Base/artifactworld/matArtifactGlassOverlay.mat").WaitForCompletion();
                    overlay.inspectorCharacterModel = modelTransform.GetComponent<CharacterModel>();
                    // EaseInOut from (0,1) to (1,1) stays flat at 1, so the overlay is fully
                    // opaque for its whole life.
                    overlay.alphaCurve = AnimationCurve.EaseInOut(0, 1, 1, 1);
                    overlay.animateShaderAlpha = true;
                }
            }

            if (animator) animator.speed = 0;

        }

        public override void OnExit()
        {
            if (overlay != null) overlay.Destroy();
            if (animator) animator.speed = 1;
            base.OnExit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The position is rewritten every step, not just the velocity zeroed, so any movement
            // made during the step is undone.
            transform.position = storedPosition;
            if (characterMotor) characterMotor.velocity = Vector3.zero;

            if (fixedAge >= duration)
            {
                // Only the authority calls SetNextState; on other instances the state keeps
                // pinning the body until the change reaches them.
                if (isAuthority)
                {
                    outer.SetNextState(new StunState { duration = 0.5f });
                }
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Death priority means only interrupts at Death level can end the freeze early.
            return InterruptPriority.Death;
        }
    }
}
