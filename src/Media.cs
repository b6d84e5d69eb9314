/*
 * Loads the mod's model packs and images from an Assets folder beside the plugin file and caches
 * them for the session. Load must run before Model is used. It reads the base pack, then merges
 * each optional pack that exists, with a later pack replacing any role an earlier one defined.
 * Texture and Icon read PNG files on first request and return the cached object afterwards. Icon
 * falls back to a generated placeholder when no icon file exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using UnityEngine;

namespace PainMod
{
    public static class Media
    {
        /// <summary>
        /// Maps role name to model; null until Load runs.
        /// </summary>
        private static Dictionary<string, ModelData> models;
        private static readonly Dictionary<string, UnityEngine.Texture2D> textures = new Dictionary<string, UnityEngine.Texture2D>();
        private static readonly Dictionary<string, UnityEngine.Sprite> icons = new Dictionary<string, UnityEngine.Sprite>();

        public static string Assets
        {
            get { return Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "Assets"); }
        }

        public static T Read<T>(string path)
        {
            using (FileStream f = File.OpenRead(path))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(f);
        }

        public static void Load()
        {
            Stopwatch t = Stopwatch.StartNew();
            // The base pack is opened without an existence check, so a missing file makes Load
            // throw. The packs below are optional and merged in this order.
            models = PainPack.Load(Path.Combine(Assets, "PainModels.bin"));
            string actors = Path.Combine(Assets, "PainActors.bin");
            if (File.Exists(actors))
                foreach (KeyValuePair<string, ModelData> kv in PainPack.Load(actors))
                    models[kv.Key] = kv.Value;
            string extra = Path.Combine(Assets, "PainExtra.bin");
            if (File.Exists(extra))
                foreach (KeyValuePair<string, ModelData> kv in PainPack.Load(extra))
                    models[kv.Key] = kv.Value;
            string seal = Path.Combine(Assets, "PainSeal.bin");
            if (File.Exists(seal))
                foreach (KeyValuePair<string, ModelData> kv in PainPack.Load(seal))
                    models[kv.Key] = kv.Value;
            string skins = Path.Combine(Assets, "PainSkins.bin");
            if (File.Exists(skins))
                foreach (KeyValuePair<string, ModelData> kv in PainPack.Load(skins))
                    models[kv.Key] = kv.Value;
            string sand = Path.Combine(Assets, "PainSand.bin");
            if (File.Exists(sand))
                foreach (KeyValuePair<string, ModelData> kv in PainPack.Load(sand))
                    models[kv.Key] = kv.Value;
            Plugin.Log.LogInfo("PAIN_MEDIA models=" + string.Join(",", models.Keys.ToArray()) +
                " ms=" + t.ElapsedMilliseconds);
        }

        public static bool HasModel(string role)
        {
            return models != null && models.ContainsKey(role);
        }

        public static ModelData Model(string role)
        {
            ModelData m;
            if (!models.TryGetValue(role, out m))
                throw new InvalidDataException("Pain model missing: " + role);
            return m;
        }

        public static Texture2D Texture(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            Texture2D t;
            // Missing files are cached as null too, so each name reaches the disk only once.
            if (textures.TryGetValue(file, out t)) return t;
            string path = Path.Combine(Assets, file);
            if (!File.Exists(path))
            {
                // effect textures live under Assets/VFX in the package
                path = Path.Combine(Assets, "VFX", file);
            }
            if (!File.Exists(path))
            {
                textures[file] = null;
                return null;
            }
            t = new Texture2D(2, 2);
            // LoadImage replaces the 2x2 starting texture with the file's image at its own size.
            ImageConversion.LoadImage(t, File.ReadAllBytes(path));
            t.wrapMode = TextureWrapMode.Repeat;
            LoadAuthoredMips(t, path);
            // Files with this prefix, except those whose name contains "eye", get trilinear
            // filtering and anisotropic level 8.
            if (file.StartsWith("Storm_2itc") && !file.Contains("eye"))
            {
                t.filterMode = FilterMode.Trilinear;
                t.anisoLevel = 8;
            }
            return textures[file] = t;
        }

        /// <summary>
        /// Loads optional per-level mip images (name.mipN.png) next to the
        /// texture; a level whose size does not match is skipped.
        /// </summary>
        private static void LoadAuthoredMips(Texture2D t, string path)
        {
            if (t.mipmapCount < 2) return;
            // Drops the last four characters, the extension of a name like a.png, so levels are
            // looked up as a.mip1.png, a.mip2.png and so on. The search stops at the first missing
            // level.
            string stem = path.Substring(0, path.Length - 4);
            int loaded = 0;
            for (int i = 1; i < t.mipmapCount; i++)
            {
                string file = stem + ".mip" + i + ".png";
                if (!File.Exists(file)) break;
                Texture2D m = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(m, File.ReadAllBytes(file));
                // Level i must be the base size shifted right by i, floored at 1; for example, a
                // 512x256 texture expects 128x64 at level 2.
                int w = Math.Max(1, t.width >> i), h = Math.Max(1, t.height >> i);
                if (m.width == w && m.height == h)
                {
                    t.SetPixels32(m.GetPixels32(), i);
                    loaded++;
                }
                else Plugin.Log?.LogWarning("PAIN_MIPS size mismatch " + file);
                // The temporary image is destroyed whether or not its pixels were used.
                UnityEngine.Object.Destroy(m);

            }
            if (loaded > 0)
            {
                // Apply(false) uploads without recalculating mip levels, so the authored levels
                // are kept.
                t.Apply(false);
                Plugin.Log?.LogInfo("PAIN_MIPS " + Path.GetFileName(path) +
                    " levels=" + loaded + " of " + (t.mipmapCount - 1) +
                    " fmt=" + t.format);
            }
        }

        public static Sprite Icon(string role)
        {
            Sprite sprite;
            if (icons.TryGetValue(role, out sprite)) return sprite;
            string path = Path.Combine(Assets, "Icons", role + ".png");
            Texture2D t;
            if (File.Exists(path))
            {
                t = new Texture2D(2, 2);
                ImageConversion.LoadImage(t, File.ReadAllBytes(path));
            }
            else t = PlaceholderIcons.Make(role);
            t.wrapMode = TextureWrapMode.Clamp;
            // square them (center-crop) so circular masks frame them evenly
            int sq = Math.Min(t.width, t.height);
            return icons[role] = UnityEngine.Sprite.Create(t,
                new Rect(((t.width - sq) / 2), ((t.height - sq) / 2), sq, sq),
                UnityEngine.Vector2.one * 0.5f);
        }
    }

    public static class PlaceholderIcons
    {
        /// <summary>
        /// Draws a 128x128 red disc on a dark background. A pixel is inside when its squared
        /// distance from the centre, measured in half-widths, is below 0.3, giving a radius of
        /// about 35 pixels. Icon caches the result, so the warning appears once per role.
        /// </summary>
        public static UnityEngine.Texture2D Make(string role)
        {
            UnityEngine.Texture2D t = new UnityEngine.Texture2D(128, 128, TextureFormat.RGBA32, false);
            UnityEngine.Color[] px = new UnityEngine.Color[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float dx = (x - 63.5f) / 63.5f, dy = (y - 63.5f) / 63.5f;
                    bool disc = dx * dx + dy * dy < 0.3f;
                    px[y * 128 + x] = disc ? new UnityEngine.Color(0.9f, 0.15f, 0.12f)
                        : new UnityEngine.Color(0.12f, 0.05f, 0.05f);
                }
            t.SetPixels(px); t.Apply();
            Plugin.Log.LogWarning("PAIN_ICON missing " + role + " (placeholder used)");
            return t;
        }
    }
}
