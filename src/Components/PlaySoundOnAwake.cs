/*
 * Plays soundString from this object each time the component becomes enabled.
 */
using RoR2;
using UnityEngine;

namespace SolreFen.Components
{
    public class PlaySoundOnAwake : MonoBehaviour
    {
        public string soundString;
        void OnEnable()
        {
            Util.PlaySound(soundString, gameObject);
        }
    }
}
