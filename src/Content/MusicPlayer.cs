/*
 * Plays a sound event on this object while it is active and can also silence the game's own music.
 * With disableBGM set, OnEnable first adds a top-priority MusicTrackOverride using an empty track;
 * then it plays bgmString. Disabling or destroying the object stops the playing ID and removes the
 * override, so enabling it again starts both anew.
 */
using RoR2;
using UnityEngine;
using EntityStates;
using R2API.Utils;

namespace SolreFen.Content
{
    public class MusicPlayer : MonoBehaviour
    {
        public string bgmString = "bgm_timegear";
        public bool disableBGM = true;
        private uint playID = 0;
        private MusicTrackOverride musicTrackOverride;

        private void OnEnable()
        {
            if (disableBGM)
            {
                musicTrackOverride = gameObject.AddComponent<MusicTrackOverride>();
                musicTrackOverride.track = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<MusicTrackDef>("RoR2/Base/Common/MusicTrackDefs/muNone.asset").WaitForCompletion();
                musicTrackOverride.priority = 999000;
            }
            // playID 0 means nothing is playing. OnEnable runs before Start, so this guard,
            // together with the one in Start, keeps the event from starting twice.
            if (playID == 0)
                playID = Util.PlaySound(bgmString, gameObject);
        }

        private void Start()
        {

            if (playID == 0)
                playID = Util.PlaySound(bgmString, gameObject);
        }

        void OnDestroy()
        {
            AkSoundEngine.StopPlayingID(playID);
            if (musicTrackOverride)
                Destroy(musicTrackOverride);
        }

        void OnDisable()
        {
            AkSoundEngine.StopPlayingID(playID);
            playID = 0;
            if (musicTrackOverride)
                Destroy(musicTrackOverride);
        }
    }
}
