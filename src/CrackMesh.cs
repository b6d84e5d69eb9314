/*
 * Bakes crack decals as meshes with rock props around a centre point, then shows them step by
 * step. Build, BuildFracture and BuildFissures each draw every random choice in order from one
 * System.Random seeded by the caller. They lay out flat crack paths and pass them to GroundPath.
 * GroundPath samples ground for each vertex with Ground and appends quad strips through Strip into
 * shared vertex, UV, triangle and radius lists. Each bake returns a Cracks record with fully
 * transparent vertex colours and zero-scale rock transforms, so nothing is visible until Reveal is
 * called with a growing front radius. The profile textures, plate mesh, MinPts and the public
 * tuning fields are static and shared by every bake.
 */
using BepInEx.Logging;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PainMod {
// Ground cracks baked into one mesh: a radiating root star of branching cracks
// with sparse hairlines and loose rubble, or a whole-area fracture with rings,
// chords and tilted plates. Every strip is walked onto the ground vertex by
// vertex; a step too steep to be ground breaks the line instead of standing a
// wall. The bake depends only on (seed, centre, scale, params), so every peer
// builds the same cracks.
public static class CrackMesh {
    /// <summary>
    /// Built on first access and then reused by every bake; Unity's overloaded bool test in the
    /// getters rebuilds a texture if it has been destroyed.
    /// </summary>
    static Texture2D profile;
    static Texture2D lipProfile;
    /// <summary>
    /// An instantiated copy of the built-in cube mesh, created once on demand and used as the shape
    /// of BuildFracture's plates.
    /// </summary>
    static Mesh plateMesh;

    static Texture2D LipProfile {  // each fissure's one-sided raised lip
        get {
            if (lipProfile) return lipProfile;
            // Clamp matters because Strip writes the point index as the V coordinate (0, 1, 2, …),
            // so V runs far past 1; all four rows are identical, so every clamped lookup returns
            // the same cross-section.
            lipProfile = new Texture2D(64, 4, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            var lp = new Color[256];
            for (int x = 0; x < 64; x++) {
                // sx is 0 at the middle column and 1 at both edges: x=0 gives 1, x=31 gives about
                // 0.016, x=63 gives 1.
                float sx = Mathf.Abs(x / 63f * 2f - 1f);
                // Alpha stays at 0.85 for sx up to 0.55, then falls linearly to 0 at the edge; for
                // example sx=0.775 gives 0.225/0.45 = 0.5, times 0.85 = 0.425.
                float a = Mathf.Clamp01((1f - sx) / 0.45f) * 0.85f;
                for (int y = 0; y < 4; y++) lp[y * 64 + x] = new Color(0.5f, 0.43f, 0.34f, a);
            }
            // Apply(true) uploads the pixels and rebuilds the mip levels from level 0.
            lipProfile.SetPixels(lp); lipProfile.Apply(true);
            return lipProfile;
        }
    }

    // The crack's cross-section: a dark core, a dark grey band, then a lighter
    // flank, with alpha falling off toward the edges.
    static Texture2D Profile {
        get {
            if (profile) return profile;
            profile = new Texture2D(64, 4, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[64 * 4];
            for (int x = 0; x < 64; x++) {
                float sx = Mathf.Abs(x / 63f * 2f - 1f);
                // Alpha is 1 for sx up to 0.70 and falls to 0 at the edge (sx=0.85 gives 0.5), so
                // only the outer part of the light flank fades.
                float rim = Mathf.Clamp01((1f - sx) / 0.30f);
                float gray = sx < 0.30f ? 0.02f : sx < 0.62f ? 0.10f : 0.26f;
                for (int y = 0; y < 4; y++) px[y * 64 + x] = new Color(gray, gray * 0.9f, gray * 0.85f, rim);
            }
            profile.SetPixels(px); profile.Apply(true);
            return profile;
        }
    }

    // Quad strip along the points, each vertex pair spanning its width; rr holds each vertex's distance from centre.
    static void Strip(List<Vector3> pts, List<float> width, Vector3 centre, List<Vector3> v, List<Vector2> uv, List<int> tri, List<float> rr) {
        for (int i = 0; i < pts.Count; i++) {
            Vector3 p = pts[i];
            // Uses the forward difference to the next point; the last point has no successor, so
            // it reuses the backward difference.
            Vector3 d = i < pts.Count - 1 ? pts[i + 1] - p : p - pts[i - 1];
            // Flattening keeps each strip's width horizontal even on slopes; points less than 1 cm
            // apart (sqrMagnitude 1e-4) fall back to +Z so normalising never divides by nearly
            // zero.
            d.y = 0f; d = d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.forward;
            // Cross(up, d) is the horizontal perpendicular to the right of d, scaled to half the
            // width, so p-n and p+n sit on the left and right edges with U = 0 and U = 1.
            Vector3 n = Vector3.Cross(Vector3.up, d) * width[i] * 0.5f;
            int b = v.Count;
            v.Add(p - n); v.Add(p + n);
            uv.Add(new Vector2(0f, i)); uv.Add(new Vector2(1f, i));
            // Horizontal distance only, ignoring height; Reveal compares it with its front radius.
            float dist = new Vector2(p.x - centre.x, p.z - centre.z).magnitude;
            rr.Add(dist); rr.Add(dist);
            // Two triangles join this vertex pair to the previous one (b-2 and b-1). Because b is
            // read from v.Count, many strips can share the same lists and no triangle ever bridges
            // two strips.
            if (i > 0) tri.AddRange(new[] { b - 2, b, b - 1, b - 1, b, b + 1 });
        }
    }

    // Drops a point onto the world surface within `probe` above or below it, lifted
    // along the surface normal; the point is returned unchanged if nothing is hit.
    static Vector3 Land(Vector3 p, float lift, float probe) {
        // The ray starts probe above p and runs 2·probe+40 downward, so it finds surfaces down to
        // probe+40 below p.
        if (!Physics.Raycast(p + Vector3.up * probe, Vector3.down, out RaycastHit h, probe * 2f + 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            return p;
        return h.point + h.normal * lift;
    }

    // With NoOverhang, a hit that has more world below it (a ledge or overhang) is refused.
    public static bool NoOverhang = true;
    /// <summary>
    /// The shortest run of grounded vertices that GroundPath turns into a strip. BuildFissures sets
    /// it to 4 while laying out its own paths and back to 2 afterwards, so every GroundPath call
    /// made in between uses 4.
    /// </summary>
    static int MinPts = 2;

    // A vertex's ground sample: a near-flat world hit below the column, lifted a little off the surface.
    static bool Ground(Vector3 centre, Vector3 xz, out Vector3 p) {
        // The out value is set to the input before any early return; callers ignore it when false
        // comes back.
        p = xz;
        // The ray starts 6 above the centre's height (not the sample's) at the sample's XZ and
        // runs 46, so ground is found from 6 above to 40 below the centre. Normals with y at most
        // 0.8 (steeper than about 37°) are refused.
        if (!Physics.Raycast(new Vector3(xz.x, centre.y + 6f, xz.z), Vector3.down, out RaycastHit h, 46f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
            || h.normal.y <= 0.8f) return false;
        // A second ray from 0.3 below the hit: if it meets any world within 40, the hit has more
        // geometry beneath it.
        if (NoOverhang && Physics.Raycast(h.point + Vector3.down * 0.3f, Vector3.down, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
        p = h.point + h.normal * (0.03f + 0.06f);  // clearance above the terrain mesh
        return true;
    }

    // One ground strip per run of connected vertices; a vertex without ground
    // breaks the run and the others continue. Runs shorter than MinPts are dropped.
    // A step that climbs too steeply, or whose midpoint ground doesn't lie between
    // its ends, is treated as a wall and also breaks the run.
    static void GroundPath(List<Vector3> xz, List<float> wid, Vector3 centre, List<Vector3> v, List<Vector2> uv, List<int> tri, List<float> rr) {
        var pts = new List<Vector3>(); var w = new List<float>();
        Vector3 prev = default; bool have = false;
        // Emits the current run only if it has at least MinPts points, then restarts with fresh
        // lists. Each run becomes a separate strip with no triangles across the break.
        System.Action flush = () => { if (pts.Count >= MinPts) Strip(pts, w, centre, v, uv, tri, rr); pts = new List<Vector3>(); w = new List<float>(); };
        for (int i = 0; i < xz.Count; i++) {
            // A vertex with no ground ends the run, and have=false makes the next grounded vertex
            // start a new run with no step test.
            if (!Ground(centre, xz[i], out Vector3 g)) { flush(); have = false; continue; }
            if (have) {
                float dist = new Vector2(g.x - prev.x, g.z - prev.z).magnitude;
                // The allowed rise is 0.6 times the horizontal step (about 31°); a step 1.0 apart
                // may climb at most 0.6.
                bool brk = Mathf.Abs(g.y - prev.y) > dist * 0.6f;  // too steep is a wall, not ground
                if (!brk) {  // and the floor must stand between them: a cliff edge crossing the step is a wall too
                    // The midpoint must have ground within 0.5 of the average of the two end
                    // heights; ends at y 10 and 10.4 need a midpoint between 9.7 and 10.7.
                    brk = !(Ground(centre, (prev + g) * 0.5f, out Vector3 mid) && Mathf.Abs(mid.y - (prev.y + g.y) * 0.5f) <= 0.5f);
                }
                // After the flush, g is still added below, so it becomes the first vertex of the
                // next run.
                if (brk) flush();
            }
            pts.Add(g); w.Add(wid[i]); prev = g; have = true;
        }
        // Emits whatever run is left after the last vertex.
        flush();
    }

    // Wandering crack that tapers toward its tip, drops rubble along the primaries
    // and spawns side branches up to two levels deep.
    static void Branch(System.Random rng, Vector3 centre, Vector3 start, float a0, float len, float w0, float widthMul, float stepL, int depth,
        List<Vector3> v, List<Vector2> uv, List<int> tri, List<float> rr, List<Vector3> rubble) {
        // Points are laid flat at the start's height and only draped onto the ground at the end by
        // GroundPath.
        var pts = new List<Vector3>(); var width = new List<float>();
        float done = 0f;
        Vector3 pos = start; float dir = a0;
        while (done < len) {
            pts.Add(pos);
            // left runs from 1 at the root toward 0 at the tip; it tapers the width and shrinks
            // the rubble offsets.
            float left = 1f - done / len;
            float jitter = 0.65f + 0.7f * (float)rng.NextDouble();
            // For example w0 1.1, left 0.5 and jitter 1.0 give 0.55; the 0.04 floor applies before
            // widthMul.
            width.Add(Mathf.Max(0.04f, w0 * left * jitter) * widthMul);
            // Only depth-0 cracks drop rubble, at about 22% of their points, until the rubble list
            // shared by the whole bake reaches RubbleMax.
            if (depth == 0 && rubble.Count < RubbleMax && rng.NextDouble() < 0.22) {
                Vector3 side = Vector3.Cross(Vector3.up, new Vector3(Mathf.Cos(dir), 0f, Mathf.Sin(dir))) * (rng.NextDouble() < 0.5 ? -1f : 1f);
                // The rock sits 0.25 plus a width-scaled amount off the centreline. Its height
                // above the centre (0.15–0.60 at the root) is read back in Build as a lift.
                rubble.Add(pos + side * (w0 * left * 0.7f + 0.25f) + Vector3.up * (0.15f + 0.45f * (float)rng.NextDouble() * left));
            }
            // Branches appear only at depth 0 and 1 and only before 85% of the length, with chance
            // BranchP at depth 0 and 0.6·BranchP at depth 1. Hairlines enter at depth 2, so they
            // never branch or drop rubble.
            if (depth < 2 && rng.NextDouble() < BranchP * (depth == 0 ? 1f : 0.6f) && done < len * 0.85f) {
                float sign = rng.NextDouble() < 0.5 ? -1f : 1f;
                // The child turns 0.35–0.95 rad to a random side, runs 25–60% of the remaining
                // length and starts at 55% of the current tapered width. It recurses at once, so
                // its random draws and strips come before the parent's later ones.
                Branch(rng, centre, pos, dir + sign * (0.35f + 0.6f * (float)rng.NextDouble()),
                    (len - done) * (0.25f + 0.35f * (float)rng.NextDouble()), w0 * left * 0.55f, widthMul, stepL * 0.8f, depth + 1,
                    v, uv, tri, rr, rubble);
            }
            float wander = ((float)rng.NextDouble() - 0.5f) * (depth == 0 ? 0.9f : 1.2f);
            // Each step pulls the heading 25% back toward a0 before adding wander, so cracks
            // meander but keep their overall direction.
            dir = Mathf.Lerp(dir, a0, 0.25f) + wander;
            // Each step advances 0.55–1.15 times stepL.
            float adv = stepL * (0.55f + 0.6f * (float)rng.NextDouble());
            pos += new Vector3(Mathf.Cos(dir), 0f, Mathf.Sin(dir)) * adv;
            done += adv;
        }
        if (pts.Count > 1) GroundPath(pts, width, centre, v, uv, tri, rr);
    }

    // tuning for the crack bake
    public static int Primary = 16, Hairlines = 70, RubbleMax = 140;
    /// <summary>
    /// Read at bake time by every bake; changing them changes what a given seed produces.
    /// </summary>
    public static float WidthMax = 1.1f, BranchP = 0.3f;
    /// <summary>
    /// FracRadials sets both the number of radials and the size of BuildFracture's angle table,
    /// which chords and plates index into.
    /// </summary>
    public static int FracRadials = 20, FracChords = 30, FracPlates = 22;
    public static float FracFadeOut = 0.2f, FracWidth = 2.1f, FracSpur = 0.08f;
    /// <summary>
    /// FissureMin is the smallest number of main fissures; BuildFissures sometimes adds one more.
    /// </summary>
    public static int FissureMin = 6, FissurePlates = 12, FissureLipMax = 120;
    public static float FissureWidth = 8.5f, FissureLipScale = 0.45f, FissureReach = 0.9f, FissureTaper = 0.75f, FissureLipWidth = 0.2f;

    /// <summary>
    /// Root-star bake. R is the reach radius, rays raises the primary count when rays+3 exceeds
    /// Primary, and widthMul scales every width. The returned mesh is fully transparent and its
    /// rubble sits at zero scale until Reveal runs.
    /// </summary>
    public static Cracks Build(Vector3 centre, float R, int seed, int rays, float widthMul) {
        var rng = new System.Random(seed);
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>(); var rr = new List<float>();
        var rubble = new List<Vector3>();
        // The step grows with R but never drops below 1.1; R=100 gives 2.2.
        float step = Mathf.Max(1.1f, R * 0.022f);

        // primaries: radiating from the centre
        int n = Mathf.Max(rays + 3, Primary);
        // n = max(rays+3, Primary), so rays=20 gives 23 primaries and rays=5 gives 16.
        for (int i = 0; i < n; i++) {
            // Each primary starts inside its own 2π/n sector, jittered over the first 90% of it,
            // so starting angles never swap order.
            float ang = (i + (float)rng.NextDouble() * 0.9f) / n * Mathf.PI * 2f;
            // Lengths are 25–85% of R; starts are 14–22% of R out, which leaves the middle empty.
            float len = R * (0.25f + (float)rng.NextDouble() * 0.6f);
            float r0 = R * (0.14f + (float)rng.NextDouble() * 0.08f);
            float wscale = 0.55f + (float)rng.NextDouble() * 0.75f;
            Branch(rng, centre, centre + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r0, ang, len, WidthMax * wscale,
                widthMul, step, 0, v, uv, tri, rr, rubble);
        }
        // hairlines: short thin cracks filling the gaps between major rays
        for (int i = 0; i < Hairlines; i++) {
            // Hairlines start 16–86% of R out at random angles.
            float ang = (float)rng.NextDouble() * Mathf.PI * 2f;
            float r0 = R * (0.16f + 0.7f * (float)rng.NextDouble());
            // Heading is up to ±1.2 rad off radial, with a fixed 0.22 width and 60% of the step.
            Branch(rng, centre, centre + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r0, ang + ((float)rng.NextDouble() - 0.5f) * 2.4f,
                R * (0.03f + 0.07f * (float)rng.NextDouble()), 0.22f, widthMul, step * 0.6f, 2, v, uv, tri, rr, rubble);
        }

        var go = new GameObject("PainCracks");
        // Runs only after every strip is built; the radii in rr were taken from world positions
        // earlier, so they are unaffected.
        for (int i = 0; i < v.Count; i++) v[i] -= centre;  // mesh holds local coords
        go.transform.position = centre;
        var mesh = new Mesh();
        // 16-bit indices reach only 65535 vertices, so larger meshes switch to 32-bit.
        if (v.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
        // col starts transparent and r holds one radius per vertex, in the same order as v.
        var c = new Cracks { go = go, mesh = mesh, col = new Color[v.Count], r = rr.ToArray() };
        for (int i = 0; i < c.col.Length; i++) c.col[i] = new Color(1f, 1f, 1f, 0f);
        mesh.colors = c.col;
        c.mat = Fx.Soft3D(Fx.AlphaTex(Profile), 0f, 2992, true);
        c.mat.SetColor("_TintColor", new Color(1f, 1f, 1f, 1f));
        c.mat.SetFloat("_InvFade", 0f);
        c.mat.DisableKeyword("SOFTPARTICLES_ON");  // profile strips are already soft
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = c.mat;
        mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;

        // loose rock along the cracks (shared RockKit chunks — no new assets)
        try {
            // Any exception in the rock pass is logged and the crack mesh is still returned; c.rub
            // may then be null, which Reveal allows.
            var chunks = RockKit.Chunks;
            // A material copy, so tinting it leaves RockKit.Mat itself unchanged.
            c.rubMat = new Material(RockKit.Mat); c.rubMat.color = new Color(0.42f, 0.38f, 0.33f);
            var rubT = new List<Transform>(); var rubR = new List<float>(); var rubS = new List<float>();
            foreach (var rp in rubble) {
                // Rubble is grounded again; points without ground are skipped before any random
                // draw, so both the rock count and the later draws depend on the terrain.
                if (!Ground(centre, rp, out Vector3 g)) continue;
                var rock = new GameObject("PainCrackRubble"); rock.transform.SetParent(go.transform, true);
                // rp.y - centre.y is the lift Branch recorded; the rock rises by half of it,
                // capped at 0.35, so by at most 0.175.
                rock.transform.position = g + Vector3.up * (rp.y - centre.y > 0f ? Mathf.Min(0.35f, rp.y - centre.y) * 0.5f : 0f);
                rock.transform.rotation = Quaternion.Euler((float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f);
                float baseS = 0.18f + 0.42f * (float)rng.NextDouble();
                rock.AddComponent<MeshFilter>().sharedMesh = chunks[rng.Next(chunks.Length)];
                var mr2 = rock.AddComponent<MeshRenderer>();
                mr2.sharedMaterial = c.rubMat; mr2.shadowCastingMode = ShadowCastingMode.Off;
                // Starts hidden; Reveal sets the scale from rubS and the reveal factor.
                rock.transform.localScale = Vector3.zero;
                rubT.Add(rock.transform);
                // The rock's reveal radius is the horizontal distance of its grounded position.
                rubR.Add(new Vector2(g.x - centre.x, g.z - centre.z).magnitude);
                rubS.Add(baseS);
            }
            c.rub = rubT.ToArray(); c.rubR = rubR.ToArray(); c.rubS = rubS.ToArray();
        } catch (Exception e) { Plugin.Log.LogWarning("PAIN_CRACKS rubble " + e.Message); }
        Plugin.Log.LogInfo($"PAIN_CRACKS built verts={v.Count} rubble={c.rub?.Length ?? 0}");
        return c;
    }

    // Straight fracture with a slight jag, tapering from w0 to w1, dropping rubble
    // and (optionally) short side spurs; walked onto the ground by GroundPath.
    static void Straight(System.Random rng, Vector3 centre, Vector3 start, float a0, float len, float w0, float w1,
        float widthMul, float stepL, bool spurs, List<Vector3> v, List<Vector2> uv, List<int> tri, List<float> rr,
        List<Vector3> rubble, float R) {
        // Unlike Branch, this steps a fixed stepL and changes heading only at jag points.
        var pts = new List<Vector3>(); var width = new List<float>();
        float done = 0f;
        // The first jag comes after 2–4.5 steps' worth of distance; each later gap is drawn again.
        Vector3 pos = start; float dir = a0, jagAcc = 0f; float jagLen = stepL * (2f + 2.5f * (float)rng.NextDouble());
        while (done < len) {
            float prog = done / len;
            pts.Add(pos);
            // Width blends by the square root of progress, so it narrows fast early: at prog 0.25
            // it is halfway from w0 to w1, before jitter and the 0.05 floor.
            width.Add(Mathf.Max(0.05f, Mathf.Lerp(w0, w1, Mathf.Pow(prog, 0.5f)) * (0.85f + 0.3f * (float)rng.NextDouble())) * widthMul);
            float rd = new Vector2(pos.x - centre.x, pos.z - centre.z).magnitude;
            // Rubble chance is 30% per point within a quarter of R and 10% beyond, until
            // RubbleMax.
            if (rubble.Count < RubbleMax && rng.NextDouble() < (rd < R * 0.25f ? 0.3f : 0.1f)) {
                Vector3 side = Vector3.Cross(Vector3.up, new Vector3(Mathf.Cos(dir), 0f, Mathf.Sin(dir))) * (rng.NextDouble() < 0.5 ? -1f : 1f);
                rubble.Add(pos + side * (w0 * (1f - prog) * 0.6f + 0.3f) + Vector3.up * (0.1f + 0.5f * (float)rng.NextDouble() * (1f - prog)));
            }
            // Spurs only before 70% progress, with chance FracSpur per point; they are called with
            // spurs=false, so they never spur again. They run 6–14% of len and end at width 0.05.
            if (spurs && rng.NextDouble() < FracSpur && prog < 0.7f)
                Straight(rng, centre, pos, dir + (rng.NextDouble() < 0.5 ? -1f : 1f) * (0.6f + 0.5f * (float)rng.NextDouble()),
                    len * (0.06f + 0.08f * (float)rng.NextDouble()), w0 * (1f - prog) * 0.45f, 0.05f, widthMul, stepL, false,
                    v, uv, tri, rr, rubble, R);
            jagAcc += stepL;
            if (jagAcc >= jagLen) {
                jagAcc = 0f; jagLen = stepL * (2f + 2.5f * (float)rng.NextDouble());
                float off = ((float)rng.NextDouble() - 0.5f) * 0.75f;
                // The offset accumulates, but the total is clamped to ±0.32 rad (about 18°) around
                // a0, so radials stay near their line.
                dir = a0 + Mathf.Clamp(dir - a0 + off, -0.32f, 0.32f);
            }
            pos += new Vector3(Mathf.Cos(dir), 0f, Mathf.Sin(dir)) * stepL;
            done += stepL;
        }
        if (pts.Count > 1) GroundPath(pts, width, centre, v, uv, tri, rr);
    }

    // Polyline (corners in, ground-hugging), stepped + welded by GroundPath.
    static void Poly(List<Vector3> corners, float wd, float widthMul, float stepL, Vector3 centre, List<Vector3> v, List<Vector2> uv, List<int> tri, List<float> rr) {
        var pts = new List<Vector3>(); var width = new List<float>();
        for (int k = 0; k + 1 < corners.Count; k++) {
            Vector3 a = corners[k], b = corners[k + 1];
            // Each leg is cut into equal steps no longer than stepL; a 5 m leg with stepL 2.2
            // gives 3 steps of about 1.67.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / stepL));
            for (int s = 0; s < steps; s++) { pts.Add(Vector3.Lerp(a, b, s / (float)steps)); width.Add(wd * widthMul); }
        }
        // Inner corners already appear as the s=0 point of the next leg, so only the final corner
        // is added here, once. Callers pass at least two corners.
        pts.Add(corners[corners.Count - 1]); width.Add(wd * widthMul);
        GroundPath(pts, width, centre, v, uv, tri, rr);
    }

    // Whole-area fracture: straight radials with spurs, broken rings, chords
    // between neighbouring radials, rubble slabs and tilted surface plates.
    // Darkness fades toward the outer edge.
    public static Cracks BuildFracture(Vector3 centre, float R, int seed, float widthMul) {
        var rng = new System.Random(seed);
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>(); var rr = new List<float>();
        var rubble = new List<Vector3>();
        // The step is 2% of R but at least 1.1.
        float step = Mathf.Max(1.1f, R * 0.02f);
        // Angles are kept so that chords and plates can be placed between neighbouring radials.
        float[] thetas = new float[FracRadials];
        for (int i = 0; i < FracRadials; i++) {
            // Each radial starts in its own sector, jittered over the first 70%.
            float th = (i + (float)rng.NextDouble() * 0.7f) / FracRadials * Mathf.PI * 2f;
            thetas[i] = th;
            // For example i=0, 3, 6 run 38–90% of R, and the others 75% of that.
            float len = R * (0.38f + (float)rng.NextDouble() * 0.52f) * (i % 3 == 0 ? 1f : 0.75f);  // every third radial runs full length
            float r0 = R * (0.03f + (float)rng.NextDouble() * 0.04f);
            Straight(rng, centre, centre + new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th)) * r0, th, len,
                FracWidth * (0.75f + 0.5f * (float)rng.NextDouble()), 0.07f, widthMul, step, true,
                v, uv, tri, rr, rubble, R);
        }
        // Ring radii as fractions of R.
        var rings = new[] { 0.09f, 0.15f, 0.23f, 0.33f, 0.46f };
        foreach (float f in rings) {
            // Each ring walks one full turn from a random start angle, alternating an arc of
            // length spread with a gap; about 55% of arcs are drawn.
            float start = (float)rng.NextDouble() * 6.28f, run = start + 6.2831855f;
            // f=0.09 gives about 1.455; f=0.46 gives 0.45.
            float rw = Mathf.Lerp(1.7f, 0.45f, f / 0.46f);  // inner rings are wider
            while (start < run) {
                // Arcs span 0.35–1.05 rad, 20% longer on the two inner rings.
                float spread = (0.35f + 0.7f * (float)rng.NextDouble()) * (f < 0.2f ? 1.2f : 1f);
                float gap = 0.15f + 0.9f * (float)rng.NextDouble();
                if (rng.NextDouble() < 0.55f) {
                    float rad = R * f * (1f + ((float)rng.NextDouble() - 0.5f) * 0.26f);
                    float ww = rw * (0.45f + 0.9f * (float)rng.NextDouble());
                    // 2–4 legs, so each arc gets 3–5 corners.
                    int legs = 2 + rng.Next(3);
                    var corners = new List<Vector3>();
                    for (int s = 0; s <= legs; s++) {
                        float a = start + spread * s / legs;
                        float r2 = rad * (1f + ((float)rng.NextDouble() - 0.5f) * 0.14f);  // no clean circles
                        corners.Add(centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r2);
                    }
                    Poly(corners, ww, widthMul, step, centre, v, uv, tri, rr);
                }
                // The test runs before the arc, so the last arc can run past the full turn and
                // overlap the first.
                start += spread + gap;
            }
        }
        for (int i = 0; i < FracChords; i++) {
            // A chord links a random radial to the next, wrapping after the last.
            int k = rng.Next(FracRadials);
            float a = thetas[k], b = thetas[(k + 1) % FracRadials];
            if (b < a) b += Mathf.PI * 2f;
            // The inner end is 5–22% of R out; the outer end is within ±15% of it.
            float ri = R * (0.05f + 0.17f * (float)rng.NextDouble());
            float ro = ri * (0.85f + 0.3f * (float)rng.NextDouble());
            Poly(new List<Vector3> {
                centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * ri,
                centre + new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b)) * ro }, 0.85f, widthMul, step, centre, v, uv, tri, rr);
        }

        var go = new GameObject("PainFracture");
        for (int i = 0; i < v.Count; i++) v[i] -= centre;
        go.transform.position = centre;
        var mesh = new Mesh();
        if (v.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
        var c = new Cracks { go = go, mesh = mesh, col = new Color[v.Count], r = rr.ToArray() };
        c.wgt = new float[c.r.Length];
        // Darkness multiplier from 1 at the centre to FracFadeOut at R; r=R/2 gives 0.5^1.2 ≈
        // 0.435, so 1 - 0.8·0.435 ≈ 0.65.
        for (int i = 0; i < c.r.Length; i++) c.wgt[i] = Mathf.Lerp(1f, FracFadeOut, Mathf.Pow(Mathf.Clamp01(c.r[i] / R), 1.2f));
        for (int i = 0; i < c.col.Length; i++) c.col[i] = new Color(1f, 1f, 1f, 0f);
        mesh.colors = c.col;
        c.mat = Fx.Soft3D(Fx.AlphaTex(Profile), 0f, 2992, true);
        c.mat.SetColor("_TintColor", new Color(1f, 1f, 1f, 1f));
        c.mat.SetFloat("_InvFade", 0f);
        c.mat.DisableKeyword("SOFTPARTICLES_ON");  // profile strips are already soft
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = c.mat;
        mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;

        // rubble slabs along the cracks (near the centre large and tilted outward),
        // then surface plates between neighbouring radials
        try {
            var chunks = RockKit.Chunks;
            c.rubMat = new Material(RockKit.Mat); c.rubMat.color = new Color(0.42f, 0.38f, 0.33f);
            var rubT = new List<Transform>(); var rubR = new List<float>(); var rubS = new List<float>();
            foreach (var rp in rubble) {
                if (!Ground(centre, rp, out Vector3 g)) continue;
                float dist = new Vector2(g.x - centre.x, g.z - centre.z).magnitude;
                // Slabs within a quarter of R are large (0.7–1.8), raised 0.12 and tilted. Farther
                // ones are small (0.18–0.53) with random rotation.
                bool near = dist < R * 0.25f;
                var slab = new GameObject("PainFractureSlab"); slab.transform.SetParent(go.transform, true);
                slab.transform.position = g + Vector3.up * (near ? 0.12f : 0f);
                Vector3 outward = new Vector3(g.x - centre.x, 0f, g.z - centre.z).normalized;
                // Faces each near slab outward, then raises its outward edge by 12–40° with a
                // negative pitch, plus small yaw and roll.
                slab.transform.rotation = near
                    ? Quaternion.LookRotation(outward, Vector3.up) * Quaternion.Euler(-(12f + 28f * (float)rng.NextDouble()), (float)rng.NextDouble() * 40f - 20f, (float)rng.NextDouble() * 30f - 15f)
                    : Quaternion.Euler((float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f);
                float baseS = near ? 0.7f + 1.1f * (float)rng.NextDouble() : 0.18f + 0.35f * (float)rng.NextDouble();
                slab.AddComponent<MeshFilter>().sharedMesh = chunks[rng.Next(chunks.Length)];
                var mr2 = slab.AddComponent<MeshRenderer>();
                mr2.sharedMaterial = c.rubMat; mr2.shadowCastingMode = ShadowCastingMode.Off;
                slab.transform.localScale = Vector3.zero;
                rubT.Add(slab.transform);
                rubR.Add(dist);
                rubS.Add(baseS);
            }
            // Instantiating the primitive's mesh keeps a copy after the temporary cube is
            // destroyed; it is built only once.
            if (!plateMesh) { var tmp = GameObject.CreatePrimitive(PrimitiveType.Cube); plateMesh = UnityEngine.Object.Instantiate(tmp.GetComponent<MeshFilter>().sharedMesh); UnityEngine.Object.Destroy(tmp); }
            if (!c.plateMat) { c.plateMat = new Material(RockKit.Mat); c.plateMat.color = new Color(0.46f, 0.41f, 0.35f); }
            for (int k = 0; k < FracPlates; k++) {
                // Plates cycle through the gaps between radials; with 22 plates and 20 radials,
                // gaps 0 and 1 get two each.
                int i = k % FracRadials;
                // The gap to the next radial is wrapped into [0, 2π) with +2π mod 2π; the plate
                // sits 30–70% across it.
                float am = thetas[i] + (thetas[(i + 1) % FracRadials] - thetas[i] + 6.2831855f) % 6.2831855f * (0.3f + 0.4f * (float)rng.NextDouble());
                // Plate radius is 4–21% of R.
                float pr = R * (0.04f + 0.17f * (float)rng.NextDouble());
                Vector3 at = centre + new Vector3(Mathf.Cos(am), 0f, Mathf.Sin(am)) * pr;
                if (!Ground(centre, at, out Vector3 p2)) continue;
                // Scale runs from 1.6 at the centre to 0.8 at 0.21R; pr never exceeds 0.21R, so pr
                // = 0.105R gives 1.2.
                float plateS = Mathf.Lerp(1.6f, 0.8f, pr / (R * 0.21f));
                var root = new GameObject("PainFracturePlate").transform; root.SetParent(go.transform, true);
                // Sunk 0.12 so the tilted plates bite into the ground.
                root.position = p2 - Vector3.up * 0.12f;
                Vector3 dir = new Vector3(Mathf.Cos(am), 0f, Mathf.Sin(am));
                root.rotation = Quaternion.LookRotation(dir, Vector3.up)
                    * Quaternion.Euler(-(14f + 22f * (float)rng.NextDouble()), (float)rng.NextDouble() * 50f - 25f, (float)rng.NextDouble() * 16f - 8f);
                // The root carries the tilt and Reveal's uniform scale. The child holds the
                // plate's flat shape (3.6–6 by 0.55 by 3–5), so scaling the root keeps those
                // proportions.
                var go2 = new GameObject("plate"); go2.transform.SetParent(root, false);
                go2.AddComponent<MeshFilter>().sharedMesh = plateMesh;
                var mr2 = go2.AddComponent<MeshRenderer>();
                mr2.sharedMaterial = c.plateMat; mr2.shadowCastingMode = ShadowCastingMode.On;  // the tilted plates cast shadows; rubble keeps Off
                go2.transform.localScale = new Vector3(3.6f + 2.4f * (float)rng.NextDouble(), 0.55f, 3f + 2f * (float)rng.NextDouble());
                go2.transform.localRotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 40f - 20f, 0f);
                root.localScale = Vector3.zero;
                rubT.Add(root);
                // Plates are revealed by their planned radius pr, not by their grounded distance.
                rubR.Add(pr);
                rubS.Add(plateS);
            }
            c.rub = rubT.ToArray(); c.rubR = rubR.ToArray(); c.rubS = rubS.ToArray();
        } catch (Exception e) { Plugin.Log.LogWarning("PAIN_FRACTURE rubble " + e.Message); }
        Plugin.Log.LogInfo($"PAIN_FRACTURE built verts={v.Count} slabs={c.rub?.Length ?? 0}");
        return c;
    }

    // A few wide fissures from the centre, each bending at a handful of kinks,
    // forking once or twice late in its run, with a raised lip strip along one
    // side, rock lips along the near section and rock plates between fissures.
    public static Cracks BuildFissures(Vector3 centre, float R, int seed, float widthMul) {
        var rng = new System.Random(seed);
        // Local helper so every float draw comes from the same rng, in order.
        float Rnd() => (float)rng.NextDouble();
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>(); var rr = new List<float>();
        float step = Mathf.Max(1.1f, R * 0.02f);
        // For every fissure, fork and lip-strip GroundPath call below, runs of two or three
        // grounded points are dropped.
        MinPts = 4;
        // Lip strips collect into separate lists and become a second mesh.
        var lv = new List<Vector3>(); var luv = new List<Vector2>(); var ltri = new List<int>(); var lrr = new List<float>();
        int mains = FissureMin + rng.Next(2);
        float[] thetas = new float[mains];
        // Positions of rock lip props, each paired with the horizontal direction pointing away
        // from the fissure; these are separate from the lip strip points.
        var lips = new List<KeyValuePair<Vector3, Vector3>>();  // position, outward side
        for (int i = 0; i < mains; i++) {
            // Each fissure starts in its own sector, jittered over the first half.
            float th = (i + Rnd() * 0.5f) / mains * Mathf.PI * 2f;
            thetas[i] = th;
            float reach = R * FissureReach * (0.4f + 0.6f * Rnd());
            float w0 = FissureWidth * (0.85f + 0.35f * Rnd());
            float lipSide = Rnd() < 0.5f ? -1f : 1f;
            var lipPts = new List<Vector3>(); var lipW = new List<float>();
            // 4–8 segments with weights 0.5–1.5; kinks fall at cumulative weight fractions of
            // reach. Weights 1, 0.5, 1.5 with reach 30 put kinks at 10 and 15.
            int segs = 4 + rng.Next(5);
            float[] segLen = new float[segs];
            float segSum = 0f;
            for (int s = 0; s < segs; s++) { segLen[s] = 0.5f + Rnd(); segSum += segLen[s]; }
            var pts = new List<Vector3>(); var width = new List<float>();
            float done = 0f;
            Vector3 pos = centre + new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th)) * R * 0.02f;
            float dir = th;
            int seg = 0;
            float nextKink = reach * segLen[0] / segSum;
            float turnSide = Rnd() < 0.5f ? -1f : 1f;
            // One or two forks, each placed at 60–85% of progress.
            int forks = 1 + rng.Next(2);
            var forkAt = new List<float>();
            for (int s = 0; s < forks; s++) forkAt.Add(0.6f + 0.25f * Rnd());
            while (done < reach) {
                float prog = done / reach;
                // With FissureTaper 0.75 and prog 0.5, 0.5^0.75 ≈ 0.595, so w0 8.5 narrows to
                // about 3.47 before jitter.
                float wd = Mathf.Max(0.05f, Mathf.Lerp(w0, 0.05f, Mathf.Pow(prog, FissureTaper)) * (0.85f + 0.3f * Rnd()));
                pts.Add(pos); width.Add(wd * widthMul);
                Vector3 fwd = new Vector3(Mathf.Cos(dir), 0f, Mathf.Sin(dir));
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                // The lip strip covers only the first 85%, just outside the fissure's edge on
                // lipSide. It is 20% of the fissure width, but at least 0.25 wide.
                if (prog < 0.85f) {
                    float lw = Mathf.Max(0.25f, wd * widthMul * FissureLipWidth);
                    lipPts.Add(pos + side * lipSide * (wd * widthMul * 0.5f + lw * 0.3f));
                    lipW.Add(lw);
                }
                // Rock lip chance per point: 85% in the first 30%, 35% up to 50%, then 3%; capped
                // at FissureLipMax across all fissures.
                if (lips.Count < FissureLipMax && Rnd() < (prog < 0.3f ? 0.85f : prog < 0.5f ? 0.35f : 0.03f)) {
                    float sd = Rnd() < 0.5f ? -1f : 1f;
                    lips.Add(new KeyValuePair<Vector3, Vector3>(
                        pos + side * sd * (wd * widthMul * 0.5f + 0.25f + 0.3f * Rnd()) + fwd * (Rnd() - 0.5f) * step, side * sd));
                }
                // Walks backward so RemoveAt does not skip entries. Each fork fires once, and two
                // marks passed on the same step both fire.
                for (int k = forkAt.Count - 1; k >= 0; k--) {
                    if (prog < forkAt[k]) continue;
                    forkAt.RemoveAt(k);
                    float fa = dir + (Rnd() < 0.5f ? -1f : 1f) * (0.45f + 0.35f * Rnd());
                    var fp = new List<Vector3>(); var fw = new List<float>();
                    // Forks run 5–12% of R. They start at 60% of the current width and taper to a
                    // 0.04 floor, and their heading is redrawn within ±0.25 of fa 30% of the time.
                    // Each fork's strip is emitted before its parent's.
                    float flen = R * (0.05f + 0.07f * Rnd());
                    Vector3 fpos = pos; float fdir = fa, fdone = 0f;
                    while (fdone < flen) {
                        fp.Add(fpos);
                        fw.Add(Mathf.Max(0.04f, wd * 0.6f * (1f - fdone / flen)) * widthMul);
                        if (Rnd() < 0.3f) fdir = fa + (Rnd() - 0.5f) * 0.5f;
                        fpos += new Vector3(Mathf.Cos(fdir), 0f, Mathf.Sin(fdir)) * step;
                        fdone += step;
                    }
                    if (fp.Count > 1) GroundPath(fp, fw, centre, v, uv, tri, rr);
                }
                float adv = step * (0.7f + 0.5f * Rnd());
                pos += fwd * adv;
                done += adv;
                // Kinks happen only while segments remain. Each turns 15–35°, the side flips 70%
                // of the time, and the clamp keeps the heading within ±0.7 rad (about 40°) of th.
                if (done >= nextKink && seg < segs - 1) {
                    seg++;
                    nextKink += reach * segLen[seg] / segSum;
                    float turn = (15f + 20f * Rnd()) * Mathf.Deg2Rad;
                    if (Rnd() < 0.7f) turnSide = -turnSide;  // mostly zig-zag
                    dir = th + Mathf.Clamp(dir - th + turn * turnSide, -0.7f, 0.7f);
                }
            }
            if (pts.Count > 1) GroundPath(pts, width, centre, v, uv, tri, rr);
            // Lip points go into the lip lists, never into the crack mesh.
            if (lipPts.Count > 1) GroundPath(lipPts, lipW, centre, lv, luv, ltri, lrr);
        }
        // Restores the default before the rock passes call Ground; nothing in the rock passes
        // reads MinPts.
        MinPts = 2;

        var go = new GameObject("PainFracture8");
        for (int i = 0; i < v.Count; i++) v[i] -= centre;
        go.transform.position = centre;
        var mesh = new Mesh();
        if (v.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
        var c = new Cracks { go = go, mesh = mesh, col = new Color[v.Count], r = rr.ToArray() };
        c.wgt = new float[c.r.Length];
        // The fade is gentler than the fracture's: 1 down to 0.35 with exponent 1.4.
        for (int i = 0; i < c.r.Length; i++) c.wgt[i] = Mathf.Lerp(1f, 0.35f, Mathf.Pow(Mathf.Clamp01(c.r[i] / R), 1.4f));
        for (int i = 0; i < c.col.Length; i++) c.col[i] = new Color(1f, 1f, 1f, 0f);
        mesh.colors = c.col;
        c.mat = Fx.Soft3D(Fx.AlphaTex(Profile), 0f, 2992, true);
        c.mat.SetColor("_TintColor", new Color(1f, 1f, 1f, 1f));
        c.mat.SetFloat("_InvFade", 0f);
        c.mat.DisableKeyword("SOFTPARTICLES_ON");
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = c.mat;
        mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;

        // lip strips: a second mesh drawn just after the cracks
        try {
            var lipGo = new GameObject("PainFracture8Lip");
            // Lip vertices are made local to the centre as well; parenting with worldPositionStays
            // keeps lipGo at the centre, with zero local offset under go.
            for (int i = 0; i < lv.Count; i++) lv[i] -= centre;
            lipGo.transform.position = centre;
            lipGo.transform.SetParent(go.transform, true);
            var lipMesh = new Mesh();
            lipMesh.SetVertices(lv); lipMesh.SetUVs(0, luv); lipMesh.SetTriangles(ltri, 0); lipMesh.RecalculateNormals(); lipMesh.RecalculateBounds();
            // A nested Cracks without rubble; Reveal recurses into it with the same front and
            // fade.
            var lip = new Cracks { go = lipGo, mesh = lipMesh, col = new Color[lv.Count], r = lrr.ToArray() };
            lip.wgt = new float[lip.r.Length];
            // The lip weight falls linearly from 0.9 at the centre to 0.3 at R.
            for (int i = 0; i < lip.r.Length; i++) lip.wgt[i] = Mathf.Lerp(0.9f, 0.3f, Mathf.Clamp01(lip.r[i] / R));
            for (int i = 0; i < lip.col.Length; i++) lip.col[i] = new Color(1f, 1f, 1f, 0f);
            lipMesh.colors = lip.col;
            lip.mat = Fx.Soft3D(Fx.AlphaTex(LipProfile), 0f, 2993, true);
            lip.mat.SetColor("_TintColor", new Color(1.05f, 1f, 0.95f, 0.62f));
            lip.mat.SetFloat("_InvFade", 0f);
            lip.mat.DisableKeyword("SOFTPARTICLES_ON");
            lipGo.AddComponent<MeshFilter>().sharedMesh = lipMesh;
            var lmr = lipGo.AddComponent<MeshRenderer>();
            lmr.sharedMaterial = lip.mat;
            lmr.shadowCastingMode = ShadowCastingMode.Off; lmr.receiveShadows = false;
            // Assigned only if everything above succeeded; otherwise c.lip stays null and Reveal
            // skips it.
            c.lip = lip;
        } catch (Exception e) { Plugin.Log.LogWarning("PAIN_FRACTURE8 lip " + e.Message); }

        int lipCount = 0, plateCount = 0;
        try {
            var chunks = RockKit.Chunks;
            c.rubMat = new Material(RockKit.Mat); c.rubMat.color = new Color(0.5f, 0.45f, 0.39f);
            var rubT = new List<Transform>(); var rubR = new List<float>(); var rubS = new List<float>();
            foreach (var kv in lips) {
                if (!Ground(centre, kv.Key, out Vector3 g)) continue;
                float dist = new Vector2(g.x - centre.x, g.z - centre.z).magnitude;
                // near is 1 at the centre and 0 from 0.7R outward; it scales the lip size.
                float near = 1f - Mathf.Clamp01(dist / (R * 0.7f));
                var root = new GameObject("PainFractureLip").transform; root.SetParent(go.transform, true);
                root.position = g - Vector3.up * 0.05f;
                // along is horizontal and runs along the fissure, perpendicular to the outward
                // side; the root faces it.
                Vector3 along = Vector3.Cross(kv.Value, Vector3.up);
                // Rolls 20–45° about the root's forward axis; comparing Cross(along, up) with the
                // outward side picks the roll's sign.
                root.rotation = Quaternion.LookRotation(along, Vector3.up)
                    * Quaternion.AngleAxis((20f + 25f * Rnd()) * (Vector3.Dot(Vector3.Cross(along, Vector3.up), kv.Value) > 0f ? 1f : -1f), Vector3.forward);  // tilt away from the fissure
                var rock = new GameObject("lip"); rock.transform.SetParent(root, false);
                rock.AddComponent<MeshFilter>().sharedMesh = chunks[rng.Next(chunks.Length)];
                var mr2 = rock.AddComponent<MeshRenderer>();
                mr2.sharedMaterial = c.rubMat; mr2.shadowCastingMode = ShadowCastingMode.Off;
                // The child is thin (0.45) and tall (1.5–2.5), so it stands like a raised wall;
                // its size comes from the root scale that Reveal sets.
                rock.transform.localScale = new Vector3(0.45f, 1.5f + Rnd(), 0.9f + 0.6f * Rnd());
                rock.transform.localRotation = Quaternion.Euler(0f, Rnd() * 30f - 15f, 0f);
                root.localScale = Vector3.zero;
                rubT.Add(root);
                rubR.Add(dist);
                // Near the centre with mid draws: 0.45 × 1.5 × 1.05 ≈ 0.71, times widthMul.
                rubS.Add(FissureLipScale * (0.7f + 0.8f * near) * (0.8f + 0.5f * Rnd()) * widthMul);
                lipCount++;
            }
            if (!plateMesh) { var tmp = GameObject.CreatePrimitive(PrimitiveType.Cube); plateMesh = UnityEngine.Object.Instantiate(tmp.GetComponent<MeshFilter>().sharedMesh); UnityEngine.Object.Destroy(tmp); }
            if (!c.plateMat) { c.plateMat = new Material(RockKit.Mat); c.plateMat.color = new Color(0.48f, 0.43f, 0.37f); }
            for (int k = 0; k < FissurePlates; k++) {
                // Plates cycle through the gaps between fissures; with 12 plates and 6 or 7
                // fissures, some gaps get two.
                int i = k % mains;
                float gap = (thetas[(i + 1) % mains] - thetas[i] + 6.2831855f) % 6.2831855f;
                float am = thetas[i] + gap * (0.25f + 0.5f * Rnd());
                float pr = R * (0.05f + 0.16f * Rnd());
                Vector3 at = centre + new Vector3(Mathf.Cos(am), 0f, Mathf.Sin(am)) * pr;
                if (!Ground(centre, at, out Vector3 p2)) continue;
                // 1.5 at the centre down to 0.9 at 0.21R, the largest radius drawn above.
                float plateS = Mathf.Lerp(1.5f, 0.9f, pr / (R * 0.21f));
                var root = new GameObject("PainFracturePlate").transform; root.SetParent(go.transform, true);
                // Sunk 0.15 so the tilted plate sits partly in the ground.
                root.position = p2 - Vector3.up * 0.15f;
                Vector3 dir = new Vector3(Mathf.Cos(am), 0f, Mathf.Sin(am));
                root.rotation = Quaternion.LookRotation(dir, Vector3.up)
                    * Quaternion.Euler(-(18f + 20f * Rnd()), Rnd() * 40f - 20f, Rnd() * 16f - 8f);
                var chunk = chunks[rng.Next(chunks.Length)];
                // The diagonal of a unit cube is √3 ≈ 1.73, so dividing by bounds diagonal/1.73
                // brings different chunks to similar sizes; the 0.05 floor keeps tiny bounds from
                // producing huge scales.
                float norm = Mathf.Max(0.05f, chunk.bounds.size.magnitude / 1.73f);  // normalise chunk size
                var go2 = new GameObject("plate"); go2.transform.SetParent(root, false);
                go2.AddComponent<MeshFilter>().sharedMesh = chunk;
                var mr2 = go2.AddComponent<MeshRenderer>();
                mr2.sharedMaterial = c.plateMat; mr2.shadowCastingMode = ShadowCastingMode.On;
                // After normalising, plates are about 5–7.5 by 1.3 by 4.2–6.2.
                go2.transform.localScale = new Vector3((5f + 2.5f * Rnd()) / norm, 1.3f / norm, (4.2f + 2f * Rnd()) / norm);
                go2.transform.localRotation = Quaternion.Euler(0f, Rnd() * 360f, 0f);
                root.localScale = Vector3.zero;
                rubT.Add(root);
                rubR.Add(pr);
                rubS.Add(plateS);
                plateCount++;
            }
            c.rub = rubT.ToArray(); c.rubR = rubR.ToArray(); c.rubS = rubS.ToArray();
        } catch (Exception e) { Plugin.Log.LogWarning("PAIN_FRACTURE8 slabs " + e.Message); }
        Plugin.Log.LogInfo($"PAIN_FRACTURE8 built fissures={mains} verts={v.Count} lips={lipCount} plates={plateCount}");
        return c;
    }

    // Shows everything inside the front radius (soft 3 m edge), scaled by fade;
    // rubble and plates grow in the same way.
    public static void Reveal(Cracks c, float front, float fade) {
        // Records with no mesh are ignored, so a partly failed bake can still be passed in.
        if (c == null || c.mesh == null) return;
        for (int i = 0; i < c.col.Length; i++)
            c.col[i].a = Mathf.Clamp01((front - c.r[i]) / 3f) * fade * (c.wgt != null ? c.wgt[i] : 1f);
        // The whole array is assigned back each call; editing col alone does not change the mesh.
        c.mesh.colors = c.col;
        if (c.lip != null) Reveal(c.lip, front, fade);
        if (c.rub != null) {
            for (int i = 0; i < c.rub.Length; i++) {
                var t = c.rub[i];
                // Skips transforms that Unity has already destroyed.
                if (!t) continue;
                // The same 3 m ramp without the per-vertex weight; at s=0 the rock is scaled to
                // nothing.
                float s = Mathf.Clamp01((front - c.rubR[i]) / 3f) * fade;
                t.localScale = Vector3.one * c.rubS[i] * s;
            }
        }
    }

    /// <summary>
    /// Output of a bake. col, r and optional wgt run parallel to the mesh vertices, and rub, rubR
    /// and rubS run parallel to each other; Reveal relies on both alignments.
    /// </summary>
    public sealed class Cracks {
        /// <summary>
        /// A second layer revealed together with this one; set only by BuildFissures.
        /// </summary>
        public Cracks lip;
        public GameObject go;
        public Mesh mesh;
        public Color[] col;
        /// <summary>
        /// Horizontal distance from the bake centre for each vertex.
        /// </summary>
        public float[] r;
        /// <summary>
        /// Per-vertex alpha multiplier; null for Build, which means 1.
        /// </summary>
        public float[] wgt;
        public Material mat;
        public Material rubMat;
        public Material plateMat;
        /// <summary>
        /// Rock roots revealed by scale, each with its reveal radius in rubR and full scale in
        /// rubS.
        /// </summary>
        public Transform[] rub;
        public float[] rubR;
        public float[] rubS;
    }
}
}
