/*
 * Keeps each scarf holder paired with one summoned companion. On the server, FixedUpdate counts
 * down a cooldown while no companion master exists, then spawns one near the holder through the
 * director and gives it a scarf and adaptive armor. Once the companion's body exists, a SyncChip
 * message carrying the holder's scarf count goes to clients at most every half second.
 * SyncChip.OnReceived turns that count into the companion's size bonus and, where a server runs,
 * sets its Thorns stack to match. Destroying the behavior kills the companion's body.
 */
using BepInEx;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace SolreFen.Content
{
    public class FriendScarfBodyBehavior : CharacterBody.ItemBehavior
    {
        /// <summary>
        /// Raised once per disable and then cleared, so each subscriber hears only the next disable
        /// and must subscribe again after that.
        /// </summary>
        public event Action<FriendScarfBodyBehavior> onDisabled;
        private GameObject friendMaster;
        private GameObject friendBody;
        private FriendHandler friendHandler;
        /// <summary>
        /// Seconds to wait before spawning a new companion once the current master object is gone.
        /// </summary>
        private static readonly float timeBetweenFriendResummons = 30f;
        private static readonly float timeBetweenFriendRetryResummons = 1f;
        /// <summary>
        /// Starts at zero, so the first server tick without a companion tries to spawn at once. It
        /// only counts down while friendMaster is missing.
        /// </summary>
        private float friendResummonCooldown;
        private bool isBeetle;

        private void Awake()
        {
            // Starts disabled, so FixedUpdate only runs after something enables the behavior.
            base.enabled = false;
            isBeetle = gameObject.name.Contains("RobFriendBody");
        }

        private void OnEnable()
        {

        }

        private void OnDisable()
        {
            // The delegate is copied before it is invoked, so a handler that unsubscribes does not
            // disturb this call.
            this.onDisabled?.Invoke(this);
            this.onDisabled = null;
        }

        /// <summary>
        /// Throttles HandleSize. It counts down every tick and is reset to 0.5 s after each send.
        /// </summary>
        private float syncRate;

        private void FixedUpdate()
        {
            if (!body) body = GetComponent<CharacterBody>();
            if (!body || !body.master) return;
            if (!body.inventory) return;
            // Bodies with these name tokens never summon. The companion is given a scarf below, so
            // this check is what stops it from summoning its own companion when its token matches.
            if (body.baseNameToken == "Chip") return;
            if (body.baseNameToken == "BEETLE_NAME") return;

            syncRate -= Time.fixedDeltaTime;

            // friendMaster is only assigned on the server, so on clients this branch runs every
            // tick and does nothing.
            if (!friendMaster)
            {
                if (NetworkServer.active)
                {
                    friendResummonCooldown -= Time.fixedDeltaTime;
                    if (friendResummonCooldown <= 0f)
                    {
                        // With no scarves left, removing the behavior also ends the companion
                        // through OnDestroy.
                        if(body.inventory.GetItemCountEffective(FriendScarf.instance.ItemDef) <= 0)
                        {
                            GameObject.Destroy(this);
                            return;
                        }
                        DirectorSpawnRequest directorSpawnRequest = new DirectorSpawnRequest(FriendScarf.friendSpawnCard, new DirectorPlacementRule
                        {
                            placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                            minDistance = 3f,
                            maxDistance = 40f,
                            spawnOnTarget = base.transform
                        }, RoR2Application.rng);
                        directorSpawnRequest.summonerBodyObject = body.gameObject;
                        // Lets the spawn go ahead even when the holder's team is already at its
                        // member limit.
                        directorSpawnRequest.ignoreTeamMemberLimit = true;
                        friendMaster = DirectorCore.instance.TrySpawnObject(directorSpawnRequest);

                        if (!friendMaster)
                        {
                            // A failed placement is retried after 1 s instead of the full wait.
                            friendResummonCooldown = FriendScarfBodyBehavior.timeBetweenFriendRetryResummons;
                        }
                        else
                        {
                            friendMaster.GetComponent<Inventory>().GiveItemPermanent(FriendScarf.instance.ItemDef, 1);
                            friendMaster.GetComponent<Inventory>().GiveItemPermanent(RoR2Content.Items.AdaptiveArmor, 1);
                            // Example: a summon succeeds and the cooldown is set to 30. The
                            // companion's master is destroyed later, and the cooldown then counts
                            // 30 to 0 from that point, so the next companion arrives about 30 s
                            // after the old master is gone.
                            friendResummonCooldown = FriendScarfBodyBehavior.timeBetweenFriendResummons;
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
                        CharacterMaster cm = friendMaster.GetComponent<CharacterMaster>();
                        // The master can exist for a few ticks before its body does, so this
                        // lookup repeats each tick until the body appears.
                        if (cm.bodyInstanceObject) friendBody = cm.bodyInstanceObject;
                    }
                }
                if (friendBody)
                {
                    HandleSize();
                }
            }
        }
        private void OnDestroy()
        {
            if (friendMaster)
            { 
                if (friendBody)
                {
                    // The companion's body is killed through its HealthComponent rather than
                    // destroyed outright.
                    friendBody.GetComponent<HealthComponent>().Suicide();
                }
            }
        }

        private void HandleSize()
        {
            if (friendBody)
            {
                if (!friendHandler) friendHandler = friendBody.GetComponent<FriendHandler>();
                // If the companion has no FriendHandler, no size sync is ever sent.
                if(friendHandler && syncRate <= 0f)
                {
                    syncRate = 0.5f;
                    NetworkIdentity nw = friendBody.GetComponent<NetworkIdentity>();
                    // Sends the holder's effective scarf count rather than a size, so each
                    // receiver computes the size bonus itself.
                    if (nw) new SyncChip(nw.netId, (uint)body.inventory.GetItemCountEffective(FriendScarf.instance.ItemDef)).Send(NetworkDestination.Clients);
                }
            }
        }
    }
    /// <summary>
    /// Network message that carries a companion's network id and its holder's scarf count.
    /// Serialize and Deserialize must read and write the fields in the same order.
    /// </summary>
    internal class SyncChip : INetMessage, ISerializableObject
    {
        private NetworkInstanceId netId;
        private uint stackCount;

        public SyncChip()
        {
        }

        public SyncChip(NetworkInstanceId netId, uint stackCount)
        {
            this.netId = netId;
            this.stackCount = stackCount;
        }

        public void Deserialize(NetworkReader reader)
        {
            netId = reader.ReadNetworkId();
            stackCount = reader.ReadUInt32();
        }

        public void OnReceived()
        {
            GameObject networkObject = Util.FindNetworkObject(netId);
            // A receiver that does not have the companion's object drops the message.
            if (!networkObject) return;
            // Example: 3 scarves give a sizeBonus of 0.6.
            float sizeBonus = 0.2f * stackCount;
            FriendHandler handler = networkObject.GetComponent<FriendHandler>();
            if (handler)
            {
                handler.sizeBonus = sizeBonus;
                if (NetworkServer.active)
                {
                    if(handler.characterBody && handler.characterBody.inventory)
                    {
                        // Thorns is only adjusted if the companion already has some. The stack is
                        // replaced rather than added to, so it ends equal to the scarf count; for
                        // example, 2 Thorns with 5 scarves becomes 5.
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
}
