/*
 * Gives a body holding the scarf item a summoned ally, keeps that ally's size and thorns in step
 * with the holder's stack count, and defines the ally's roar skill state. On the server,
 * FriendScarfBodyBehavior spawns the ally through the director and gives it the scarf and adaptive
 * armor. It summons again on a cooldown once the ally's master is gone. While the ally's body
 * exists, the behavior sends a SyncChip message to clients every half second with the holder's
 * effective stack count. Each receiver turns that count into a size bonus on the ally's
 * FriendHandler, and where the server is active it also resets the ally's thorns to match.
 * ChipMegaRoar plays a headbutt animation, roars once shortly after entering, and fires two blast
 * attacks from the authority peer.
 */
using BepInEx;
using System;
using UnityEngine;
using UnityEngine.Networking;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API;
using RoR2;
using SolreFen.Modules;
using R2API.Utils;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using System.Runtime.CompilerServices;
using RoR2.ConVar;
using System.Linq;
using UnityEngine.AddressableAssets;
using EntityStates;
using EntityStates.BeetleMonster;
using BepInEx.Configuration;
using SolreFen.Modules.Components;
using RoR2.Networking;


namespace SolreFen.Content
{
    /// <summary>
    /// Per-body item behavior. Each holder tracks one ally master and one ally body in its own
    /// fields, so several holders never share an ally.
    /// </summary>
    public class FriendScarfBodyBehavior : CharacterBody.ItemBehavior
    {
        /// <summary>
        /// Raised once from OnDisable with this instance and then cleared, so subscribers are let
        /// go and are not called again on a later disable.
        /// </summary>
        public event Action<FriendScarfBodyBehavior> onDisabled;

        /// <summary>
        /// Assigned only inside the server branch of FixedUpdate, so on clients it stays null and
        /// the ally-tracking branch never runs there. As a Unity object reference it tests false
        /// once the ally's master is destroyed, which sends FixedUpdate back into the summoning
        /// branch.
        /// </summary>
        private GameObject friendMaster;
        /// <summary>
        /// Cached from the master's current body instance. When that body is destroyed, the
        /// reference tests false and is looked up again from the master on the next tick.
        /// </summary>
        private GameObject friendBody;
        private FriendHandler friendHandler;
        /// <summary>
        /// Starts at zero, so the first summon attempt happens on the first server tick. It only
        /// counts down while no ally master exists. After an ally is lost, the full 30 seconds set
        /// at its spawn must pass before a new one is summoned.
        /// </summary>
        private float friendResummonCooldown;
        private bool isBeetle;
        /// <summary>
        /// Throttles SyncChip sends in HandleSize to one per 0.5 seconds. It keeps falling below
        /// zero while there is no ally, so the first send happens as soon as a body with a
        /// FriendHandler is found.
        /// </summary>
        private float syncRate;
        private static readonly float timeBetweenFriendResummons = 30;
        /// <summary>
        /// Shorter delay used after a failed spawn, so placement is retried about every second
        /// instead of waiting the full resummon time.
        /// </summary>
        private static readonly float timeBetweenFriendRetryResummons = 1;

        private void Awake()
        {
            // Starts disabled; FixedUpdate does not run until something enables the component.
            enabled = false;

            // Bodies whose object name contains this string skip all summoning. The spawned ally
            // is itself given the scarf item, and without this stop it could run the same
            // summoning logic.
            isBeetle = gameObject.name.Contains("RobFriendBody");
        }

        private void OnEnable()
        {
        }

        private void OnDisable()
        {
            onDisabled?.Invoke(this);
            onDisabled = null;
        }

