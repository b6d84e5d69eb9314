/*
 * Loads assets up front so that first use of the listed rigs and effect resources does not have to
 * load them later. Each rig is guarded on its own, so one failure only skips that rig. A single
 * try covers all the effect properties, so an exception there skips every property after it. The
 * rig count and elapsed milliseconds are logged at the end.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PainMod
{
    public static class Prewarm
    {
        public static void Run()
        {
            // Instantiate and immediately destroy each rig so its assets are loaded up front.
            Stopwatch sw = Stopwatch.StartNew();
            int rigs = 0;
            foreach (string id in new string[] { "Asura", "Animal", "Preta", "Human", "Naraka", "Dog", "Enma", "EnmaTongue", "NagatoG" })
            {
                try
                {
                    // Ids without a model are skipped and are not counted.
                    if (!Media.HasModel(id)) continue;
                    UnityEngine.Object.DestroyImmediate(Rigs.Instantiate(null, id));
                    rigs++;
                }
                catch (Exception e) { Plugin.Log.LogWarning("PAIN_PREWARM " + id + " " + e.Message); }
            }
            // These properties are read only for what their getters do; the local variables are
            // never used.
            try { ChibakuSatellite.Meshes(); MissileFxC.Warm(); PathActor.WarmProps(); var wp = RockKit.Chunks; var ct = CrackTex.Tex; var cd = CataDomeFx.BigDust; var rm = RockKit.Mat;  var wt = DustWall.Tex; var wb = DustWall.Band; var wr = DustWall.Ring; var wrt = DustWall.RingTex; var ctx = CataFx.CrackTex; var ctm = CataFx.CraterTex; var pfd = PainFx.Distort; var pfp = PainFx.DustPool; var pfg = PainFx.GritPool; }
            catch (Exception e) { Plugin.Log.LogWarning("PAIN_PREWARM fx " + e.Message); }
            Plugin.Log.LogInfo("PAIN_PREWARM rigs=" + rigs + " ms=" + sw.ElapsedMilliseconds);
        }
    }
}
