/*
 * Posts the mod's Wwise sound events and decides which voice line each body may speak. Snd.Init
 * adds the sound bank if the file exists. Voice then keeps a per-body record, keyed by instance
 * ID, of the current line's end time, priority and playing ID, so a new line replaces the old one
 * only when it outranks it or the old one has run out. VoiceProbe is a per-body component that
 * polls Wwise play positions every frame. It logs whether posted lines became audible and starts a
 * cooldown once a tracked shower line is heard. PrimaryVoice picks, at the first swing of a
 * string, at most one stage to voice and adds its own cooldown on top of Voice.
 */
using System.Collections.Generic;
using System.IO;
using R2API;
using RoR2;
using UnityEngine;
using static PainMod.Tuning;

namespace PainMod
{
    public static class Snd
    {
        /// <summary>
        /// Playing ID from the most recent Voice post that got past the busy and grunt checks; it
        /// is 0 when Wwise rejected the post.
        /// </summary>
        public static uint LastVoiceId;

        public static void Init()
        {
            string path = Path.Combine(Media.Assets, "Audio", "Pain.bnk");
            if (File.Exists(path)) SoundAPI.SoundBanks.Add(File.ReadAllBytes(path));
            else Plugin.Log.LogWarning("PAIN_AUDIO bank missing");
        }

        /// <summary>
        /// Adds the "S_" prefix unless the key already has it, so "Hit" and "S_Hit" both post
        /// Play_Pain_S_Hit. With no target object nothing is posted and 0 is returned, but the
        /// trace still fires.
        /// </summary>
        public static uint Sfx(string key, GameObject at)
        {
            if (key != null && !key.StartsWith("S_")) key = "S_" + key;
            uint id = at ? AkSoundEngine.PostEvent("Play_Pain_" + key, at) : 0;
            Combat.Trace?.Invoke("SFX Play_Pain_" + key + " playingId=" + id + " rt=" + UnityEngine.Time.realtimeSinceStartup.ToString("0.000"));
            return id;
        }

        /// <summary>
        /// When prio is negative it becomes 0 for grunts and 1 otherwise. A line is skipped while
        /// the body's current line is still within its length and has equal or higher priority. So
        /// a grunt never cuts off anything, but a normal line cuts off a grunt. Returns true only
        /// when Wwise returned a non-zero playing ID.
        /// </summary>
        public static bool Voice(CharacterBody body, string key, float length, bool grunt = false, int prio = -1, bool log = false)
        {
            if (!body) return false;
            int id = body.GetInstanceID();
            float now = Time.time;
            if (prio < 0) prio = grunt ? 0 : 1;
            if (!speaking.TryGetValue(id, out var sp)) speaking[id] = sp = new Speaking { until = -1f };
            if (now < sp.until && prio <= sp.prio)
            {
                if (log) Plugin.Log.LogInfo("PAIN_VOICE skip " + key + " busy prio=" + sp.prio + " t=" + now.ToString("0.00"));
                return false;
            }
            // A grunt that wins the priority check still plays only about 45% of the time, and a
            // failed roll leaves the current line untouched.
            if (grunt && Random.value > 0.55f) return false;
            // Stops the line being replaced, with an 80 ms transition, so two voice lines never
            // overlap on one body.
            if (now < sp.until && sp.id != 0) AkSoundEngine.StopPlayingID(sp.id, 80);
            bool en = VoiceLoadout.Get(body) == VoiceLoadout.Lang.English;
            string pfx = en ? "VE_" : "V_";
            string ev = "Play_Pain_" + pfx + key;
            // This callback flag is what lets Playing query GetSourcePlayPosition for the returned
            // ID later.
            uint playing = AkSoundEngine.PostEvent(ev, body.gameObject, (uint)AkCallbackType.AK_EnableGetSourcePlayPosition, null, null);
            // The busy window comes from the caller's length, not from the clip itself.
            sp.until = now + length; sp.prio = prio; sp.id = playing;
            LastVoiceId = playing;
            Combat.Trace?.Invoke("VOICE " + pfx + key + " playingId=" + playing + " rt=" + UnityEngine.Time.realtimeSinceStartup.ToString("0.000"));
            if (log)
            {
                Plugin.Log.LogInfo("PAIN_VOICE post " + ev + " id=" + playing + " t=" + now.ToString("0.00"));
                VoiceProbe.Watch(body, ev, playing);
            }
            return playing != 0;
        }

        /// <summary>
        /// True only while Wwise reports a position above zero, so a source that is posted but not
        /// yet started counts as not playing.
        /// </summary>
        public static bool Playing(uint id, out int ms)
        {
            ms = 0;
            return id != 0 && AkSoundEngine.GetSourcePlayPosition(id, out ms, true) == AKRESULT.AK_Success && ms > 0;
        }

        /// <summary>
        /// Entries are added per body instance ID and never removed.
        /// </summary>
        static readonly Dictionary<int, Speaking> speaking = new Dictionary<int, Speaking>();
        sealed class Speaking { public float until; public int prio; public uint id; }
    }