        private void FixedUpdate()
        {
            // Falls back to this object's CharacterBody when nothing has set body yet.
            if (!body) body = GetComponent<CharacterBody>();
            if (!body || !body.master) return;

            if (!body.inventory) return;

            if (isBeetle) return;

            syncRate -= Time.fixedDeltaTime;

            if (!friendMaster)
            {
                if (NetworkServer.active)
                {
                    friendResummonCooldown -= Time.fixedDeltaTime;
                    // Removal is checked only here, meaning only while no ally exists and the
                    // cooldown has run out. A holder with no effective stacks left destroys this
                    // behavior instead of summoning.
                    if (friendResummonCooldown <= 0)
                    {
                        if (body.inventory.GetItemCountEffective(FriendScarf.instance.ItemDef) <= 0)
                        {
                            UnityEngine.Object.Destroy(this);
                        }
                        else
                        {
                            // Asks the director to place the ally roughly around this body,
                            // between 3 and 40 units away, using the shared application RNG.
                            var directorSpawnRequest = new DirectorSpawnRequest(FriendScarf.friendSpawnCard,
                                                                                 new DirectorPlacementRule
                                                                                 {
                                                                                     placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                                                                                     minDistance = 3f,
                                                                                     maxDistance = 40f,
                                                                                     spawnOnTarget = this.transform
                                                                                 },
                                                                                 RoR2Application.rng);
                            // Records the holder as summoner and lets the ally spawn even when its
                            // team is at the member limit.
                            directorSpawnRequest.summonerBodyObject = body.gameObject;
                            directorSpawnRequest.ignoreTeamMemberLimit = true;

                            friendMaster = DirectorCore.instance.TrySpawnObject(directorSpawnRequest);
                            // TrySpawnObject gives back nothing when placement or spawning fails;
                            // the 1 second retry delay covers that case.
                            if (!friendMaster)
                            {
                                friendResummonCooldown = timeBetweenFriendRetryResummons;
                            }
                            else
                            {
                                // The ally gets its own permanent scarf stack (the reason for the
                                // isBeetle check) and permanent adaptive armor.
                                friendMaster
                                    .GetComponent<Inventory>()
                                    .GiveItemPermanent(FriendScarf.instance.ItemDef);
                                friendMaster
                                    .GetComponent<Inventory>()
                                    .GiveItemPermanent(RoR2Content.Items.AdaptiveArmor);
                                // This 30 seconds is not counted down while the master exists, so
                                // it acts as a delay after the ally is lost.
                                friendResummonCooldown = timeBetweenFriendResummons;
                            }
                        }
                    }
                }
            }
            else
            {
                if (!friendBody)
                {
                    if (friendMaster)
                    {
                        CharacterMaster master = friendMaster.GetComponent<CharacterMaster>();
                        // Right after spawning, the master may not have a body yet; this is tried
                        // every tick until bodyInstanceObject is set.
                        if (master.bodyInstanceObject) friendBody = master.bodyInstanceObject;
                    }
                }

                if (friendBody)
                {
                    HandleSize();
                }
            }
            
        }

        /// <summary>
        /// If this component is destroyed while its ally master and body still exist, the ally body
        /// is killed so it does not outlive the behavior.
        /// </summary>
        private void OnDestroy()
        {
            if (friendMaster)
            {
                if (friendBody)
                {
                    friendBody.GetComponent<HealthComponent>().Suicide();
                }
            }
        }

        /// <summary>
        /// Sends the holder's effective stack count, tagged with the ally's network id, to clients.
        /// It sends at most every 0.5 seconds and only once the ally body has a FriendHandler.
        /// Nothing is sent if the ally has no NetworkIdentity. With 3 stacks, receivers get 3 and
        /// set a size bonus of 0.6.
        /// </summary>
        private void HandleSize()
        {
            if (friendBody)
            {
                if (!friendHandler) friendHandler = friendBody.GetComponent<FriendHandler>();
                if (friendHandler && syncRate <= 0)
                {
                    syncRate = 0.5f;

                    NetworkIdentity identity = friendBody.GetComponent<NetworkIdentity>();
                    if (identity) new SyncChip(identity.netId, (uint)body.inventory.GetItemCountEffective(FriendScarf.instance.ItemDef)).Send(NetworkDestination.Clients);
                }
            }
        }
    }

    /// <summary>
    /// Network message carrying an ally's network id and the holder's stack count. Receivers apply
    /// it to the ally's FriendHandler.
    /// </summary>
    internal class SyncChip : INetMessage, ISerializableObject
    {
        private NetworkInstanceId netId;
        private uint stackCount;

        /// <summary>
        /// Parameterless constructor so the networking layer can create an instance before calling
        /// Deserialize.
        /// </summary>
        public SyncChip()
        {
        }

        public SyncChip(NetworkInstanceId netId, uint stackCount)
        {
            this.netId = netId;
            this.stackCount = stackCount;
        }

        /// <summary>
        /// Read order must match Serialize: network id first, then the unsigned count.
        /// </summary>
        public void Deserialize(NetworkReader reader)
        {
            netId = reader.ReadNetworkId();
            stackCount = reader.ReadUInt32();
        }

