/*
 * Shows the Model child only while the owning body has the trident-ready buff, rechecked every
 * physics step.
 */
using RoR2;
using UnityEngine;

namespace SolreFen.Components
{
    public class TridentDisplayController : MonoBehaviour
    {
        CharacterBody characterBody;
        GameObject model;
        void Awake()
        {
            model = transform.Find("Model").gameObject;
        }

        void Start()
        {
            CharacterModel characterModel = GetComponentInParent<CharacterModel>();
            // Without a parent CharacterModel the body stays unset, so FixedUpdate never toggles
            // the model.
            if (characterModel) characterBody = GetComponentInParent<CharacterModel>().body;
        }

        void FixedUpdate()
        {
            if (characterBody && model)
            {
                model.SetActive(characterBody.HasBuff(Content.Trident.tridentReadyBuff));
            }
        }
    }
}
