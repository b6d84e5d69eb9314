/*
 * Draws an expanding pressure front from data.origin out to radius R over T seconds, either as a
 * full ring (radial) or as a cone of half-angle half around a flat travel direction dir. Begin
 * picks the mode from data.genericFloat and builds every mesh once: the curtain and sheet strips,
 * a band and two shell bands, the lip and wake grids, a crack decal and, for the radial ring, the
 * fissures. Each frame LateUpdate rebuilds their vertices from one value, the front distance
 * PressureFront.Front returns for the current age. Ground heights along the front are raycast into
 * per-column arrays that the band, lip and curtain all read, so they are refreshed before those
 * meshes are filled. While the front moves, time stamps pace particles, rocks and sounds; after T
 * only the fades run, and OnDestroy releases the meshes and materials held in fields.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace PainMod;

// ==========================================================================================
// PRESSURE FRONT — a discrete wavefront. Everything is a function of one number: front(t), the
// distance it has travelled since launch.
// ==========================================================================================
public sealed class PressureFrontFx : FxBase
{
    // Directional (air) look: a thin, faint band stack over the disturbed ground.
    public static float AirBandA = 0.05f, AirShellA = 0.035f, AirBandH = 0.55f,
        AirTorrent = 0.2f, AirCurtainH = 0.66f, AirLipH = 0.28f, AirLipA = 0.16f;
    /// <summary>
    /// When true, a directional front shows its refraction curtain; LateUpdate combines this with
    /// the per-frame visibility, and the radial front never shows the curtain.
    /// </summary>
    public static bool AirRefract = true;
    /// <summary>
    /// Directional tints; AirLook writes them over the tints Begin sets, so they replace the
    /// defaults rather than scale them.
    /// </summary>
    public static Color AirBand = new Color(0.48f, 0.49f, 0.5f, 1f);
    public static Color AirShell0 = new Color(0.5f, 0.51f, 0.52f, 1f);
    public static Color AirShell1 = new Color(0.44f, 0.45f, 0.46f, 1f);
    public static Color AirLip = new Color(0.5f, 0.51f, 0.53f, 1f);
    public static Color AirSheet = new Color(0.7f, 0.72f, 0.76f, 0.2f);
    // End-of-travel dust burst.
    public static float EndDustLead = 0.25f, EndDustLife = 3f, EndDustCount = 260f;

    // Band profile tables, one entry per row from the back of the band to its leading edge.
    private static readonly float[] BandOff =
    {
        1f,    0.72f, 0.48f, 0.26f, 0.10f, 0.03f, -0.02f
    };
    /// <summary>
    /// BandOff above gives each row's distance behind the front in units of the profile width: row
    /// 0 is one full width back, row 6 sits slightly ahead (-0.02). BandH scales the band height Hs
    /// per row, with the crest at row 4 (1.0) and the leading row dropping to 0.05.
    /// </summary>
    private static readonly float[] BandH =
    {
        0.03f, 0.14f, 0.30f, 0.62f, 1.00f, 0.84f,  0.05f
    };
    /// <summary>
    /// Alpha per row is zero on the first and last rows, so both the back edge and the leading edge
    /// of the ribbon fade out.
    /// </summary>
    private static readonly float[] BandA =
    {
        0f,    0.34f, 0.62f, 0.84f, 0.93f, 0.88f,  0f
    };
    /// <summary>
    /// Index 0 and 1 match the two shell meshes; ShW narrows the profile width, so shell 0 spans
    /// 0.4 of the main band's width.
    /// </summary>
    private static readonly float[] ShW      = { 0.4f,  0.62f };   // x band width
    private static readonly float[] ShH      = { 1.6f,  1.22f };   // x height
    private static readonly float[] ShBack   = { -0.01f, 0.12f };  // pulled back from the front
    private static readonly float[] ShPh     = { 1.7f,  4.1f };    // noise phase offset
    private static readonly float[] ShA      = { 0.96f, 0.86f };   // alpha multiplier
    private static readonly float[] ShScroll = { 1.5f,  0.7f };    // UV scroll multiplier

    /// <summary>
    /// Starting tints of the two shells, shell 1 the darker; a directional front replaces both in
    /// AirLook.
    /// </summary>
    private static readonly Color[] ShTint =
    {
        new Color(0.33f, 0.31f, 0.28f, 1f), new Color(0.235f, 0.22f, 0.2f, 1f)
    };
    /// <summary>
    /// Directional-only alpha factor per band row: rows 3 to 5 are dimmed, row 4 most at 0.42,
    /// while the end rows keep 1 (their BandA is zero anyway).
    /// </summary>
    private static readonly float[] DirFade =
    {
        1f, 1f, 0.95f, 0.75f, 0.42f, 0.55f, 1f
    };
    /// <summary>
    /// Grey level written into each row's vertex colour, darkest on the back row and lightest on
    /// the crest row.
    /// </summary>
    private static readonly float[] RowShade =
    {
        0.60f, 0.68f, 0.78f, 0.90f, 1.06f, 1.00f, 0.90f
    };
    /// <summary>
    /// Set once in Begin: true for a full 360° ring, false for a cone of half-angle half degrees
    /// around dir.
    /// </summary>
    private bool radial;
    /// <summary>
    /// R is the final travel radius, T the travel time, H0 and H1 the crest heights at launch and
    /// at the end of travel.
    /// </summary>
    private float R, T, half, H0, H1;
    private Vector3 dir, right;
    /// <summary>
    /// Number of column steps along the front; every per-column array has N+1 entries, and on the
    /// radial ring column N lands on column 0's angle.
    /// </summary>
    private int N;
    private Mesh curtain, sheet;
    private MeshFilter cf, sf;
    private Material sheenM;
    private Vector3[] cv, sv;
    private Color[] sc;
    /// <summary>
    /// Ground height per column: ground is sampled at the front itself, groundIn one band width
    /// behind it; FillBand blends between them by row depth.
    /// </summary>
    private float[] ground, groundIn;
    /// <summary>
    /// Front distance from the previous frame and a smoothed speed, used to scale particle and rock
    /// throws.
    /// </summary>
    private float lastFront, frontSpeed;
    private GameObject cracks, crater;
    private Mesh crackMesh;
    /// <summary>
    /// Crack cell triangles sorted by distance from the origin, six indices per cell, with
    /// crackCellR holding the matching distances; crackShown counts the cells currently in the mesh
    /// and only grows.
    /// </summary>
    private int[] crackTris; private float[] crackCellR; private int crackShown;
    private Material cracksM, craterM;
    /// <summary>
    /// Time.time stamps before which each emitter in LateUpdate stays idle.
    /// </summary>
    private float nextEmit, nextRock, nextHit, nextSnd;
    /// <summary>
    /// Rocks thrown during travel, capped at 150 radial or 30 directional.
    /// </summary>
    private int rocks;
    /// <summary>
    /// Detail factor between 0.35 and 1 from the camera's distance to the front line; it scales
    /// emission counts and the rock rate.
    /// </summary>
    private float lod = 1f;
    private Mesh band; private MeshFilter bf; private Material bandM;
    private Vector3[] bv; private Color[] bcol;
    private Transform sndT;
    private float lastFrontForSnd;
    private readonly Mesh[] sh = new Mesh[2];
    private readonly Vector3[][] shv = new Vector3[2][];
    private readonly Color[][] shc = new Color[2][];
    private readonly Material[] shM = new Material[2];
    private readonly MeshFilter[] shF = new MeshFilter[2];
    /// <summary>
    /// Shell band height from the latest LateUpdate, reused as the launch height range for the
    /// radial crest spray.
    /// </summary>
    private float curHs = 5f;
    // The lip up-stroke and the displaced wake behind the front.
    private Mesh lip; private Vector3[] lv; private Color[] lcol; private Material lipM; private MeshFilter lf;
    /// <summary>
    /// Wake grid: wr holds each vertex's ring radius, wSteep marks vertices drawn fully
    /// transparent, ringDone marks rings already dropped onto the ground.
    /// </summary>
    private Mesh wake; private Vector3[] wv; private Color[] wcol;
    private float[] wr; private bool[] wSteep;
    private int wRings, wSegs; private bool[] ringDone;
    private float wakeR; private Material wakeM; private GameObject wakeGo;
    private int wakeHidden;
    /// <summary>
    /// Scratch copy for Despike so each smoothing pass reads unmodified values; it holds up to 256
    /// columns.
    /// </summary>
    private readonly float[] tmpG = new float[256];
    // Rocks left lying on the disturbed ground as the wake passes.
    private readonly List<Transform> rest = new List<Transform>();
    /// <summary>
    /// Copy of the rock material used for resting rocks, made in BuildLipAndWake and destroyed in
    /// OnDestroy.
    /// </summary>
    private Material restMat;
    private float lastRestR;

    /// <summary>
    /// Radial fissure set built in BuildLipAndWake; null for a directional front or when that build
    /// throws.
    /// </summary>
    private CrackMesh.Cracks fiss;

    public PressureFrontFx() : base() { }
    /// <summary>
    /// Order matters here: N must be set before any strip or band is built, and AirLook runs after
    /// BuildLipAndWake because it also retints lipM.
    /// </summary>
    protected override void Begin()
    {
        // The radius is at least 6 m, so strip, decal and wake sizes never collapse.
        R = Mathf.Max(6f, data.scale);
        // A genericFloat below 50 selects the ring; otherwise it carries the half-angle plus 100,
        // e.g. 130 gives half = 30°, and values outside 110..189 clamp to 10..89°.
        radial = data.genericFloat < 50f;
        half = radial ? 180f : Mathf.Clamp(data.genericFloat - 100f, 10f, 89f);
        T = radial ? PressureFront.RadialT : PressureFront.DirT;
        // Radial lives 9.5 s past travel, directional 6 s; the wake and crack fades in LateUpdate
        // end inside this window.
        life = T + (radial ? 9.5f : 6f);  // the front needs to finish and leave a sheet, not a zero-length flash
        dir = Aim.Flat(data.start - data.origin);
        // A start point straight above or on the origin gives no flat direction, so the cone falls
        // back to world forward.
        if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
        // Horizontal perpendicular to dir, used to fan the opening rocks sideways.
        right = Vector3.Cross(Vector3.up, dir);

        H0 = radial ? 17f : 7.5f; H1 = radial ? 9f : 4.5f;
        // E.g. half = 45° gives N = 30 columns 3° apart, matching 120 columns over 360° on the
        // ring; narrow cones are held at 16 columns.
        N = radial ? 120 : Mathf.Max(16, Mathf.RoundToInt(half * 2f / 3f));  // same chord spacing as the radial ring
        ground = new float[N + 1]; groundIn = new float[N + 1];

        // Refraction curtain at the leading face.
        Material distort = PainFx.Distort;
        // The curtain uses PainFx.Distort when it is available and falls back to PainFx.EdgeMat.
        curtain = NewStrip(out cv);
        var gCurtain = new GameObject("frontRefraction");
        gCurtain.transform.SetParent(transform, false);
        cf = gCurtain.AddComponent<MeshFilter>(); cf.sharedMesh = curtain;
        var crCurtain = gCurtain.AddComponent<MeshRenderer>();
        crCurtain.sharedMaterial = distort != null ? distort : PainFx.EdgeMat;
        crCurtain.shadowCastingMode = ShadowCastingMode.Off; crCurtain.receiveShadows = false;

        // A soft translucent sheet just behind the curtain.
        sheenM = Fx.Soft3D(Fx.AlphaTex(PressureFront.SheenTex), 0.4f, 3006, true);
        sheenM.SetColor("_TintColor", new Color(0.46f, 0.43f, 0.39f, 0.4f));
        sheet = NewStrip(out sv); sc = new Color[sv.Length];
        var gSheet = new GameObject("frontSheet");
        gSheet.transform.SetParent(transform, false);
        sf = gSheet.AddComponent<MeshFilter>(); sf.sharedMesh = sheet;
        var crSheet = gSheet.AddComponent<MeshRenderer>();
        crSheet.sharedMaterial = sheenM; crSheet.shadowCastingMode = ShadowCastingMode.Off; crSheet.receiveShadows = false;

        // Cloudy band following the front's height profile.
        bandM = Fx.Soft3D(Fx.AlphaTex(PressureFront.BandTex), 0.25f, 3004, true);
        bandM.SetColor("_TintColor", new Color(0.29f, 0.275f, 0.25f, 1f));
        band = NewBand(out bv, out bcol);
        var gBand = new GameObject("frontBand");
        gBand.transform.SetParent(transform, false);
        bf = gBand.AddComponent<MeshFilter>(); bf.sharedMesh = band;
        var crBand = gBand.AddComponent<MeshRenderer>();
        crBand.sharedMaterial = bandM; crBand.shadowCastingMode = ShadowCastingMode.Off; crBand.receiveShadows = false;

        // The two detail layers step back from the bright front and ride as translucent alpha shells.
        for (int k = 0; k < 2; k++)
        {
            // Shell 0 sits at queue 3003 below the band's 3004 and shell 1 at 3005 above it, so
            // the shells bracket the band.
            shM[k] = Fx.Soft3D(Fx.AlphaTex(PressureFront.BandTex), 0.25f, 3003 + k * 2, true);
            shM[k].SetColor("_TintColor", ShTint[k]);
            sh[k] = NewBand(out shv[k], out shc[k]);
            var go = new GameObject("frontShell" + k);
            go.transform.SetParent(transform, false);
            shF[k] = go.AddComponent<MeshFilter>(); shF[k].sharedMesh = sh[k];
            var cr = go.AddComponent<MeshRenderer>();
            cr.sharedMaterial = shM[k]; cr.shadowCastingMode = ShadowCastingMode.Off; cr.receiveShadows = false;
        }

        // The lip up-stroke and the displaced wake.
        try { BuildLipAndWake(); }
        catch (System.Exception e) { Plugin.Log.LogWarning("PAIN_FRONT layersAC " + e.Message); }

        // Runs after BuildLipAndWake so lipM exists; each tint is null-checked in case a build
        // step threw.
        if (!radial) AirLook();

        // Terrain-conformed crack decal, revealed cell by cell as the front passes.
        try
        {
            // A radial front with PressureFront.Fracture uses one of two fracture textures chosen
            // by WideFissures; every other case uses CrackTex.
            cracksM = Fx.AlphaTex(radial && PressureFront.Fracture
                ? (PressureFront.WideFissures ? FineFractureTex.Tex : FractureTex.Tex) : CrackTex.Tex);
            cracksM.renderQueue = 2991;
            // The decal covers about 0.97 R; its triangles are taken apart below and shown one
            // cell at a time.
            cracks = CataFx.GroundDecal(data.origin, R * 0.97f, cracksM, radial ? 30 : 22, 0.10f);
            cracks.transform.SetParent(transform, true);
            // Reset to world orientation after reparenting, so the mesh's local axes match world
            // axes for the angle test against dir below.
            cracks.transform.rotation = Quaternion.identity;
            crackMesh = cracks.GetComponent<MeshFilter>().sharedMesh;

            // Directional: cells outside the cone are dropped. The rest are sorted by distance from
            // the origin so they can be shown in order.
            int[] triAll = crackMesh.triangles; Vector3[] vAll = crackMesh.vertices;
            var keep = new List<KeyValuePair<float, int>>();
            // Triangles are read in groups of six indices per cell; the loop stops before a
            // partial group.
            for (int t = 0; t + 5 < triAll.Length; t += 6)
            {
                // Cell centre averaged from four of its six indices, then flattened to the ground
                // plane for the distance and angle tests.
                Vector3 c = (vAll[triAll[t]] + vAll[triAll[t + 1]] + vAll[triAll[t + 2]] + vAll[triAll[t + 5]]) * 0.25f;
                var f = new Vector3(c.x, 0f, c.z);
                // Cells within 2 m of the origin are kept whatever their angle, so the angle test
                // never runs on a tiny vector.
                if (!radial && f.magnitude > 2f && Vector3.Angle(f, dir) > half) continue;
                keep.Add(new KeyValuePair<float, int>(f.magnitude, t));
            }
            // Ascending distance, so the first k cells in crackTris are exactly those inside a
            // radius and LateUpdate can show a prefix.
            keep.Sort((a, b) => a.Key.CompareTo(b.Key));
            crackTris = new int[keep.Count * 6]; crackCellR = new float[keep.Count];
            for (int i = 0; i < keep.Count; i++)
            {
                crackCellR[i] = keep[i].Key;
                for (int k = 0; k < 6; k++) crackTris[i * 6 + k] = triAll[keep[i].Value + k];
            }
            // Start with no triangles; LateUpdate adds the sorted prefix as the front reaches each
            // cell.
            crackMesh.SetTriangles(new int[0], 0);   // revealed only as the front arrives
            // Bounds are set by hand to a 2.2 R cube around the local origin, covering the whole
            // decal whatever triangles are set.
            crackMesh.bounds = new Bounds(Vector3.zero, Vector3.one * R * 2.2f);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("PAIN_FRONT cracks " + e.Message); }

        // Two shakes at the origin: a strong 10 Hz one lasting 0.9 s (0.45 s directional), and a 6
        // Hz one at 35% amplitude whose duration is the whole travel time T.
        float shk = radial ? 8f : 2.6f;
        ShakeEmitter.CreateSimpleShakeEmitter(data.origin,
            new Wave { amplitude = shk, frequency = 10f }, radial ? 0.9f : 0.45f, R * 4f, true);
        ShakeEmitter.CreateSimpleShakeEmitter(data.origin,
            new Wave { amplitude = shk * 0.35f, frequency = 6f }, T, R * 4f, true);

        // Child that PlaceSnd moves every frame; all of this effect's sounds are attached to it.
        sndT = new GameObject("frontSnd").transform;
        sndT.SetParent(transform, false);
        lastFrontForSnd = PressureFront.Front(0f, T, R);
        PlaceSnd(lastFrontForSnd);
        if (radial)
        {
            Util.PlaySound("Play_Pain_S_ChibakuCrush", sndT.gameObject);
            Util.PlaySound("Play_Pain_S_FrontRoar", sndT.gameObject);
        }

        // A directional front launches its opening rocks only when the stage is found near its
        // origin's height.
        bool onGround = radial || GroundAt(data.origin, out _);
        int burst = radial ? 8 : 3;
        for (int i = 0; i < (onGround ? burst : 0); i++)
        {
            // Launch rocks outward: all around for the radial front, fanned along the cone otherwise.
            Vector2 o = UnityEngine.Random.insideUnitCircle.normalized;
            // Directional throws lean at most 0.6 of right to either side of dir before
            // normalizing, about ±31°.
            Vector3 d = radial ? new Vector3(o.x, 0, o.y) : (dir + right * o.x * 0.6f).normalized;
            RockKit.Throw(data.origin + Vector3.up * 1f + d * UnityEngine.Random.Range(1f, 3f),
                d * UnityEngine.Random.Range(12f, 26f) + Vector3.up * UnityEngine.Random.Range(10f, 22f),
                UnityEngine.Random.Range(0.8f, radial ? 2.6f : 1.4f),
                UnityEngine.Random.Range(3f, 4.5f));
        }

        // Seeds the speed estimate so the first LateUpdate measures from the launch position.
        lastFront = PressureFront.Front(0f, T, R);
        Plugin.Log.LogInfo("PAIN_FRONT " + (radial ? "radial" : "directional half=" + half.ToString("0"))
            + " R=" + R.ToString("0") + " T=" + T.ToString("0.0")
            + (radial ? "" : " groundAtOrigin=" + GroundAt(data.origin, out _)));
    }

    /// <summary>
    /// Each material is null-checked because lipM is missing when BuildLipAndWake threw.
    /// </summary>
    private void AirLook()
    {
        if (bandM) bandM.SetColor("_TintColor", AirBand);
        if (shM[0]) shM[0].SetColor("_TintColor", AirShell0);
        if (shM[1]) shM[1].SetColor("_TintColor", AirShell1);
        if (lipM) lipM.SetColor("_TintColor", AirLip);
        if (sheenM) sheenM.SetColor("_TintColor", AirSheet);
    }

    // Only the stage counts as ground. A directional front ignores ground far above or below its origin.
    private bool GroundAt(Vector3 p, out float y)
    {
        // The origin's height is returned when the ray misses.
        y = data.origin.y;
        // The ray starts 25 m above p and reaches 60 m down, so ground from 25 m above to 35 m
        // below p is found; a miss counts as ground only for the radial front.
        if (!Physics.Raycast(p + Vector3.up * 25f, Vector3.down, out var h, 60f, LayerIndex.world.mask,
            QueryTriggerInteraction.Ignore))
            return radial;
        y = h.point.y;
        // Directional accepts hits from 10 m below to 4 m above the origin; e.g. a ledge 6 m up is
        // rejected and the caller skips that spawn.
        return radial || (y >= data.origin.y - 10f && y <= data.origin.y + 4f);
    }

    // ------------------------------------------------------------------------------------------
    // END OF TRAVEL: a burst of dust around the final radius, drifting outward.
    // ------------------------------------------------------------------------------------------
    private bool endDust, endSnd;
    /// <summary>
    /// Called once from LateUpdate shortly before a radial front ends; puffs land between 0.86 R
    /// and 1.03 R.
    /// </summary>
    private void EndDust()
    {
        // E.g. lod 0.35 is raised to 0.5 and gives 130 puffs; lod 1 gives 260.
        int n = Mathf.RoundToInt(EndDustCount * Mathf.Max(0.5f, lod));
        for (int i = 0; i < n; i++)
        {
            Vector3 d = RandDir();
            float dist = R * UnityEngine.Random.Range(0.86f, 1.03f);
            // Each point snaps to the ground below it, falling back to the origin height on a
            // miss.
            Vector3 p = data.origin + d * dist; p.y = GroundY(p);
            Fx.One(PressureFront.EndDustPool,
                p + Vector3.up * UnityEngine.Random.Range(0.6f, 5.5f),
                d * UnityEngine.Random.Range(0.8f, 2.6f) + Vector3.up * UnityEngine.Random.Range(0.8f, 2.4f),
                UnityEngine.Random.Range(13f, 24f),
                EndDustLife * UnityEngine.Random.Range(0.9f, 1.15f), 0.4f);
        }
        Plugin.Log.LogInfo("PAIN_FRONT end dust n=" + n + " R=" + R.ToString("0")
            + " life=" + EndDustLife.ToString("0.0"));
    }

    /// <summary>
    /// Two-row ribbon of N+1 columns, even indices on the bottom and odd on top; vertices start at
    /// zero and LateUpdate fills them.
    /// </summary>
    private Mesh NewStrip(out Vector3[] verts)
    {
        var m = new Mesh(); m.MarkDynamic();
        verts = new Vector3[(N + 1) * 2];
        var uv = new Vector2[verts.Length];
        var tris = new List<int>();
        for (int i = 0; i <= N; i++)
        {
            // U tiles 8 times around the ring or 3 times across the cone.
            uv[i * 2] = new Vector2(i / (float)N * (radial ? 8f : 3f), 0f);
            uv[i * 2 + 1] = new Vector2(i / (float)N * (radial ? 8f : 3f), 1f);
            if (i > 0)
            {
                int k = i * 2;
                // Four triangles per column gap: the quad in both windings, so the ribbon shows
                // from both sides.
                tris.AddRange(new[] { k - 2, k - 1, k, k, k - 1, k + 1, k - 2, k, k - 1, k, k + 1, k - 1 });
            }
        }
        m.vertices = verts; m.uv = uv; m.SetTriangles(tris, 0);
        // Fixed 1000 m bounds, since vertex positions are rewritten each frame without recomputing
        // bounds.
        m.bounds = new Bounds(Vector3.zero, Vector3.one * 1000f);
        return m;
    }

    // World angle of column i, measured from the travel axis in the directional case; a full circle
    // for the radial front.
    private float Ang(int i) => radial
        ? i / (float)N * Mathf.PI * 2f
        : (i / (float)N - 0.5f) * 2f * half * Mathf.Deg2Rad;

    // Travelling humps along the arc, shared by the band rows and the lip.
    static float Scal(float ang, float age, float ph)
        => 0.5f + 0.30f * Mathf.Sin(ang * 9f + age * 0.8f + ph)
                + 0.20f * Mathf.Sin(ang * 23f - age * 1.4f + ph * 2.3f);

    // One closed ribbon per band: heights from the band profile, wobbling with travelling humps.
    private void FillBand(Vector3[] v, Color[] col, float W, float Ws, float back, float Hs,
                          float ph, float aMul, float bvis, float age, float front)
    {
        // Vertex i*rows+k is row k of column i, from the back row to the leading edge, matching
        // NewBand's layout.
        int rows = BandOff.Length;
        for (int i = 0; i <= N; i++)
        {
            Vector3 dv = Dir(i);
            // Directional columns fade in over the 7 columns nearest each cone edge; the ring has
            // no edges.
            float fade = radial ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(i, N - i) / 7f));
            float e = Ang(i);
            float wig, scal;
            if (radial)
            {
                // Radial wobble spans about 0.34 to 1.22 and is phased by angle, so its humps grow
                // with the ring.
                wig = 0.78f + 0.20f * Mathf.Sin(e * 5f + age * 1.3f + ph)
                    + 0.14f * Mathf.Sin(e * 11f - age * 2.1f + 1.7f + ph * 1.9f)
                    + 0.10f * Mathf.Sin(e * 23f + age * 3.3f + ph * 0.7f);
            }
            else
            {
                // Directional: the wobble is spaced by arc length along the current front radius.
                float Fs = e * Mathf.Max(front, 4f);
                // Using arc length Fs keeps hump size in metres: the two terms repeat about every
                // 15 m and 8 m along the arc, for a range of about 0.70 to 1.02.
                wig = 0.86f + 0.10f * Mathf.Sin(Fs / 2.4f + age * 1.3f + ph)
                    + 0.06f * Mathf.Sin(Fs / 1.3f - age * 2.0f + ph * 1.9f);
            }
            // Scal spans 0 to 1 (0.5 ± 0.3 ± 0.2); it pushes the crest rows forward and brightens
            // row 5.
            scal = Scal(e, age, ph);
            for (int k = 0; k < rows; k++)
            {
                // Row depth behind the front, e.g. with Ws 20 and back 0: row 0 at 20 m, row 4 at
                // 2 m, row 6 0.4 m ahead.
                float depth = BandOff[k] * Ws + back * W;
                if (k >= 5) depth -= (scal - 0.35f) * 0.10f * W;   // crest blobs lead the humps
                // Clamped at the origin, so early on the back rows gather on it instead of
                // crossing to the other side.
                Vector3 p = data.origin + dv * Mathf.Max(0f, front - depth);
                // Ground blends from the front sample to the groundIn sample by depth over W; e.g.
                // depth 10 with W 20 takes the midpoint.
                float gy = Mathf.Lerp(ground[i], groundIn[i], Mathf.Clamp01(depth / Mathf.Max(0.1f, W)));
                // Vertices are stored as offsets from this object's position.
                v[i * rows + k] = new Vector3(p.x, gy + 0.15f + BandH[k] * Hs * wig * bvis, p.z) - transform.position;
                // Row 5 alpha follows the humps from 0.6 to 1.0; directional rows also take
                // DirFade.
                float a = BandA[k] * fade * bvis * aMul * (k == 5 ? 0.6f + 0.4f * scal : 1f)
                    * (radial ? 1f : DirFade[k]);
                float shade = RowShade[k];
                col[i * rows + k] = new Color(shade, shade, shade, a);
            }
        }
    }

    /// <summary>
    /// Grid of N+1 columns by BandOff.Length rows in column-major order, the layout FillBand writes
    /// and the lip also uses.
    /// </summary>
    private Mesh NewBand(out Vector3[] verts, out Color[] cols)
    {
        int rows = BandOff.Length;
        var m = new Mesh(); m.MarkDynamic();
        verts = new Vector3[(N + 1) * rows];
        cols = new Color[verts.Length];
        var uv = new Vector2[verts.Length];
        var tris = new List<int>();
        for (int i = 0; i <= N; i++)
        {
            for (int k = 0; k < rows; k++)
            {
                // V runs 0 to 6 from the back row to the front row; U tiles 52 times around the
                // ring or 9 across the cone.
                uv[i * rows + k] = new Vector2(i / (float)N * (radial ? 52f : 9f), k / (rows - 1f) * 6f);
                if (i > 0 && k > 0)
                {
                    int a = (i - 1) * rows + (k - 1), b = i * rows + (k - 1);
                    // Each cell is added in both windings, giving a double-sided surface.
                    tris.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1, a, a + 1, b, a + 1, b + 1, b });
                }
            }
        }
        m.vertices = verts; m.uv = uv; m.colors = cols; m.SetTriangles(tris, 0);
        m.bounds = new Bounds(Vector3.zero, Vector3.one * 1000f);
        return m;
    }

    // Smooth a ground height array in place: clamp around the origin height, remove single-column
    // spikes, then blur with the neighbours.
    private void Despike(float[] g)
    {
        // n is N+1; on the ring the last column repeats the first, so neighbours wrap modulo n-1:
        // with n = 121, column 0 gets neighbours 119 and 1, and column 120 the same pair.
        int n = g.Length;
        // Heights are held to origin.y - dn .. origin.y + up before smoothing; the ring allows 30
        // m down and 5 m up, the cone 10 m and 3 m.
        float up = radial ? 5f : 3f, dn = radial ? 30f : 10f;
        for (int i = 0; i < n; i++) { g[i] = Mathf.Clamp(g[i], data.origin.y - dn, data.origin.y + up); tmpG[i] = g[i]; }
        for (int i = 0; i < n; i++)
        {
            int a = radial ? (i - 1 + n - 1) % (n - 1) : Mathf.Max(0, i - 1);
            int b = radial ? (i + 1) % (n - 1) : Mathf.Min(n - 1, i + 1);
            float mean = (tmpG[a] + tmpG[b]) * 0.5f;
            // A column counts as a spike when it differs from both neighbours by more than 2.5 m
            // in the same direction: 0, 4, 0 becomes 0, 0, 0, while a 0, 4, 8 slope is kept.
            if (Mathf.Abs(tmpG[i] - tmpG[a]) > 2.5f && Mathf.Abs(tmpG[i] - tmpG[b]) > 2.5f
                && Mathf.Sign(tmpG[i] - tmpG[a]) == Mathf.Sign(tmpG[i] - tmpG[b])) g[i] = mean;
        }
        for (int i = 0; i < n; i++) tmpG[i] = g[i];   // second pass: spread over neighbouring spots
        for (int i = 0; i < n; i++)
        {
            int a = radial ? (i - 1 + n - 1) % (n - 1) : Mathf.Max(0, i - 1);
            int b = radial ? (i + 1) % (n - 1) : Mathf.Min(n - 1, i + 1);
            // 1-2-1 blur: half the column plus a quarter of each neighbour, read from the
            // spike-free copy.
            g[i] = tmpG[i] * 0.5f + (tmpG[a] + tmpG[b]) * 0.25f;
        }
    }

    // Place the sound source toward the front on the camera's side, at most 14 m from the camera.
    private void PlaceSnd(float front)
    {
        // Without a camera the source rests at the origin.
        if (!sndT) return;
        var cam = Fx.Cam();
        if (!cam) { sndT.position = data.origin; return; }
        Vector3 cp = cam.transform.position;
        // Direction from the origin toward the camera, so the chosen front point is the one facing
        // the listener.
        Vector3 f = Aim.Flat(cp - data.origin);
        if (!radial && Vector3.Angle(f, dir) > half) f = dir;  // outside the cone: use the travel axis
        Vector3 want = data.origin + f * front, to = want - cp;
        // Clamped to 14 m from the camera along that line; e.g. camera 40 m out and front at 10 m
        // puts the target 30 m away and the source 14 m from the camera.
        sndT.position = cp + to.normalized * Mathf.Min(to.magnitude, 14f);
    }

    /// <summary>
    /// Unit horizontal direction of column i: around the circle for the ring, or swept from -half
    /// to +half degrees about dir.
    /// </summary>
    private Vector3 Dir(int i)
    {
        if (radial)
        {
            float a = i / (float)N * Mathf.PI * 2f;
            return new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
        }
        return Quaternion.AngleAxis(Mathf.Lerp(-half, half, i / (float)N), Vector3.up) * dir;
    }

    /// <summary>
    /// Random direction over the same range as Dir, for scattered spawns.
    /// </summary>
    private Vector3 RandDir()
    {
        if (radial)
        {
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            return new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
        }
        return Quaternion.AngleAxis(UnityEngine.Random.Range(-half, half), Vector3.up) * dir;
    }

    /// <summary>
    /// The same ray as GroundAt with no range check, returning the origin height on a miss.
    /// </summary>
    private float GroundY(Vector3 p)
    {
        return Physics.Raycast(p + Vector3.up * 25f, Vector3.down, out var h, 60f, LayerIndex.world.mask,
            QueryTriggerInteraction.Ignore) ? h.point.y : data.origin.y;
    }

    // Tileable value noise: a sum of smoothly interpolated random grids, one per octave.
    private static Texture2D Noise(int W, int H, int seed, int[] gx, int[] gy, float[] amp)
    {
        // Each octave is a random grid sampled with wrap-around, so the texture tiles; amp values
        // that sum to 1 keep results within 0..1.
        var tex = new Texture2D(W, H, TextureFormat.RGBA32, true);
        tex.wrapMode = TextureWrapMode.Repeat;
        var rng = new System.Random(seed);
        var px = new Color[W * H];
        var grids = new float[gx.Length][];
        for (int k = 0; k < gx.Length; k++)
        {
            grids[k] = new float[gx[k] * gy[k]];
            for (int j = 0; j < grids[k].Length; j++) grids[k][j] = (float)rng.NextDouble();
        }
        for (int y = 0; y < H; y++)
        {
            for (int x = 0; x < W; x++)
            {
                float v = 0f;
                for (int k = 0; k < gx.Length; k++)
                {
                    float fx = x / (float)W * gx[k];
                    float fy = y / (float)H * gy[k];
                    int x0 = (int)fx, y0 = (int)fy;
                    // Smoothstep weights hide the straight edges of the grid cells.
                    float tx = Mathf.SmoothStep(0f, 1f, fx - x0);
                    float ty = Mathf.SmoothStep(0f, 1f, fy - y0);
                    int x1 = (x0 + 1) % gx[k], y1 = (y0 + 1) % gy[k];
                    x0 %= gx[k]; y0 %= gy[k];
                    float[] g = grids[k];
                    int w = gx[k];
                    v += amp[k] * Mathf.Lerp(Mathf.Lerp(g[y0 * w + x0], g[y0 * w + x1], tx),
                                             Mathf.Lerp(g[y1 * w + x0], g[y1 * w + x1], tx), ty);
                }
                // The same value goes into all four channels; callers remap it.
                px[y * W + x] = new Color(v, v, v, v);
            }
        }
        tex.SetPixels(px);
        return tex;
    }

    // The lip: a dark raised stroke riding just behind the front.
    private static readonly float[] LipOff = { -0.5f, 0f, 0.35f, 1.0f };
    /// <summary>
    /// LipOff is in units of the lip width lw: -0.5 lies ahead of the front and 1.0 a full width
    /// behind; LipH and LipA peak on the row at the front.
    /// </summary>
    private static readonly float[] LipH = { 0.02f, 1f, 0.45f, 0.05f };
    private static readonly float[] LipA = { 0f, 0.96f, 0.7f, 0f };

    /// <summary>
    /// Built once on first use and shared by every instance.
    /// </summary>
    private static Texture2D tornTex;
    private static Texture2D lipTex;

    /// <summary>
    /// Everything is recomputed from age; moving splits the method into fades that always run and
    /// emitters that run only while age &lt; T.
    /// </summary>
    private void LateUpdate()
    {
        float age = Age;
        float front = PressureFront.Front(age, T, R);
        float u = Mathf.Clamp01(age / T);
        bool moving = age < T;

        PlaceSnd(front);
        // Skipped on a zero time step; otherwise each frame moves the estimate halfway toward the
        // instantaneous speed.
        if (Time.deltaTime > 0.0001f)
            frontSpeed = Mathf.Lerp(frontSpeed, (front - lastFront) / Time.deltaTime, 0.5f);
        lastFront = front;

        var cam = Fx.Cam();
        // Detail stays full within 110 m of the front line (camera-to-origin distance minus
        // front), halves at 220 m, and stops at 0.35.
        if (cam) lod = Mathf.Clamp(1.5f - Mathf.Abs(Vector3.Distance(cam.transform.position, data.origin) - front) / 220f,
                                   0.35f, 1f);
        // Crest height lerps H0 to H1 over travel and grows in over the first 0.12 s; e.g. the
        // ring starts at 17 m and ends at 9 m.
        float Hb = Mathf.Lerp(H0, H1, u) * Mathf.Clamp01(age / 0.12f);
        // Curtain and sheet visibility: full while moving, reaching zero 0.35 s after T.
        float liveA = moving ? 1f : Mathf.Clamp01(1f - (age - T) / 0.35f);

        // Ground is resampled on even frames, and on every frame during the first 0.1 s so the
        // arrays hold real heights before the meshes read them.
        if ((Time.frameCount % 2 == 0) || age < 0.1f)
        {
            for (int i = 0; i <= N; i++) ground[i] = GroundY(data.origin + Dir(i) * front);
            Despike(ground);
        }

        // Curtain and sheet along the front.
        for (int i = 0; i <= N; i++)
        {
            Vector3 d = Dir(i);
            Vector3 mid = data.origin + d * front;
            float fade = radial ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(i, N - i) / 7f));
            float pg = ground[i] - 0.5f;                                  // just under the front

            cv[i * 2] = new Vector3(mid.x, pg, mid.z) - transform.position;
            // Radial crest is Hb; directional scales it by AirCurtainH and by Perlin noise between
            // 55% and 100% along the front.
            float crest = radial ? Hb
                : Hb * AirCurtainH * (0.55f + 0.45f * Mathf.PerlinNoise(i * 0.13f + age * 1.1f, age * 0.7f + 7.3f));
            float ch = crest * fade * liveA;
            // The top edge leans forward by 18% of the crest.
            cv[i * 2 + 1] = new Vector3(mid.x, pg + ch, mid.z) - transform.position + d * crest * 0.18f;

            // The sheet stands 2.2 m plus a tenth of Hb behind the curtain, its top pushed forward
            // by 0.3 Hb.
            Vector3 s = mid - d * (2.2f + Hb * 0.1f);
            sv[i * 2] = new Vector3(s.x, pg, s.z) - transform.position;
            float bil = 0.6f + 0.4f * Mathf.PerlinNoise(i * 0.09f + age * 0.8f, age * 0.5f + (radial ? 0f : 3.1f));
            sv[i * 2 + 1] = new Vector3(s.x, pg + Hb * 0.8f * bil * fade * liveA, s.z) - transform.position
                + d * Hb * 0.3f;
            float a = 0.26f * liveA * fade * Mathf.Clamp01(age / 0.15f);
            // Alpha sits on the bottom edge only, so the sheet fades toward its top.
            sc[i * 2] = new Color(1f, 1f, 1f, a); sc[i * 2 + 1] = new Color(1f, 1f, 1f, 0f);
        }
        curtain.vertices = cv; curtain.RecalculateNormals();
        sheet.vertices = sv; sheet.colors = sc;

        // Cloudy band: the wall rises behind the front.
        float Ws = Mathf.Min(radial ? Mathf.Lerp(12f, 30f, u) : Mathf.Lerp(5f, 10f, u),
                             front * (radial ? 0.32f : 0.5f));
        // Ws grows over travel but is capped by the front distance, e.g. a radial front at 10 m
        // gets 3.2 instead of 12; Wb equals it and sets where groundIn is sampled.
        float Wb = Ws;

        // Band height shrinks over travel, 9 to 6 m radial and 4.2 to 3.2 m directional before
        // AirBandH.
        float Hs = radial ? Mathf.Lerp(9f, 6f, u) : Mathf.Lerp(4.2f, 3.2f, u);

        if ((Time.frameCount % 2 == 0) || age < 0.1f)
        {
            for (int i = 0; i <= N; i++)
                groundIn[i] = GroundY(data.origin + Dir(i) * Mathf.Max(0f, front - Wb));
            Despike(groundIn);
        }

        // Band visibility ramps in over 0.2 s and out over 0.6 s after T.
        float bvis = Mathf.Clamp01(age / 0.2f) * (moving ? 1f : Mathf.Clamp01(1f - (age - T) / 0.6f));
        if (!radial) Hs *= AirBandH;
        FillBand(bv, bcol, Ws, Wb, 0f, Hs, 0f, radial ? 1f : AirBandA, bvis, age, front);
        band.vertices = bv; band.colors = bcol;
        // The texture scrolls mostly along V, which runs from the back row to the front.
        bandM.SetTextureOffset("_MainTex", new Vector2(age * 0.05f, -age * 0.9f));
        bf.gameObject.SetActive(bvis > 0.01f);

        for (int k = 0; k < 2; k++)
        {
            if (!sh[k]) continue;
            // Shells reuse Ws as the overall width, narrow the profile by ShW and step back by
            // ShBack of that width.
            FillBand(shv[k], shc[k], Ws, Ws * ShW[k], ShBack[k], Hs * ShH[k], ShPh[k], ShA[k] * (radial ? 1f : AirShellA), bvis, age, front);
            sh[k].vertices = shv[k]; sh[k].colors = shc[k];
            shM[k].SetTextureOffset("_MainTex", new Vector2(age * (0.04f + 0.03f * k) + k * 0.37f, -age * ShScroll[k]));
            shF[k].gameObject.SetActive(bvis > 0.01f);
        }
        // Saved for the crest spray below.
        curHs = Hs;
        // lip is null when BuildLipAndWake threw, which also skips the wake and fissures.
        if (lip != null) UpdateLipAndWake(age, front, moving);

        // The curtain shows only for a directional front with AirRefract set, the sheet for any
        // directional front; the ring shows neither.
        bool air = !radial && AirRefract;
        cf.gameObject.SetActive(air && liveA > 0.01f);
        sf.gameObject.SetActive(!radial && liveA > 0.01f);
        sheenM.SetTextureOffset("_MainTex", new Vector2(-age * 0.35f, 0f));

        // Cracks: show every cell the front has passed.
        float fadeA = Mathf.Clamp01((life - 2.2f - age) / 3.5f);
        // crackTris is null when the decal build threw.
        if (crackTris != null)
        {
            // The scan resumes at crackShown and stops at the first cell not yet 1.5 m inside the
            // front, so the shown set never shrinks.
            int want = crackShown;
            while (want < crackCellR.Length && crackCellR[want] < front - 1.5f) want++;
            if (want != crackShown)
            {
                crackShown = want;
                // The triangle array is replaced only when the count changes.
                var sub = new int[want * 6];
                System.Array.Copy(crackTris, sub, sub.Length);
                crackMesh.SetTriangles(sub, 0);
            }
            // Directional cracks keep zero alpha; radial ones peak at 0.22 and follow fadeA, which
            // falls from 1 to 0 over the 3.5 s ending 2.2 s before life.
            cracksM.SetColor("_TintColor", new Color(0.75f, 0.68f, 0.6f, fadeA * (radial ? 0.22f : 0f)));
        }
        if (craterM) craterM.SetColor("_TintColor", new Color(1f, 1f, 1f, Mathf.Clamp01(age / 0.4f) * fadeA * 0.7f));

        // Fires once, EndDustLead seconds before a radial front ends.
        if (radial && !endDust && age >= T - EndDustLead) { endDust = true; EndDust(); }
        if (!moving)
        {
            // After T the closing rumble plays once for the ring, and every live emitter below is
            // skipped.
            if (!endSnd && radial) { endSnd = true; Util.PlaySound("Play_Pain_S_ChibakuRumble", sndT.gameObject); }
            return;
        }

        // ------- live play -------
        float frontFrac = front / R;
        float lifeMul = Mathf.Lerp(1f, 0.5f, frontFrac);   // particles near the end of travel live shorter

        if (Time.time >= nextEmit)
        {
            nextEmit = Time.time + 0.033f;
            // Length of the front line, full circle or cone arc; e.g. a radial front at 30 m gives
            // 188 m and about 19 torrent puffs per tick at lod 1.
            float circ = radial ? 2f * Mathf.PI * front : 2f * half * Mathf.Deg2Rad * front;
            // Clamped to 2..46 per tick radial and 1..8 directional.
            int n = Mathf.Clamp(Mathf.RoundToInt(circ * (radial ? 0.10f : 0.22f * AirTorrent) * lod), radial ? 2 : 1, radial ? 46 : 8);
            float topB = Mathf.Lerp(H0, H1, u);   // current crest height
            for (int i = 0; i < n; i++)
            {
                Vector3 d = RandDir();
                float behind = front - UnityEngine.Random.Range(0f, radial ? 16f : 2.5f);
                Vector3 p = data.origin + d * behind;
                // The ring always snaps to ground; a directional front skips points whose ground
                // is out of range, with GroundAt writing p.y.
                if (radial) p.y = GroundY(p);
                else if (!GroundAt(p, out p.y)) continue;
                // Throw speed has a 6 m/s floor and is scaled 0.45 to 1.05.
                float throwv = Mathf.Max(frontSpeed, 6f) * UnityEngine.Random.Range(0.45f, 1.05f);
                // Radial puffs grow with travel, from 0.8 at the origin to 1.7 at R.
                float reach = radial ? 0.8f + 0.9f * frontFrac : 1f;   // near beads thrown short

                if (radial) Fx.One(PressureFront.Torrent,
                    p + Vector3.up * UnityEngine.Random.Range(0.4f, topB * 0.42f),
                    d * throwv + Vector3.up * UnityEngine.Random.Range(0.3f, 3.5f),
                    UnityEngine.Random.Range(9f, 21f) * reach, UnityEngine.Random.Range(0.8f, 1.6f) * lifeMul, 0.4f);
                else Fx.One(PressureFront.Torrent,   // directional: low lateral spray
                    p + Vector3.up * UnityEngine.Random.Range(0.15f, 0.6f),
                    d * throwv * 0.8f + Vector3.up * UnityEngine.Random.Range(0.1f, 0.5f),
                    UnityEngine.Random.Range(1.4f, 2.8f), UnityEngine.Random.Range(0.35f, 0.6f), 0.4f);
            }

            // Spray from the crests along the radial front.
            int crown = radial ? Mathf.Clamp(Mathf.RoundToInt(circ * 0.055f * lod), 1, 24) : 0;
            // Crest spray count is 5.5% of the arc length, 1 to 24, and only the ring uses it.
            for (int i = 0; i < crown; i++)
            {
                Vector3 d = RandDir();
                float behind = front - UnityEngine.Random.Range(0f, radial ? 5f : 1.8f);
                Vector3 p = data.origin + d * behind;
                p.y = GroundY(p);
                float throwv = Mathf.Max(frontSpeed, 6f) * UnityEngine.Random.Range(0.55f, 0.95f);
                // Launched 0.6 to 1.5 times curHs above the ground, the band height from this
                // frame.
                Fx.One(PressureFront.Torrent, p + Vector3.up * UnityEngine.Random.Range(curHs * 0.6f, curHs * 1.5f),
                    d * throwv + Vector3.up * UnityEngine.Random.Range(1.2f, radial ? 4.5f : 2.6f),
                    UnityEngine.Random.Range(radial ? 10f : 4f, radial ? 19f : 7.5f) * (radial ? 0.8f + 0.7f * frontFrac : 1f),
                    UnityEngine.Random.Range(0.7f, 1.25f) * lifeMul, 0.4f);
            }

            // Soft dirt haze trailing behind.
            if (UnityEngine.Random.value < 0.6f * lod)
            {
                Vector3 d = RandDir();
                // Haze spawns between 25% and 90% of the front distance, behind the front.
                Vector3 p = data.origin + d * front * UnityEngine.Random.Range(0.25f, 0.9f);
                if (GroundAt(p, out p.y))
                    Fx.One(PressureFront.Haze, p + Vector3.up * UnityEngine.Random.Range(0.5f, 2.5f),
                        d * UnityEngine.Random.Range(0.5f, 2f), UnityEngine.Random.Range(radial ? 9f : 4f, radial ? 16f : 7f),
                        UnityEngine.Random.Range(1.4f, 2.4f) * lifeMul, 0.1f);
            }
        }

        // Rock fragments thrown from just behind the front.
        if (Time.time >= nextRock)
        {
            // Once the cap is reached nextRock stops advancing and no more rocks are thrown.
            if (rocks < (radial ? 150 : 30))
            {
                // The interval shortens with lod, with a 0.4 floor on the divisor: radial 0.022 s
                // at lod 1 and 0.055 s at lod 0.35.
                nextRock = Time.time + (radial ? 0.022f : 0.05f) / Mathf.Max(0.4f, lod);
                rocks++;
                Vector3 d = RandDir();
                Vector3 p = data.origin + d * (front - UnityEngine.Random.Range(0f, radial ? 14f : 4f));
                // rocks counts attempts, so misses also use up the cap; radial rock size grows up
                // to 2.2 times toward the end of travel.
                if (GroundAt(p, out p.y))
                    RockKit.Throw(p + Vector3.up * 0.7f,
                        d * Mathf.Max(frontSpeed, 8f) * UnityEngine.Random.Range(0.6f, 1.1f)
                            + Vector3.up * UnityEngine.Random.Range(3f, 9f),
                        UnityEngine.Random.Range(0.6f, radial ? 2.2f : 1.3f) * (radial ? 1f + 1.2f * front / R : 1f),
                        UnityEngine.Random.Range(2.5f, 3.8f));
            }
        }

        if (Time.time >= nextHit)
        {
            // Every 0.05 s, 4 contact points on a radial front or 2 on a directional one; one in
            // ten makes ground dust, the rest torrent puffs.
            nextHit = Time.time + 0.05f;
            int n = radial ? 4 : 2;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = RandDir();
                Vector3 p = data.origin + d * front;
                if (!GroundAt(p, out p.y)) continue;
                // Contact dust at the leading face.
                if (UnityEngine.Random.value < 0.1f)
                    PainFx.GroundDust(p, d, radial ? 6f + 6f * (front / R) : 3f, 1, Mathf.Max(frontSpeed * 0.6f, 6f));
                else
                    Fx.One(PressureFront.Torrent,
                        p + Vector3.up * UnityEngine.Random.Range(0.5f, 2f),
                        d * Mathf.Max(frontSpeed * 0.6f, 6f) + Vector3.up * UnityEngine.Random.Range(0.5f, 2f),
                        radial ? 6f + 6f * (front / R) : 3f, UnityEngine.Random.Range(0.6f, 1.1f), 0.4f);
            }
        }

        // Rumble while the radial front travels.
        if (radial && Time.time >= nextSnd)
        {
            // One cue every 0.55 s, the rumble cue during the first 0.3 s and the rock cue after
            // that.
            nextSnd = Time.time + 0.55f;
            Vector3 p = data.origin + RandDir() * front;
            Util.PlaySound(age < 0.3f ? "Play_Pain_S_ChibakuRumble" : "Play_Pain_S_ChibakuRock", sndT.gameObject);
        }
    }

    /// <summary>
    /// Releases the meshes and materials this component keeps in fields, including the fissure
    /// set's parts and the crack decal mesh.
    /// </summary>
    private void OnDestroy()
    {
        if (curtain) Object.Destroy(curtain); if (sheet) Object.Destroy(sheet); if (sheenM) Object.Destroy(sheenM);
        if (band) Object.Destroy(band); if (bandM) Object.Destroy(bandM);
        for (int k = 0; k < 2; k++) { if (sh[k]) Object.Destroy(sh[k]); if (shM[k]) Object.Destroy(shM[k]); }
        if (lip) Object.Destroy(lip); if (lipM) Object.Destroy(lipM);
        if (wake) Object.Destroy(wake); if (wakeM) Object.Destroy(wakeM);
        if (restMat) Object.Destroy(restMat);
        if (cracksM) Object.Destroy(cracksM); if (craterM) Object.Destroy(craterM);
        if (fiss != null)
        {
            if (fiss.mesh) Object.Destroy(fiss.mesh);
            if (fiss.mat) Object.Destroy(fiss.mat);
            if (fiss.rubMat) Object.Destroy(fiss.rubMat);
            if (fiss.plateMat) Object.Destroy(fiss.plateMat);
            if (fiss.lip != null) { if (fiss.lip.mesh) Object.Destroy(fiss.lip.mesh); if (fiss.lip.mat) Object.Destroy(fiss.lip.mat); }
        }
        if (crackMesh) Object.Destroy(crackMesh);
    }

    // Torn grey sheet texture for the wake: coarse noise swathes, lightly tinted.
    public static Texture2D TornTex
    {
        get
        {
            // Cached: built on the first read, then returned.
            if (tornTex) return tornTex;
            // Three octaves with amplitudes summing to 1; grid counts 16x5, 40x14 and 96x36 on a
            // 256x128 texture.
            tornTex = Noise(256, 128, 31, new[] { 16, 40, 96 }, new[] { 5, 14, 36 }, new[] { 0.50f, 0.30f, 0.20f });
            var px = tornTex.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                float g = px[i].r;
                // Brightness 0.25..0.85 with green at 0.9 and blue at 0.8 of it; alpha 0.27..0.97,
                // e.g. g = 0.4 gives 0.55.
                float v = 0.55f + 0.60f * (g - 0.5f);
                px[i] = new Color(v, v * 0.9f, v * 0.8f, Mathf.Clamp01(0.55f + 0.70f * (g - 0.4f)));
            }
            // Apply(true) uploads the pixels and rebuilds the mipmaps Noise created.
            tornTex.SetPixels(px); tornTex.Apply(true);
            return tornTex;
        }
    }

    // Soft crest texture for the lip: two noise octaves only.
    public static Texture2D LipTex
    {
        get
        {
            if (lipTex) return lipTex;
            // Two octaves, 12x2 and 32x6, on a 256x64 texture.
            lipTex = Noise(256, 64, 41, new[] { 12, 32 }, new[] { 2, 6 }, new[] { 0.6f, 0.4f });
            var px = lipTex.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                float g = px[i].r;
                float v = 0.7f + 0.5f * (g - 0.5f);
                // Brightness 0.45..0.95 and alpha 0.6..1, so the lip texture stays mostly opaque.
                px[i] = new Color(v, v * 0.96f, v * 0.9f, Mathf.Clamp01(0.8f + 0.4f * (g - 0.5f)));
            }
            lipTex.SetPixels(px); lipTex.Apply(true);
            return lipTex;
        }
    }

    /// <summary>
    /// Builds both cached textures ahead of the first cast.
    /// </summary>
    public static void PrewarmWake()
    {
        _ = TornTex; _ = LipTex;
    }

    // Lip up-stroke along the front, and the wake: rings that settle onto the ground as the front passes.
    private void UpdateLipAndWake(float age, float front, bool moving)
    {
        // Lip visibility ramps in over 0.15 s and out over 0.4 s after T.
        float vis = Mathf.Clamp01(age / 0.15f) * (moving
            ? 1f : Mathf.Clamp01(1f - (age - T) / 0.4f));
        // Radial lip height falls from 2.2 to 1.6 m over travel; directional is 1.1 m times
        // AirLipH.
        float lh = radial ? Mathf.Lerp(2.2f, 1.6f, front / R) : 1.1f * AirLipH;
        float lw = radial ? 4.5f : 2.2f;
        int rows = LipOff.Length;
        for (int i = 0; i <= N; i++)
        {
            Vector3 d = Dir(i);
            float edge = radial ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(i, N - i) / 7f));
            float gy = ground[i];
            float scal = Scal(Ang(i), age, 0.9f);
            // Alpha follows the humps between 0.72 and 1.0.
            edge *= 0.72f + 0.28f * scal;
            for (int k = 0; k < rows; k++)
            {
                // Each row sits LipOff*lw behind the front, shifted by the hump: radial lw 4.5
                // puts rows from 2.25 m ahead to 4.5 m behind, all moved -1.2 to +1.8 m by scal.
                Vector3 p = data.origin + d * Mathf.Max(0f, front - LipOff[k] * lw + (scal - 0.4f) * (radial ? 3f : 1f));
                // Every row rests on the ground height sampled at the front for that column.
                lv[i * rows + k] = new Vector3(p.x, gy + 0.1f + LipH[k] * lh * vis, p.z) - transform.position;
                lcol[i * rows + k] = new Color(1f, 1f, 1f, LipA[k] * edge * vis * (radial ? 1f : AirLipA));
            }
        }
        lip.vertices = lv; lip.colors = lcol;
        lipM.SetTextureOffset("_MainTex", new Vector2(age * 0.03f, -age * 1.4f));
        lf.gameObject.SetActive(vis > 0.01f);

        // Each ring settles onto the ground once, when it comes within 9 m (5 m directional) of
        // the front; e.g. R 60 gives 61 rings 0.98 m apart.
        for (int r = 0; r <= wRings; r++)
        {
            if (ringDone[r]) continue;
            float ringR = wakeR * r / wRings;
            // Rings are ordered by radius, so the first unreached ring ends the pass.
            if (ringR > front + (radial ? 9f : 5f)) break;         // rings fill in as the front arrives
            ringDone[r] = true;
            for (int s = 0; s <= wSegs; s++)
            {
                int idx = r * (wSegs + 1) + s;
                Vector3 b = wv[idx] + transform.position;
                bool onGround = GroundAt(b, out float gh);
                // Height is held within a band around the origin, and a miss uses the origin
                // height.
                float y = Mathf.Clamp(onGround ? gh : data.origin.y,
                    data.origin.y - (radial ? 30f : 10f), data.origin.y + (radial ? 7f : 4f));
                wv[idx] = new Vector3(b.x, y + 0.3f, b.z) - transform.position;
                // Directional vertices with no valid ground stay hidden for the rest of the
                // effect.
                if (!radial && !onGround) { wSteep[idx] = true; wakeHidden++; }
            }
            if (r > 0)
                for (int s = 0; s <= wSegs; s++)
                {
                    int cur = r * (wSegs + 1) + s, far = cur - (wSegs + 1);
                    // a steep drop between neighbours hides the faces around it
                    float drop = Mathf.Abs(wv[cur].y - wv[far].y);
                    if (s > 0) drop = Mathf.Max(drop, Mathf.Abs(wv[cur].y - wv[cur - 1].y));
                    // A jump over 2.5 m to the inner ring or the previous segment hides both
                    // vertices, and along the ring the neighbour as well.
                    if (drop > 2.5f) { wSteep[cur] = true; wSteep[far] = true; if (s > 0) wSteep[cur - 1] = true; }
                }
            // Uploaded after each settled ring.
            wake.vertices = wv;

            // Leave a few rocks lying on the ground along this ring.
            if (r > 0 && rest.Count < (radial ? 70 : 16))
            {
                // Radial places 3 rocks on even rings; directional places 1 on rings not divisible
                // by 3.
                int n = radial ? (r % 2 == 0 ? 3 : 0) : (r % 3 != 0 ? 1 : 0);
                for (int i = 0; i < n; i++)
                {
                    Vector3 pd = RandDir();
                    Vector3 center = data.origin + pd * (ringR
                        + UnityEngine.Random.Range(-wakeR / wRings * 0.5f, wakeR / wRings * 0.5f));
                    // Each rock needs a hit within 12 m of the origin height, otherwise it is
                    // skipped.
                    if (!Physics.Raycast(center + Vector3.up * 25f, Vector3.down, out var hit, 60f,
                            LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        || Mathf.Abs(hit.point.y - data.origin.y) >= 12f) continue;
                    Mesh[] chunks = RockKit.Chunks;
                    var rock = new GameObject("PainRestRock");
                    rock.transform.SetParent(transform, true);
                    // Lifted 5 cm off the surface along its normal.
                    rock.transform.position = hit.point + hit.normal * 0.05f;
                    rock.transform.rotation = UnityEngine.Random.rotation;
                    float sc = UnityEngine.Random.Range(0.35f, radial ? 1.5f : 0.8f)
                        * (radial ? Mathf.Lerp(1.3f, 0.8f, ringR / R) : 1f);
                    rock.transform.localScale = Vector3.one * sc;
                    rock.AddComponent<MeshFilter>().sharedMesh = chunks[UnityEngine.Random.Range(0, chunks.Length)];
                    var mr = rock.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = restMat;
                    // Only rocks scaled above 0.7 cast shadows.
                    mr.shadowCastingMode = sc > 0.7f ? ShadowCastingMode.On : ShadowCastingMode.Off;
                    rest.Add(rock.transform);
                }
            }
        }

        float fade = radial ? 6.5f : 4f;   // the wake stays a while after the front stops
        // wakeVis holds 1 until fade seconds after T, then drops to 0 over 2 s (1.5 s
        // directional); resting rocks are scaled by Lerp(0.9, 1, wakeVis) each frame, so the
        // shrink compounds.
        float wakeVis = radial ? Mathf.Clamp01(1f - (age - T - fade) / 2f)
            : Mathf.Clamp01(1f - (age - T - fade) / 1.5f);
        for (int i = 0; i < wcol.Length; i++)
        {
            // A vertex is fully shown 5 m behind the front; e.g. a ring at 20 m with the front at
            // 22 m gives e = 0.4.
            float e = Mathf.Clamp01((front - wr[i]) / 5f);         // ring appears as the front passes
            if (!radial)
            {
                // fade out toward the cone edges and the far end
                int s = i % (wSegs + 1);
                // Fades over 11 segments at each cone edge and over the outer 35% of wakeR.
                e *= Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(s, wSegs - s) / 11f))
                    * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((wakeR - wr[i]) / (wakeR * 0.35f)));
            }
            else
            {
                // keep the core around the origin clear
                e *= Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((wr[i] - R * 0.12f) / (R * 0.06f)));
            }
            // Steep vertices are always transparent, others peak at 0.62 radial or 0.55; the
            // ring's clear core fades in from 0.12 R to 0.18 R, e.g. 7.2 to 10.8 m at R 60.
            wcol[i] = new Color(1f, 1f, 1f, wSteep[i] ? 0f
                : e * wakeVis * (radial ? 0.62f : 0.55f));
        }
        // The wake object turns off once its fade ends.
        wake.colors = wcol; wakeGo.SetActive(wakeVis > 0.01f);
        // Fissures are revealed up to 1 m behind the front and fade with the wake.
        if (fiss != null) CrackMesh.Reveal(fiss, front - 1f, wakeVis * 0.9f);

        // The resting rocks shrink away as the wake fades.
        if (wakeVis < 1f)
            foreach (Transform t in rest)
                if (t) t.localScale *= Mathf.Lerp(0.9f, 1f, wakeVis);
        // Haze trails until 2 s past T; the return only drops this puff, since it is the last
        // step.
        if (age < T + 2f && UnityEngine.Random.value < (radial ? 0.7f : 0.35f) * lod)
        {
            Vector3 d = RandDir();
            Vector3 p = data.origin + d * front * UnityEngine.Random.Range(0.15f, 0.95f);
            if (!GroundAt(p, out p.y)) return;
            Fx.One(PressureFront.Haze, p + Vector3.up * UnityEngine.Random.Range(0.2f, 0.8f),
                d * UnityEngine.Random.Range(0.3f, 1.2f) + Vector3.up * 0.1f,
                UnityEngine.Random.Range(radial ? 7f : 3.5f, radial ? 13f : 6f), UnityEngine.Random.Range(2f, 3f), 0.1f);
        }
    }

    // Build the lip, the wake and (radial only) the fissures once per cast.
    private void BuildLipAndWake()
    {
        // The lip grid uses the same column-major layout as NewBand, with one row per LipOff
        // entry.
        int rows = LipOff.Length;
        lip = new Mesh(); lip.MarkDynamic();
        lv = new Vector3[(N + 1) * rows];
        lcol = new Color[lv.Length];
        var uv = new Vector2[lv.Length];
        var tris = new List<int>();
        for (int i = 0; i <= N; i++)
        {
            for (int k = 0; k < rows; k++)
            {
                // V spans 0..1 across the rows; U tiles 24 times around the ring or 6 across the
                // cone.
                uv[i * rows + k] = new Vector2(i / (float)N * (radial ? 24f : 6f), k / (rows - 1f));
                if (i > 0 && k > 0)
                {
                    int a = (i - 1) * rows + (k - 1), b = i * rows + (k - 1);
                    tris.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1, a, a + 1, b, a + 1, b + 1, b });
                }
            }
        }
        lip.vertices = lv; lip.uv = uv; lip.colors = lcol; lip.SetTriangles(tris, 0);
        lip.bounds = new Bounds(Vector3.zero, Vector3.one * 1000f);
        lipM = Fx.Soft3D(Fx.AlphaTex(LipTex), 0.5f, 3005, true);
        lipM.SetColor("_TintColor", new Color(0.21f, 0.19f, 0.165f, 1f));
        var gLip = new GameObject("frontLip");
        gLip.transform.SetParent(transform, false);
        lf = gLip.AddComponent<MeshFilter>(); lf.sharedMesh = lip;
        var crLip = gLip.AddComponent<MeshRenderer>();
        crLip.sharedMaterial = lipM; crLip.shadowCastingMode = ShadowCastingMode.Off; crLip.receiveShadows = false;

        // The wake spans 0.98 R; the ring uses its own 144 segments, while the cone reuses its N
        // columns through Dir.
        wakeR = R * 0.98f;
        wRings = radial ? 60 : 22;
        wSegs = radial ? 144 : N;
        int count = (wRings + 1) * (wSegs + 1);
        wv = new Vector3[count]; wcol = new Color[count]; wr = new float[count]; wSteep = new bool[count];
        ringDone = new bool[wRings + 1];
        var wuv = new Vector2[count];
        var wtris = new List<int>();
        for (int r = 0; r <= wRings; r++)
        {
            for (int s = 0; s <= wSegs; s++)
            {
                float rr = wakeR * r / wRings;
                int idx = r * (wSegs + 1) + s;
                Vector3 d = radial
                    ? new Vector3(Mathf.Cos(s / (float)wSegs * Mathf.PI * 2f), 0f, Mathf.Sin(s / (float)wSegs * Mathf.PI * 2f))
                    : Dir(s);
                // Vertices start flat at the origin height; UpdateLipAndWake drops each ring onto
                // the ground later.
                wv[idx] = data.origin + d * rr - transform.position;
                wr[idx] = rr;
                wuv[idx] = new Vector2(s / (float)wSegs * (radial ? 6f : 2f), rr / wakeR * (radial ? 3f : 1.5f));
                wcol[idx] = new Color(1f, 1f, 1f, 0f);
                if (r > 0 && s > 0)
                {
                    int a = (r - 1) * (wSegs + 1) + s - 1, b = r * (wSegs + 1) + s - 1;
                    // Only one winding here, unlike the strips and bands.
                    wtris.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            }
        }
        wake = new Mesh(); wake.MarkDynamic();
        wake.vertices = wv; wake.uv = wuv; wake.colors = wcol; wake.SetTriangles(wtris, 0);
        wake.bounds = new Bounds(Vector3.zero, Vector3.one * 1000f);
        // Queue 2990 sits just below the crack decal's 2991; the soft-particle keyword is turned
        // off for this material.
        wakeM = Fx.Soft3D(Fx.AlphaTex(TornTex), 0f, 2990, true);
        wakeM.DisableKeyword("SOFTPARTICLES_ON");
        wakeM.SetColor("_TintColor", new Color(0.2f, 0.165f, 0.135f, 1f));
        wakeGo = new GameObject("frontWake");
        wakeGo.transform.SetParent(transform, false);
        wakeGo.AddComponent<MeshFilter>().sharedMesh = wake;
        var crWake = wakeGo.AddComponent<MeshRenderer>();
        crWake.sharedMaterial = wakeM; crWake.shadowCastingMode = ShadowCastingMode.Off; crWake.receiveShadows = false;

        if (radial)
        {
            try
            {
                // A random seed per cast; the flags choose wide fissures, fracture, or the default
                // crack build, all at 0.92 R.
                fiss = PressureFront.Fracture && PressureFront.WideFissures
                    ? CrackMesh.BuildFissures(data.origin, R * 0.92f, UnityEngine.Random.Range(1, 99999), 1.3f)
                    : PressureFront.Fracture
                        ? CrackMesh.BuildFracture(data.origin, R * 0.92f, UnityEngine.Random.Range(1, 99999), 1.3f)
                        : CrackMesh.Build(data.origin, R * 0.92f, UnityEngine.Random.Range(1, 99999), 7, 1.3f);
                if (fiss != null && fiss.go)
                {
                    // Reparented keeping its world position, so it is destroyed along with this
                    // effect's object.
                    fiss.go.transform.SetParent(transform, true);
                    fiss.mat.SetColor("_TintColor", PressureFront.WideFissures
                        ? new Color(1.5f, 1.2f, 0.95f, 0.9f) : new Color(2.6f, 2f, 1.5f, 0.62f));
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("PAIN_FRONT fissures " + e.Message); }
        }

        // A copy, so the colour change leaves RockKit.Mat untouched.
        restMat = new Material(RockKit.Mat);
        restMat.color = new Color(0.5f, 0.46f, 0.41f);
    }
}
