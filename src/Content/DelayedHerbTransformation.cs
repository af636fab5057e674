/*
 * Turns one green herb and one red herb in an inventory into one mixed herb a second after this
 * component is added. The component then removes itself. It is added by MixedHerb.ValidateCombo.
 */
using UnityEngine;
using RoR2;

namespace SolreFen.Content
{
    public class DelayedHerbTransformation : MonoBehaviour
    {
        private Inventory inventory;

        void Awake()
        {
            inventory = GetComponent<Inventory>();

            // Invoke delays the swap by one second, but the combine sound below plays at once,
            // before any item changes.
            Invoke(nameof(CombineHerbs), 1f);

            CharacterMaster master = inventory.GetComponent<CharacterMaster>();
            if (master && master.GetBody()) Util.PlaySound("sfx_rob_herb_combine", master.GetBodyObject());
        }

        void CombineHerbs()
        {
            // Each run takes exactly one of each herb and gives one mixed herb, whatever the stack
            // sizes.
            inventory.RemoveItemPermanent(ItemBase<GreenHerb>.instance.ItemDef);
            inventory.RemoveItemPermanent(ItemBase<RedHerb>.instance.ItemDef);

            inventory.GiveItemPermanent(ItemBase<MixedHerb>.instance.ItemDef);

            CharacterMaster master = inventory.GetComponent<CharacterMaster>();
            if (master)
            {
                // The pickup notification shows CombinedHerb's item transforming into MixedHerb.
                CharacterMasterNotificationQueue.SendTransformNotification(master, ItemBase<CombinedHerb>.instance.ItemDef.itemIndex, ItemBase<MixedHerb>.instance.ItemDef.itemIndex, CharacterMasterNotificationQueue.TransformationType.Default);

                if (master.GetBody())
                {
                    GameObject.Instantiate(MixedHerb.procEffect, master.GetBody().corePosition, Quaternion.identity);
                }
            }

            // Removing the component lets ValidateCombo attach a fresh one later, when the
            // inventory again holds both herbs.
            Destroy(this);
        }
    }
}
