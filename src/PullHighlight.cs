/*
 * Keeps outline components in step with the foes a BanshoCharge reports as pulled. Update wraps
 * UpdateInner in a stopwatch whose totals feed Cost. UpdateInner rescans targets every Period
 * seconds of unscaled time, removes outlines whose target or Highlight is gone or is no longer
 * wanted, and asks Make to build outlines for new targets. After that it writes one shared pulsing
 * strength and colour to every outline on every frame. Clear tears everything down, and it runs
 * whenever the feature is off or no charge is passed; because all state is static, every caller
 * shares one set of outlines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using RoR2;
using UnityEngine;

namespace PainMod
{
    /// Outlines every foe Banshō's inward gale is currently pulling, using RoR2's Highlight outline.
    /// It needs no VFX assets; the outline pulses in strength while the pull lasts.
    public static class PullHighlight
    {
        public static bool Enabled = true;
        public static Color Col = new Color(0.68f, 0.45f, 1f, 1f);
        public static float Strength = 0.85f;
        public static float Pulse = 0.15f;
        public static float PulseHz = 3.2f;
        /// <summary>
        /// Seconds between target rescans, which is 20 per second; strength and colour still update
        /// every frame.
        /// </summary>
        public static float Period = 0.05f;

        /// <summary>
        /// Maps each target to the Highlight it owns; the Highlight sits on a child object that
        /// Make creates under the model.
        /// </summary>
        static readonly Dictionary<GameObject, Highlight> live = new Dictionary<GameObject, Highlight>();
        static readonly HashSet<GameObject> want = new HashSet<GameObject>();
        /// <summary>
        /// Scratch list, so that live is never modified while it is being enumerated.
        /// </summary>
        static readonly List<GameObject> drop = new List<GameObject>();
        static readonly List<Renderer> rl = new List<Renderer>();
        static float nextScan;
        public static string LastSet = "";
        public static int Count { get { return live.Count; } }

        // ---- self-check: what this costs per frame ----
        static readonly Stopwatch sw = new Stopwatch();
        static long swTicks;
        static int swCalls;
        static double swMax;
        public static string Cost
        {
            get
            {
                // Converts total ticks to milliseconds and divides by the call count; for example,
                // 30,000 ticks at a 10 MHz frequency over 10 calls gives 0.300 ms per frame.
                return swCalls == 0 ? "-" : (swTicks * 1000.0 / Stopwatch.Frequency / swCalls)
                    .ToString("0.000") + " ms/frame avg, max " + swMax.ToString("0.000") + " ms over " + swCalls + " frames";
            }
        }
        public static void ResetCost() { swTicks = 0; swCalls = 0; swMax = 0; }

        public static void Update(BanshoCharge bc)
        {
            sw.Restart();
            UpdateInner(bc);
            sw.Stop();
            swTicks += sw.ElapsedTicks;
            swCalls++;
            double ms = sw.ElapsedTicks * 1000.0 / Stopwatch.Frequency;
            // The peak is kept until ResetCost; nothing else lowers it.
            if (ms > swMax) swMax = ms;
        }

        static void UpdateInner(BanshoCharge bc)
        {
            if (!Enabled || bc == null || Tuning.BanshoHighlight == null || !Tuning.BanshoHighlight.Value) { Clear(); return; }

            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + Period;
                want.Clear();
                List<GameObject> targ = null;
                // If TargetsNow throws, the error is logged and the scan sees no targets, so every
                // live outline is dropped on that scan.
                try { targ = bc.TargetsNow(); }
                catch (Exception e) { Plugin.Log.LogWarning("PAIN_HIGHLIGHT scan " + e.Message); }
                if (targ != null) foreach (GameObject g in targ) if (g) want.Add(g);

                drop.Clear();
                foreach (KeyValuePair<GameObject, Highlight> kv in live)
                    if (!kv.Key || !want.Contains(kv.Key) || !kv.Value) drop.Add(kv.Key);
                foreach (GameObject g in drop)
                {
                    Highlight h;
                    if (live.TryGetValue(g, out h) && h) UnityEngine.Object.Destroy(h.gameObject);
                    live.Remove(g);
                }
                foreach (GameObject g in want)
                {
                    if (live.ContainsKey(g)) continue;
                    Highlight h = Make(g);
                    // When Make returns null the target stays out of live and is tried again on
                    // the next scan.
                    if (h) live[g] = h;
                }
                LastSet = "level=" + bc.Level + " n=" + live.Count + " cost=" + Cost;
            }

            // The factor swings between 1-2*Pulse and 1; with the defaults, strength moves between
            // 0.595 and 0.85 at 3.2 cycles per second.
            float s = Strength * (1f - Pulse + Pulse * Mathf.Sin(Time.unscaledTime * PulseHz * Mathf.PI * 2f));
            foreach (KeyValuePair<GameObject, Highlight> kv in live)
                if (kv.Value) { kv.Value.strength = s; kv.Value.CustomColor = Col; }
        }

        public static void Clear()
        {
            // With nothing live, LastSet and want are left as they were.
            if (live.Count == 0) return;
            foreach (KeyValuePair<GameObject, Highlight> kv in live) if (kv.Value) UnityEngine.Object.Destroy(kv.Value.gameObject);
            live.Clear();
            want.Clear();
            LastSet = "cleared";
        }

        // A child object of the model carries the Highlight component. The renderer list comes from
        // CharacterModel.baseRendererInfos, skipping those that ignore overlays; only when none
        // qualify does it fall back to every mesh renderer under the model.
        static Highlight Make(GameObject g)
        {
            CharacterBody b = g.GetComponent<CharacterBody>();
            Transform root = b && b.modelLocator ? b.modelLocator.modelTransform : null;
            if (!root) return null;
            rl.Clear();
            CharacterModel cm = root.GetComponent<CharacterModel>();
            if (cm && cm.baseRendererInfos != null)
                foreach (CharacterModel.RendererInfo ri in cm.baseRendererInfos)
                {
                    Renderer r = ri.renderer;
                    if (!r) continue;
                    // Only skinned and static mesh renderers are outlined; other renderer types
                    // are skipped in both passes.
                    if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                    if (ri.ignoreOverlays) continue;
                    rl.Add(r);
                }
            if (rl.Count == 0)
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
                {
                    if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                    rl.Add(r);
                }
            if (rl.Count == 0) return null;
            GameObject h = new GameObject("PainPullHighlight");
            h.transform.SetParent(root, false);
            Highlight hl = h.AddComponent<Highlight>();
            hl.highlightColor = Highlight.HighlightColor.custom;
            hl.CustomColor = Col;
            hl.strength = Strength;
            // The first renderer found becomes the primary target.
            hl.targetRenderer = rl[0];
            // Passes a copy because rl is a shared buffer that the next Make clears.
            hl.SetTargetRendererList(new List<Renderer>(rl));
            hl.isOn = true;
            return hl;
        }
    }
}
