/*
 * Runs a countdown gear. A stopwatch in FixedUpdate fires Tick, which plays a tick sound and
 * animation, lowers count and shows the new number. When count reaches zero, Tick calls BOOM,
 * which plays the break animation and turns the owning body's time gears into drained ones with a
 * notification. BOOM then destroys the object a second later. The public fields count and body are
 * read here but never set here.
 */
using RoR2;
using UnityEngine;
using R2API.Networking.Interfaces;
using R2API.Networking;
using UnityEngine.Networking;
using RoR2.UI;
using EntityStates;
using UnityEngine.AddressableAssets;

namespace SolreFen.Content
{
    public class TimeGearEffect : MonoBehaviour
    {
        public int count;
        public CharacterBody body;
        private bool isBroken = false;
        private Animator animator;
        private LanguageTextMeshController countdownText;
        private float tickStopwatch;

        private void Awake()
        {
            animator = GetComponent<Animator>();
            countdownText = GetComponentInChildren<LanguageTextMeshController>();
            // The first tick comes 3 seconds after spawn; each later tick resets the stopwatch to
            // 1 second.
            tickStopwatch = 3f;
        }

        private void FixedUpdate()
        {
            tickStopwatch -= Time.fixedDeltaTime;
            if (tickStopwatch <= 0)
            {
                Tick();
            }
        }

        public void Tick()
        {
            Util.PlaySound("sfx_rob_timegear_tick", gameObject);
            tickStopwatch = 1f;
            count--;
            animator.PlayInFixedTime("Tick", animator.GetLayerIndex("Body"));
            // Shows count+1 after the decrement. Starting from count 3, the ticks show 3, then 2,
            // and the third tick reaches 0 and breaks the gear.
            if (count > 0)
            {
                countdownText.token = (count + 1).ToString();
                countdownText.textMeshPro.text = (count + 1).ToString();
            }
            else
            {
                // Pushes the next tick far past the one-second destroy delay, so FixedUpdate never
                // ticks again.
                tickStopwatch = 99f;
                BOOM();
                countdownText.token = "";
            }
        }

        public void BOOM()
        {
            // isBroken makes every call after the first do nothing.
            if (isBroken) return;

            Util.PlaySound("sfx_rob_timegear_end", gameObject);
            countdownText.token = "";
            animator.PlayInFixedTime("Death", animator.GetLayerIndex("Body"));

            if (body && body.inventory)
            {
                // Every time gear the body holds is drained at once; for example, 2 gears become 2
                // drained gears.
                int gearCount = body.inventory.GetItemCountEffective(TimeGear.instance.ItemDef);
                body.inventory.RemoveItemPermanent(TimeGear.instance.ItemDef, gearCount);
                body.inventory.GiveItemPermanent(TimeGearConsumed.instance.ItemDef, gearCount);

                if (body.master)
                {

                    CharacterMasterNotificationQueue.SendTransformNotification(body.master, TimeGear.instance.ItemDef.itemIndex, TimeGearConsumed.instance.ItemDef.itemIndex, CharacterMasterNotificationQueue.TransformationType.Default);

                }
            }
            isBroken = true;
            // The one-second delay lets the Death animation and end sound start before the object
            // is removed.
            Destroy(gameObject, 1);
        }
    }
}
