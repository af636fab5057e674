/*
 * Runs the companion's roar as a five-second entity state. Entering plays a headbutt sound and
 * animation, FixedUpdate fires Roar once when the state is 0.33 s old, and the authority returns
 * to the main state when the duration ends. Roar parents a visual effect to the head and, on the
 * authority, fires two blasts around the body. The effect instance is destroyed when the state
 * exits.
 */
using EntityStates;
using EntityStates.BeetleMonster;
using RoR2;
using UnityEngine;
using SolreFen.Modules;

namespace SolreFen.Content
{
    public class ChipMegaRoar : BaseState
    {
        /// <summary>
        /// Also used as the animation's playback-rate duration, so the headbutt clip is stretched
        /// over the whole state.
        /// </summary>
        public float duration = 5f;

        /// <summary>
        /// Ensures the roar fires only once. A state that exits before 0.33 s never roars.
        /// </summary>
        private bool hasRoared = false;

        private GameObject roarEffectInstance;

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlayAttackSpeedSound(HeadbuttState.attackSoundString, base.gameObject, 0.5f);
            base.PlayCrossfade("Body", "Headbutt", "Headbutt.playbackRate", this.duration, 0.1f);
        }

        public override void OnExit()
        {
            base.OnExit();
            // Removes the effect when the state ends, so the visual never outlives the roar state.
            if(roarEffectInstance) EntityState.Destroy(this.roarEffectInstance);
        }


        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if(base.fixedAge >= 0.33f && !hasRoared)
            {
                hasRoared = true;
                Roar();
            }
            if (base.fixedAge >= duration && base.isAuthority)
            {
                this.outer.SetNextStateToMain();
            }
        }

        private void Roar()
        {
            Util.PlaySound("sfx_chip_roar", base.gameObject);
            // Instantiated locally on each machine running the state, with no network spawn. It is
            // parented so that it follows the Head child, or the body's root if there is no Head
            // child.
            roarEffectInstance = GameObject.Instantiate(FriendScarf.roarEffectPrefab);
            Transform effectParent = base.gameObject.transform;
            if (base.FindModelChild("Head")) effectParent = base.FindModelChild("Head");
            roarEffectInstance.transform.parent = effectParent;
            roarEffectInstance.transform.localPosition = Vector3.zero;
            roarEffectInstance.transform.localRotation = Quaternion.identity;
            if (base.characterBody && base.isAuthority)
            {
                // First blast reaches every enemy within 300 units, ignoring line of sight. It
                // deals 1 damage with no force and no procs.
                BlastAttack ba = new BlastAttack();
                ba.radius = 300f;
                ba.procCoefficient = 0f;
                ba.position = base.characterBody.corePosition;
                ba.attacker = base.gameObject;
                ba.crit = false;
                ba.baseDamage = 1f;
                ba.falloffModel = BlastAttack.FalloffModel.None;
                ba.baseForce = 0f;
                ba.bonusForce = Vector3.zero;
                // Using the roarer's own team lets the blast's team filtering apply to its allies.
                ba.teamIndex = TeamComponent.GetObjectTeam(ba.attacker);
                ba.damageType = DamageTypeCombo.GenericPrimary;
                ba.attackerFiltering = AttackerFiltering.NeverHitSelf;
                ba.losType = BlastAttack.LoSType.None;
                ba.Fire();
                // Second blast covers a tighter 50-unit radius and adds a 2000 force push and a
                // one-second stun.
                ba = new BlastAttack();
                ba.radius = 50f;
                ba.procCoefficient = 0f;
                ba.position = base.characterBody.corePosition;
                ba.attacker = base.gameObject;
                ba.crit = false;
                ba.baseDamage = 1f;
                ba.falloffModel = BlastAttack.FalloffModel.None;
                ba.baseForce = 2000f;
                ba.bonusForce = Vector3.zero;
                ba.teamIndex = TeamComponent.GetObjectTeam(ba.attacker);
                ba.damageType = DamageType.Stun1s;
                ba.attackerFiltering = AttackerFiltering.NeverHitSelf;
                ba.losType = BlastAttack.LoSType.None;
                ba.Fire();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only interrupts of Frozen priority or higher can end the roar early.
            return InterruptPriority.Frozen;
        }
    }
}
