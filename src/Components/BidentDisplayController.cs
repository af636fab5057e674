/*
 * Shows the child named Model only while the owning character body has Bident.bidentReadyBuff, and
 * checks this every physics step. Awake caches that child, and Start finds the body through a
 * parent CharacterModel. Without a CharacterModel the body stays unset, and the model's visibility
 * is never changed.
 */
using SolreFen.Content;
using UnityEngine;

namespace SolreFen.Components
{
    public class BidentDisplayController : MonoBehaviour
    {
        private RoR2.CharacterBody characterBody;
        private GameObject model;

        private void Awake()
        {
            model = transform.Find("Model").gameObject;
        }

        private void Start()
        {
            RoR2.CharacterModel characterModel = GetComponentInParent<RoR2.CharacterModel>();
            if (characterModel)
                characterBody = GetComponentInParent<RoR2.CharacterModel>().body;
        }

        private void FixedUpdate()
        {
            if (characterBody && model)
            {
                model.SetActive(characterBody.HasBuff(Bident.bidentReadyBuff));
            }
        }
    }
}
