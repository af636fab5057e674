// Stand-in for the game's entity states: a state machine runs one state at a time (OnEnter,
// FixedUpdate, OnExit), takes a next state, and lets an interrupting state in by priority.
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge, age;
        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        public CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        public HealthComponent healthComponent => outer.GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        public InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        public ModelLocator modelLocator => outer.GetComponent<ModelLocator>();
        public TeamComponent teamComponent => outer.GetComponent<TeamComponent>();
        /// <summary>
        /// Always true in this stub. In the game it is true only where this object's network
        /// authority lies, so code behind this check runs here for every body, whoever owns it.
        /// </summary>
        public bool isAuthority => true;
        protected T GetComponent<T>() => outer.GetComponent<T>();
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        protected Animator GetModelAnimator() { var m = GetModelTransform(); return m ? m.GetComponent<Animator>() : null; }
        protected ChildLocator GetModelChildLocator() { var m = GetModelTransform(); return m ? m.GetComponent<ChildLocator>() : null; }
        protected Transform FindModelChild(string childName) { var c = GetModelChildLocator(); return c ? c.FindChild(childName) : null; }
        /// <summary>
        /// Both overloads only call Animator.Play with the state name and play nothing when there
        /// is no Animator. The layer, the playback-rate parameter and both durations are ignored,
        /// whereas the game crossfades into the state on the named layer over the crossfade time.
        /// </summary>
        protected void PlayCrossfade(string layer, string state, string playbackRateParam, float duration, float crossfadeDuration) => GetModelAnimator()?.Play(state);
        protected void PlayCrossfade(string layer, string state, float crossfadeDuration) => GetModelAnimator()?.Play(state);
        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
        public override string ToString() => GetType().Name;
    }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f, damageStat, critStat, moveSpeedStat;
        public override void OnEnter()
        {
            var b = characterBody;
            if (b) { attackSpeedStat = b.attackSpeed; damageStat = b.damage; critStat = b.crit; moveSpeedStat = b.moveSpeed; }
        }
        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
    }

    public class GenericCharacterMain : BaseCharacterMain { }
    public class BaseCharacterMain : BaseState
    {
        /// <summary>Whether the body stood on the ground at the end of the last step.</summary>
        public bool wasGrounded = true;
        public bool hasCharacterMotor => characterMotor;
        public bool isGrounded => characterMotor && characterMotor.isGrounded;
        public override void FixedUpdate()
        {
            On.EntityStates.BaseCharacterMain.orig_FixedUpdate orig = s => s.BaseFixedUpdate();
            foreach (var h in On.EntityStates.BaseCharacterMain.fixedUpdate) { var inner = orig; orig = s => h(inner, s); }
            orig(this);
        }
        void BaseFixedUpdate() { base.FixedUpdate(); wasGrounded = isGrounded; }
    }

    public class StunState : BaseState
    {
        public float duration = 1f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }

    public class SerializableEntityStateType
    {
        public Type stateType;
        public SerializableEntityStateType(Type t) => stateType = t;
    }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";
        public EntityStates.SerializableEntityStateType initialStateType, mainStateType = new(typeof(EntityStates.GenericCharacterMain));
        public EntityStates.EntityState state { get; private set; }
        EntityStates.EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject g, string name) =>
            g ? g.GetComponents<EntityStateMachine>().FirstOrDefault(e => e.customName == name) : null;

        void Start()
        {
            if (state == null) SetState(Activator.CreateInstance((initialStateType ?? mainStateType).stateType) as EntityStates.EntityState);
        }

        void FixedUpdate()
        {
            if (nextState != null) { var n = nextState; nextState = null; SetState(n); }
            state?.FixedUpdate();
        }

        void Update() => state?.Update();

        public void SetState(EntityStates.EntityState newState)
        {
            state?.OnExit();
            state = newState;
            newState.outer = this;
            World.log($"{name}: {customName} state {newState}");
            newState.OnEnter();
        }
        public void SetNextState(EntityStates.EntityState newState) => nextState = newState;
        public void SetNextStateToMain() => SetNextState((EntityStates.EntityState)Activator.CreateInstance(mainStateType.stateType));

        /// <summary>The new state comes in when its priority is at least what the current state asks.</summary>
        public bool SetInterruptState(EntityStates.EntityState newState, EntityStates.InterruptPriority priority)
        {
            if (state != null && state.GetMinimumInterruptPriority() > priority) return false;
            SetNextState(newState);
            return true;
        }
    }
}