        public void OnReceived()
        {
            // Nothing happens when no object with this id is found on the receiving peer.
            GameObject networkObject = Util.FindNetworkObject(netId);
            if (!networkObject) return;

            // Each stack adds 0.2: 1 stack gives 0.2, 5 stacks give 1.0.
            float size = 0.2f * stackCount;

            FriendHandler handler = networkObject.GetComponent<FriendHandler>();
            if (handler)
            {
                handler.sizeBonus = size;

                // The thorns change runs only where the server is active. It only replaces an
                // existing permanent Thorns count and never adds Thorns to an ally that has none;
                // for example, 4 Thorns with a count of 2 become 2 Thorns.
                if (NetworkServer.active)
                {
                    if (handler.characterBody && handler.characterBody.inventory)
                    {
                        if (handler.characterBody.inventory.GetItemCountPermanent(RoR2Content.Items.Thorns) > 0)
                        {
                            handler.characterBody.inventory.RemoveItemPermanent(RoR2Content.Items.Thorns, handler.characterBody.inventory.GetItemCountPermanent(RoR2Content.Items.Thorns));
                            handler.characterBody.inventory.GiveItemPermanent(RoR2Content.Items.Thorns, (int)stackCount);
                        }
                    }
                }
            }
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(netId);
            writer.Write(stackCount);
        }
    }

    /// <summary>
    /// Ally skill state that starts a headbutt animation and sound and roars at 0.33 seconds. It
    /// stays for duration (5 seconds) before the authority returns to the main state.
    /// </summary>
    public class ChipMegaRoar : BaseState
    {
        public float duration = 5f;
        private bool hasRoared = false;
        private GameObject roarEffectInstance;

        public override void OnEnter()
        {
            base.OnEnter();

            Util.PlayAttackSpeedSound(EntityStates.BeetleMonster.HeadbuttState.attackSoundString, gameObject, 0.5f);
            // The animation is stretched over the whole duration, with a 0.1 second crossfade.
            PlayCrossfade("Body", "Headbutt", "Headbutt.playbackRate", duration, 0.1f);
        }

        public override void OnExit()
        {
            base.OnExit();

            // The roar effect is parented to this body, so it is destroyed here or it would stay
            // after the state ends.
            if (roarEffectInstance) EntityState.Destroy(roarEffectInstance);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // hasRoared makes the roar fire only once per entry.
            if (fixedAge >= 0.33f && !hasRoared)
            {
                hasRoared = true;
                Roar();
            }

            // Only the authority peer moves the state machine back to main.
            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        private void Roar()
        {
            Util.PlaySound("sfx_chip_roar", base.gameObject);

            // The effect is parented to the model's Head child when one exists, otherwise to this
            // object's transform. It is then zeroed so it sits exactly on that parent.
            roarEffectInstance = UnityEngine.Object.Instantiate(FriendScarf.roarEffectPrefab);
            Transform effectParent = gameObject.transform;
            if (FindModelChild("Head")) effectParent = FindModelChild("Head");

            roarEffectInstance.transform.parent = effectParent;
            roarEffectInstance.transform.localPosition = Vector3.zero;
            roarEffectInstance.transform.localRotation = Quaternion.identity;

            // Both blasts fire only on the authority and only when a character body exists.
            if (characterBody && isAuthority)
            {
                // Wide blast: 300 units, 1 flat damage, no falloff, no force and no line-of-sight
                // check. Its proc coefficient of 0 means it triggers no on-hit item effects.
                BlastAttack blastAttack = new BlastAttack();
                blastAttack.radius = 300;
                blastAttack.procCoefficient = 0f;
                blastAttack.position = characterBody.corePosition;
                blastAttack.attacker = base.gameObject;
                blastAttack.crit = false;
                blastAttack.baseDamage = 1;
                blastAttack.falloffModel = BlastAttack.FalloffModel.None;
                blastAttack.baseForce = 0f;
                blastAttack.bonusForce = Vector3.zero;
                blastAttack.teamIndex = TeamComponent.GetObjectTeam(blastAttack.attacker);
                blastAttack.damageType = DamageTypeCombo.GenericPrimary;
                blastAttack.attackerFiltering = AttackerFiltering.NeverHitSelf;
                blastAttack.losType = BlastAttack.LoSType.None;
                blastAttack.Fire();

                // Closer blast of 50 units that adds 2000 force and a 1 second stun, again with 1
                // damage and no procs.
                blastAttack = new BlastAttack();
                blastAttack.radius = 50;
                blastAttack.procCoefficient = 0f;
                blastAttack.position = characterBody.corePosition;
                blastAttack.attacker = base.gameObject;
                blastAttack.crit = false;
                blastAttack.baseDamage = 1;
                blastAttack.falloffModel = BlastAttack.FalloffModel.None;
                blastAttack.baseForce = 2000;
                blastAttack.bonusForce = Vector3.zero;
                blastAttack.teamIndex = TeamComponent.GetObjectTeam(blastAttack.attacker);
                blastAttack.damageType = DamageType.Stun1s;
                blastAttack.attackerFiltering = AttackerFiltering.NeverHitSelf;
                blastAttack.losType = BlastAttack.LoSType.None;
                blastAttack.Fire();
            }
        }

        /// <summary>
        /// Only a Death-priority interrupt can cut the roar short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Death;
        }
    }
}