    public sealed class VoiceProbe : MonoBehaviour
    {
        /// <summary>
        /// Extra seconds after a shower line ends before ShowerBlocked clears.
        /// </summary>
        public static float GateSeconds = 15f;
        public float ShowerReadyAt;
        uint showerPending; float showerPendingUntil; float showerLen;

        public static VoiceProbe For(CharacterBody b)
        {
            if (!b) return null;
            return b.GetComponent<VoiceProbe>() ?? b.gameObject.AddComponent<VoiceProbe>();
        }

        public static void Watch(CharacterBody b, string ev, uint id)
        {
            VoiceProbe p = For(b);
            if (!p || id == 0) return;
            p.watch.Add(new Watched { ev = ev, id = id, postT = UnityEngine.Time.time });
        }

        /// <summary>
        /// Blocked both while a shower ID waits to be confirmed and until the gate computed from it
        /// has passed.
        /// </summary>
        public bool ShowerBlocked => showerPending != 0 || UnityEngine.Time.time < ShowerReadyAt;

        /// <summary>
        /// Opens a one-second window in which Update must see the ID playing; if it never does, the
        /// ID is dropped without setting any gate.
        /// </summary>
        public void ObserveShower(uint id, float len)
        {
            if (id == 0) return;
            showerPending = id;
            showerPendingUntil = UnityEngine.Time.time + 1f;
            showerLen = len;
        }

        void Update()
        {
            if (showerPending != 0)
            {
                if (Snd.Playing(showerPending, out int ms))
                {
                    // Back-dates to the clip's start by subtracting the heard position, then adds
                    // the clip length and the gate. Example: heard at t=10 at 300 ms with len 2
                    // gives 10 − 0.3 + 2 + 15 = 26.7.
                    ShowerReadyAt = Time.time - ms / 1000f + showerLen + GateSeconds;
                    Plugin.Log.LogInfo("PAIN_VOICE shower audible id=" + showerPending + " gateUntil=" + ShowerReadyAt.ToString("0.00") + " t=" + Time.time.ToString("0.00"));
                    showerPending = 0;
                }
                else if (Time.time > showerPendingUntil) showerPending = 0;
            }
            // Walks backwards so RemoveAt keeps the remaining indices valid. Each watched post is
            // logged exactly once: as audible on the first frame it has a position, or as
            // NOT_PLAYING after 1.5 s.
            for (int i = watch.Count - 1; i >= 0; i--)
            {
                Watched w = watch[i];
                if (Snd.Playing(w.id, out int ms))
                {
                    Plugin.Log.LogInfo("PAIN_VOICE audible " + w.ev + " id=" + w.id + " posMs=" + ms + " t=" + Time.time.ToString("0.00"));
                    watch.RemoveAt(i);
                }
                else if (Time.time - w.postT > 1.5f)
                {
                    Plugin.Log.LogInfo("PAIN_VOICE NOT_PLAYING " + w.ev + " id=" + w.id);
                    watch.RemoveAt(i);
                }
            }
        }

        sealed class Watched { public string ev; public uint id; public float postT; }
        readonly List<Watched> watch = new List<Watched>();
    }

    public static class PrimaryVoice
    {
        /// <summary>
        /// At stage 0 a plan is rolled: with chance PrimaryVoiceChance the string targets stage 0
        /// or the finisher at even odds, and otherwise -1 keeps it silent. A stage plays only if it
        /// matches the plan, and the plan is cleared once it is reached, so each string tries to
        /// voice at most once.
        /// </summary>
        public static void Swing(CharacterBody body, int stage, int finisher, string key, float length)
        {
            if (!body) return;
            int id = body.GetInstanceID();
            if (!state.TryGetValue(id, out SwingState s)) state[id] = s = new SwingState();
            if (stage == 0)
            {
                bool on = Random.value < PrimaryVoiceChance.Value;
                s.target = on ? (Random.value < 0.5f ? 0 : finisher) : -1;
                Combat.Trace?.Invoke("PRIMARYVOICE string start plan=" + s.target);
            }
            if (s.target != stage) return;
            s.target = -1;
            float now = UnityEngine.Time.time, age = now - s.last;
            // Cooldown is measured from the last successful voice. last starts at -999, so the
            // first planned line always passes.
            if (age < PrimaryVoiceCooldown.Value) { Combat.Trace?.Invoke("PRIMARYVOICE cooldown skip age=" + age.ToString("0.0")); return; }
            if (!Snd.Voice(body, key, length)) return;
            // Only set on success, so a Voice call refused by a busy body does not restart the
            // cooldown.
            s.last = now;
            Combat.Trace?.Invoke("PRIMARYVOICE played " + key + " stage=" + stage);
        }

        static readonly Dictionary<int, SwingState> state = new Dictionary<int, SwingState>();
        sealed class SwingState { public float last = -999f; public int target = -1; }
    }
}
