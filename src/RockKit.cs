/*
 * Spawns thrown rock debris with physics, using chunk meshes and a material that are built lazily
 * and cached on first access. Chunks and Mat both call ChibakuSatellite.Meshes() before reading
 * its static fields, and Throw uses both for each spawned object.
 */
using RoR2;
using UnityEngine;

namespace PainMod {
    public static class RockKit {
        private static Mesh[] chunks; private static Material mat;
        public static Mesh[] Chunks {
            get { if (chunks != null) return chunks; var list = new System.Collections.Generic.List<Mesh>();
                try {
                    ChibakuSatellite.Meshes();
                    if (ChibakuSatellite.sPlate != null)
                        foreach (var m in ChibakuSatellite.sPlate)
                            if (m != null && m.vertexCount <= 2400) {
                                // s rescales the mesh so its bounding-box half-diagonal becomes 1,
                                // e.g. extents magnitude 4 gives 0.25; the 0.001 floor avoids
                                // dividing by zero.
                                var b = m.bounds; float s = 1f / Mathf.Max(0.001f, b.extents.magnitude);
                                var v = m.vertices; for (int i = 0; i < v.Length; i++) v[i] = (v[i] - b.center) * s;
                                var c = new Mesh { name = "PainRockChunk", vertices = v, normals = m.normals, uv = m.uv, triangles = m.triangles }; c.RecalculateBounds(); list.Add(c);
                            }
                } catch (System.Exception e) { Plugin.Log.LogWarning("PAIN_ROCKKIT " + e.Message); }
                // The sphere fallback is cached too, so a failed or empty build is never retried.
                if (list.Count == 0) list.Add(PainFx.Sphere); return chunks = list.ToArray(); } }
        public static Material Mat {
            // The Unity null check rebuilds the material if the cached one was destroyed.
            get { if (!mat) { ChibakuSatellite.Meshes(); mat = ChibakuSatellite.sRockMat ? new Material(ChibakuSatellite.sRockMat) : new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard")); mat.color = new Color(.78f,.72f,.64f); } return mat; } }
        public static void Throw(Vector3 at, Vector3 vel, float size, float life) {
            var meshes = Chunks; var g = new GameObject("PainRockThrown") { layer = LayerIndex.debris.intVal, transform = { position = at, rotation = Random.rotation, localScale = Vector3.one * size } };
            g.AddComponent<MeshFilter>().sharedMesh = meshes[Random.Range(0, meshes.Length)];
            // Only chunks larger than 0.8 cast shadows.
            var r = g.AddComponent<MeshRenderer>(); r.sharedMaterial = Mat; r.shadowCastingMode = size > .8f ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            g.AddComponent<SphereCollider>().radius = .6f;
            // Mass follows size but never drops below 0.2.
            var rb = g.AddComponent<Rigidbody>(); rb.mass = Mathf.Max(.2f, size); rb.velocity = vel; rb.angularVelocity = Random.insideUnitSphere * 6f; rb.drag = .05f;
            g.AddComponent<ShrinkAway>().life = life;
        }
    }
}
