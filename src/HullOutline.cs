/*
 * Builds inverted-hull outlines for skinned meshes. For each matching child renderer, it copies
 * the mesh with every vertex pushed out along its normal and adds a sibling renderer that draws
 * the copy with one shared, front-culled dark material. Only the back faces of the enlarged shell
 * are drawn, so they show as a border where they stick out past the original. The copy reuses the
 * source's bones, root bone and local transform, so it deforms with the body. The material is
 * created on first access and shared by every outline.
 */
using System;
using BepInEx;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace PainMod
{
    public static class HullOutline
    {
        public static Material Mat
        {
            get
            {
                if (!mat)
                {
                    mat = Fx.Transparent(false);
                    mat.mainTexture = Texture2D.whiteTexture;
                    // Culling front faces leaves only the inner side of the enlarged shell, which
                    // is visible only around the silhouette of the original mesh.
                    mat.SetInt("_Cull", (int)CullMode.Front);
                    mat.SetInt("_ZWrite", 1);
                    mat.renderQueue = 2460; // after the geometry (2000)
                    // The tint is Ink at half brightness with full alpha; the default Ink (0.05,
                    // 0.02, 0.025) gives (0.025, 0.01, 0.0125). Ink is read only here, so changing
                    // it after the material exists has no effect.
                    mat.SetColor("_TintColor", new Color(Ink.r * 0.5f, Ink.g * 0.5f, Ink.b * 0.5f, 1f));
                }
                return mat;
            }
        }

        // Offset each vertex along its normal into a front-culled duplicate of the mesh.
        public static void Add(GameObject rig, string meshSuffix, float width)
        {
            try
            {
                foreach (var smr in rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Only renderers with a mesh whose object name ends with meshSuffix get a
                    // hull. Each call adds new duplicates, so calling Add twice on one rig stacks
                    // two outlines.
                    if (!smr.sharedMesh || !smr.name.EndsWith(meshSuffix)) continue;
                    Mesh src = smr.sharedMesh;
                    Vector3[] verts = src.vertices;
                    Vector3[] norms = src.normals;
                    // Meshes without one normal per vertex are skipped, because there is no
                    // direction to push those vertices.
                    if (norms == null || norms.Length != verts.Length) continue;
                    // The offset is in mesh-local units: with width 0.004, a vertex at (0, 1, 0)
                    // with normal (0, 0, 1) moves to (0, 1, 0.004). Mesh.vertices returns a copy,
                    // so the source mesh stays untouched.
                    for (int i = 0; i < verts.Length; i++) verts[i] += norms[i] * width;

                    Mesh m = new Mesh { name = src.name + "_outline" };
                    m.vertices = verts;
                    m.normals = norms;
                    m.triangles = src.triangles;
                    m.boneWeights = src.boneWeights;
                    m.bindposes = src.bindposes;
                    m.bounds = src.bounds;

                    GameObject go = new GameObject(smr.name + "_outline");
                    // The hull is placed as a sibling with the same local transform, so it sits in
                    // exactly the same space as the source renderer.
                    go.transform.SetParent(smr.transform.parent, false);
                    go.transform.localPosition = smr.transform.localPosition;
                    go.transform.localRotation = smr.transform.localRotation;
                    go.transform.localScale = smr.transform.localScale;
                    var nr = go.AddComponent<SkinnedMeshRenderer>();
                    nr.sharedMesh = m;
                    // Sharing the bones and bindposes makes the hull skin with the same skeleton,
                    // so the outline follows animation.
                    nr.bones = smr.bones;
                    nr.rootBone = smr.rootBone;
                    nr.sharedMaterial = Mat;
                    nr.shadowCastingMode = ShadowCastingMode.Off;
                    nr.receiveShadows = false;
                    nr.updateWhenOffscreen = smr.updateWhenOffscreen;
                    nr.localBounds = smr.localBounds;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("PAIN_OUTLINE " + e.Message); }
        }

        /// <summary>
        /// Add does not read this field; it takes its width as a parameter.
        /// </summary>
        public static float FaceWidth = 0.004f;
        public static Color Ink = new Color(0.05f, 0.02f, 0.025f);
        static Material mat;
    }
}
