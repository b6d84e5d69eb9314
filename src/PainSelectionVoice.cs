/*
 * Plays a selection voice line when a local player's lobby pick changes to Pain, and cuts it off
 * when the pick changes again or the lobby goes away. Update polls ten times a second while a
 * PreGameController exists. For each local NetworkUser it packs the body, voice language and kid
 * flag into one integer key and compares it with the last key stored for that user. Stop is shared
 * by every path that ends a line: a changed key, the lobby closing, and the component being
 * destroyed.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace PainMod
{
    /// Local character-select feedback: choosing Pain plays the selection line in the chosen voice
    /// language, with the kid variant for kid skins. Polls the local profile's preference; unchanged
    /// choices are ignored by the key comparison.
    public sealed class PainSelectionVoice : MonoBehaviour
    {
        /// <summary>
        /// Last key seen per local user; it is emptied when the lobby disappears, so re-entering
        /// the lobby plays the line again.
        /// </summary>
        readonly Dictionary<NetworkUser, int> choices = new Dictionary<NetworkUser, int>();
        GameObject emitter;
        /// <summary>
        /// Playing ID returned by the sound engine for the current line; 0 means nothing is
        /// playing.
        /// </summary>
        uint playing;
        float nextPoll;
        public static int Plays;
        public static string LastEvent;

        void Update()
        {
            if (!PreGameController.instance)
            {
                if (choices.Count > 0) choices.Clear();
                Stop();
                return;
            }
            if (Time.unscaledTime < nextPoll) return;
            // The 0.1 s throttle runs on unscaled time, so polling continues even when the time
            // scale is zero.
            nextPoll = Time.unscaledTime + 0.1f;
            BodyIndex painIndex = BodyCatalog.FindBodyIndex(Plugin.Body);
            foreach (NetworkUser nu in NetworkUser.readOnlyInstancesList)
            {
                if (!nu || !nu.isLocalPlayer) continue;
                BodyIndex body = nu.bodyIndexPreference;
                // Japanese and skin 0 are used when the pick is not Pain or when reading the
                // profile throws.
                VoiceLoadout.Lang lang = VoiceLoadout.Lang.Japanese;
                int skin = 0;
                try
                {
                    UserProfile p = nu.localUser != null ? nu.localUser.userProfile : null;
                    if (p != null && body == painIndex)
                    {
                        lang = VoiceLoadout.Get(p.loadout, body);
                        skin = (int)p.loadout.bodyLoadoutManager.GetSkinIndex(body);
                    }
                }
                catch { }
                int[] order = CharVisual.SkinOrder;
                // A skin index outside SkinOrder falls back to entry 0 before the kid test.
                bool kid = CharVisual.IsKid(skin >= 0 && skin < order.Length ? order[skin] : 0);
                // Packs three fields into one int, for example body 5, lang 1 and kid true give
                // (5*2+1)*2+1 = 23.
                int key = ((int)body * 2 + (int)lang) * 2 + (kid ? 1 : 0);
                int old;
                if (choices.TryGetValue(nu, out old) && old == key) continue;
                choices[nu] = key;
                // Any change, including switching away from Pain, cuts the previous line before
                // deciding whether to play a new one.
                Stop();
                if (body != painIndex) continue;
                string ev = "Play_Pain_" + (lang == VoiceLoadout.Lang.English ? "VE_" : "V_") + (kid ? "SelectKid" : "Select");
                LastEvent = ev;
                Camera cam = Camera.main;
                emitter = new GameObject("Pain selection voice");
                // Placed one unit in front of the main camera; with no camera it stays at the
                // world origin.
                if (cam) emitter.transform.position = cam.transform.position + cam.transform.forward;
                emitter.AddComponent<AkGameObj>();
                playing = AkSoundEngine.PostEvent(ev, emitter);
                Plays++;
                Destroy(emitter, 4f);
                Plugin.Log.LogInfo("PAIN_SELECT_VOICE lang=" + lang + " kid=" + kid + " event=" + ev + " id=" + playing + " plays=" + Plays);
            }
        }

        void Stop()
        {
            // The playing instance fades out over 80 ms instead of stopping abruptly.
            if (playing != 0) AkSoundEngine.StopPlayingID(playing, 80);
            playing = 0;
            if (emitter) Destroy(emitter, 0.1f);
            emitter = null;
        }

        void OnDestroy() { Stop(); }
    }
}
