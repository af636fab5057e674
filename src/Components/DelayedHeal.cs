/*
 * Counts timer down by the fixed step each physics tick. When it reaches zero, the server heals
 * target once, by 10 plus 2% of its full health per FirstAidSpray stack. If a NetworkIdentity is
 * present, it also sends a SyncSprayEffect message with its netId to clients. The component then
 * destroys itself on every peer, and the alive flag keeps Activate from running more than once
 * before that takes effect.
 */
using R2API.Networking.Interfaces;
using SolreFen.Content;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SolreFen.Components
{
    public class DelayedHeal : MonoBehaviour
    {
        public float timer = 1f;
        public HealthComponent target;
        private bool alive = true;

        private void FixedUpdate()
        {
            this.timer -= Time.fixedDeltaTime;

            if (timer <= 0f)
                Activate();
        }

        private void Activate()
        {
            if (!alive)
                return;

            alive = false;

            if (NetworkServer.active)
            {
                if (this.target)
                {
                    int itemCount = target.body.inventory.GetItemCount(ItemBase<FirstAidSpray>.instance.ItemDef);
                    // Example: 3 stacks on a target with 500 full health heal 10 + 3 × (500 ×
                    // 0.02) = 40.
                    this.target.Heal(10f + (itemCount * (target.fullHealth * 0.02f)), default(ProcChainMask), true);
                }

                NetworkIdentity networkIdentity = GetComponent<NetworkIdentity>();
                if (networkIdentity)
                    new SyncSprayEffect(networkIdentity.netId, base.gameObject).Send(R2API.Networking.NetworkDestination.Clients);
            }

            Destroy(this);
        }
    }
}
