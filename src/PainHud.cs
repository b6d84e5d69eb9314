/*
 * Draws Pain's screen-space meters on one overlay canvas, and updates them once per frame from
 * LateUpdate. Install creates a single persistent object, and its first LateUpdate builds the
 * canvas and every image. Each frame then finds the local player's body, the HUD that follows it
 * and the body's "Weapon" and "Gravity" state machines. From these it sets the fill, colour, size
 * and position of each meter. If the body is not a living Pain with authority, or the HUD is
 * suppressed, everything is hidden and the pull highlight is cleared. Sprites are generated in
 * code and cached in static fields, so all meters share them.
 */
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PainMod
{
    /// <summary>Lightweight screen-space meters for Pain: a charge ring around the crosshair
    /// (Shinra level ticks), a gravity-pull ring, a cooldown shade on the Secondary slot, an
    /// altitude readout while flying and a path cooldown bar above the first extra skill slot.
    /// Built lazily on the first LateUpdate, shared by every Pain instance on the machine.</summary>
    public sealed class PainHud : MonoBehaviour
    {
        /// <summary>
        /// The single live instance; Install checks it with Unity's null test, so a destroyed
        /// instance counts as absent.
        /// </summary>
        static PainHud inst;

        public PainHud() { }
        /// <summary>
        /// Creates the HUD object at most once while it lives, and marks it to survive scene loads,
        /// so later calls do nothing.
        /// </summary>
        public static void Install()
        {
            if (!inst)
            {
                var go = new GameObject("PainHud");
                UnityEngine.Object.DontDestroyOnLoad(go);
                inst = go.AddComponent<PainHud>();
            }
        }

        // --- sprites (ring + dot marks), generated without mipmaps ---
        static Sprite ringSprite, dotSprite, tickSprite;
        /// <summary>
        /// Created by Ensure; while it is unset, nothing has been built yet.
        /// </summary>
        Canvas canvas;
        Image ring, ringBack, tickL2, tickL3, cone, cataMark; TextMeshProUGUI label, alt;
        RoR2.UI.SkillIcon uIcon, m2Icon; Image cataShade; TextMeshProUGUI cataCd;
        Image bRing, bRingBack, bTick, bTickL2; RectTransform bar;
        Image[] dots = new Image[12];
        Image[] faces = new Image[5], shades = new Image[5], frames = new Image[5];
        TextMeshProUGUI[] cds = new TextMeshProUGUI[5];
        RoR2.UI.SkillIcon rIcon;
        RoR2.UI.HUD hud;
        bool textReady;
        /// <summary>
        /// Cached across instances like the sprites above; each accessor builds its sprite on first
        /// call only.
        /// </summary>
        static Sprite thinRing, markRing;

        // Height of the path bar above the extra skill slot, in icon heights.
        public static float PathBarRow = 1.85f;

        static Sprite Ring()
        {
            if (ringSprite) return ringSprite;
            // Alpha peaks in a band at 90% of the radius. At r = 0.90 it is 1.5, clamped to 1; at
            // r = 0.93 it is (1 - 0.5) * 1.5 = 0.75; from r = 0.96 outward it is 0.
            ringSprite = MakeSprite(128, r => Mathf.Clamp01((1f - Mathf.Abs(r - 0.90f) / 0.06f) * 1.5f));
            return ringSprite;
        }
        static Sprite ThinRing()
        {
            if (thinRing) return thinRing;
            // A narrower, harder-edged band than Ring: the factor of 2.5 saturates alpha within
            // about 0.04 of r = 0.90.
            thinRing = MakeSprite(96, r => Mathf.Clamp01((1f - Mathf.Abs(r - 0.90f) / 0.07f) * 2.5f));
            return thinRing;
        }
        static Sprite MarkRing()
        {
            if (markRing) return markRing;
            // A thick band centred at 75% of the radius, used for the cone dots.
            markRing = MakeSprite(48, r => Mathf.Clamp01((1f - Mathf.Abs(r - 0.75f) / 0.20f) * 2.5f));
            return markRing;
        }
        static Sprite Dot()
        {
            if (dotSprite) return dotSprite;
            dotSprite = MakeSprite(32, r => Mathf.Clamp01((1f - r) * 2.2f) * (r < 0.55f ? 1f : Mathf.Clamp01((1f - r) * 3f)));
            return dotSprite;
        }
        static Sprite Sq()
        {
            if (tickSprite) return tickSprite;
            // A plain 4x4 white texture, tinted by each Image's colour, used for ticks, frames,
            // shades and the diamond mark.
            var t = new Texture2D(4, 4); var px = new Color[16];
            for (int i = 0; i < 16; i++) px[i] = Color.white;
            t.SetPixels(px); t.Apply();
            tickSprite = Sprite.Create(t, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            return tickSprite;
        }
        /// <summary>
        /// Builds an N x N white sprite whose alpha is f of each pixel's distance from the centre.
        /// That distance is normalised so that 1 is the half-width, and pixel centres are offset by
        /// half a pixel.
        /// </summary>
        static Sprite MakeSprite(int N, System.Func<float, float> f)
        {
            var t = new Texture2D(N, N, TextureFormat.RGBA32, false);
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float dx = x - N / 2f + 0.5f, dy = y - N / 2f + 0.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / (N / 2f);
                    // f is expected to return 0..1; the result is scaled to a byte alpha.
                    px[y * N + x] = new Color32(255, 255, 255, (byte)(f(r) * 255f));
                }
            t.SetPixels32(px); t.Apply();
            // Clamp wrap keeps the edge pixels of the sprite from bleeding across when sampled.
            t.wrapMode = TextureWrapMode.Clamp;
            return Sprite.Create(t, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f));
        }
        static Image Img(Transform parent, string name, Sprite s, Color c)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var im = go.AddComponent<Image>(); im.sprite = s; im.color = c;
            // Raycasting is turned off so the meters never capture clicks meant for the game UI.
            im.raycastTarget = false; return im;
        }
        /// <summary>
        /// Runs every frame but returns at once once the canvas exists, so all images are built a
        /// single time.
        /// </summary>
        void Ensure()
        {
            if (canvas) return;
            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorts the overlay above canvases with lower sorting orders.
            canvas.sortingOrder = 40;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // With a match of 1 the layout scales with screen height only, so sizes are in units
            // of a 1080-pixel-tall screen.
            scaler.matchWidthOrHeight = 1f;
            // charge ring around the crosshair
            ringBack = Img(transform, "PainChargeBack", Ring(), new Color(1, 1, 1, 0.16f));
            ringBack.rectTransform.sizeDelta = new Vector2(64, 64);
            ring = Img(transform, "PainCharge", Ring(), Color.white);
            ring.rectTransform.sizeDelta = new Vector2(64, 64);
            // Radial fill from the top going clockwise; PlaceTick uses the same angle convention,
            // so a tick at frac lines up with fillAmount = frac.
            ring.type = Image.Type.Filled; ring.fillMethod = Image.FillMethod.Radial360; ring.fillOrigin = (int)Image.Origin360.Top; ring.fillClockwise = true;
            tickL2 = Img(transform, "PainTick2", Sq(), new Color(1, 1, 1, 0.8f));
            tickL3 = Img(transform, "PainTick3", Sq(), new Color(1, 1, 1, 0.8f));
            // cone and its twelve dots
            cone = Img(transform, "PainCone", Ring(), new Color(0.75f, 0.65f, 1f, 0.55f));
            for (int i = 0; i < dots.Length; i++)
            {
                dots[i] = Img(transform, "PainConeDot" + i, MarkRing(), new Color(0.88f, 0.75f, 1f, 0.95f));
                dots[i].rectTransform.sizeDelta = new Vector2(18, 18);
            }
            // catastrophic marker under the crosshair
            cataMark = Img(transform, "PainCataMark", Sq(), new Color(0.78f, 0.45f, 1f, 0.95f));
            cataMark.rectTransform.sizeDelta = new Vector2(6, 6);
            cataMark.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
            // gravity-pull ring: thin ring + two level ticks
            bRingBack = Img(transform, "PainBanshoBack", ThinRing(), new Color(1, 1, 1, 0.10f));
            bRing = Img(transform, "PainBansho", ThinRing(), Color.white);
            bRing.type = Image.Type.Filled; bRing.fillMethod = Image.FillMethod.Radial360; bRing.fillOrigin = (int)Image.Origin360.Top; bRing.fillClockwise = true;
            bTick = Img(transform, "PainBanshoTick", Sq(), new Color(1, 1, 1, 0.8f));
            bTickL2 = Img(transform, "PainBanshoTickL2", Sq(), new Color(1, 1, 1, 0.8f));
            BuildBar();
            // Everything starts hidden; LateUpdate turns on only what the current state needs.
            Hide();
        }
        void BuildBar()
        {
            // Five frames, one per path, each holding a face icon with a radial cooldown shade on
            // top.
            bar = new GameObject("PainPathBar", typeof(RectTransform)).GetComponent<RectTransform>();
            bar.SetParent(transform, false);
            for (int i = 0; i < 5; i++)
            {
                frames[i] = Img(bar, "Frame" + i, Sq(), new Color(1, 1, 1, 0.9f));
                // Index i is cast to PathId, so slot i shows path i; LateUpdate relies on the same
                // mapping when comparing against the selected path.
                faces[i] = Img(frames[i].transform, "Face" + i, Media.Icon(PathIcons.Icon((PathId)i)), Color.white);
                // A negative pad insets the face 3 units inside its frame, leaving a visible
                // border.
                Stretch(faces[i].rectTransform, -3);
                shades[i] = Img(faces[i].transform, "Shade" + i, Sq(), new Color(0, 0, 0, 0.62f));
                Stretch(shades[i].rectTransform, 0);
                // The shade empties counter-clockwise as fillAmount drops toward 0.
                shades[i].type = Image.Type.Filled; shades[i].fillMethod = Image.FillMethod.Radial360; shades[i].fillOrigin = (int)Image.Origin360.Top; shades[i].fillClockwise = false;
            }
            textReady = textReady && cds[0]; // force re-check
        }
        /// <summary>
        /// Text is built separately because it borrows its font and material from a text element
        /// already inside the game HUD.
        /// </summary>
        void EnsureText(RoR2.UI.HUD h)
        {
            if (textReady || !h || !bar) return;
            // The search includes inactive children, so a font can be found even when parts of the
            // HUD are hidden.
            var src = h.GetComponentInChildren<TextMeshProUGUI>(true);
            TextMeshProUGUI Make(string n, Transform p, float size)
            {
                var go = new GameObject(n, typeof(RectTransform)); go.transform.SetParent(p, false);
                var t = go.AddComponent<TextMeshProUGUI>(); t.font = src.font; t.fontSize = size; t.alignment = TextAlignmentOptions.Center;
                t.raycastTarget = false; t.enableWordWrapping = false; t.fontSharedMaterial = src.fontSharedMaterial; return t;
            }
            // With no text to copy from, textReady stays false and the next frame tries again.
            // Make is only called after this check.
            if (!src) return;
            textReady = true;
            label = Make("PainLabel", transform, 22); label.rectTransform.sizeDelta = new Vector2(400, 30);
            alt = Make("PainAlt", transform, 13); alt.rectTransform.sizeDelta = new Vector2(300, 26);
            // Each cooldown number fills its face, so it is centred over the path icon.
            for (int i = 0; i < 5; i++) { cds[i] = Make("Cd" + i, faces[i].transform, 20); Stretch(cds[i].rectTransform, 0); }
        }
        static void Stretch(RectTransform r, float pad)
        {
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            // Anchors at both corners plus equal offsets: pad 0 fills the parent exactly, and a
            // negative pad shrinks the child on every side.
            r.offsetMin = new Vector2(-pad, -pad); r.offsetMax = new Vector2(pad, pad);
            r.localScale = Vector3.one;
        }
        void Hide()
        {
            ring.enabled = ringBack.enabled = tickL2.enabled = tickL3.enabled = cone.enabled = false;
            // These checks let Hide run safely on objects that may not exist yet or may have been
            // destroyed along with the HUD.
            if (bRing) bRing.enabled = bRingBack.enabled = bTick.enabled = bTickL2.enabled = false;
            if (cataShade) cataShade.enabled = false;
            if (cataCd) cataCd.enabled = false;
            foreach (var d in dots) d.enabled = false;
            if (cataMark) cataMark.enabled = false;
            if (bar) bar.gameObject.SetActive(false);
            if (label) label.enabled = false;
            if (alt) alt.enabled = false;
        }
        void LateUpdate()
        {
            Ensure();
            var u = RoR2.LocalUserManager.GetFirstLocalUser();
            // show only for the local, living Pain body with authority
            var b = u?.cachedBody;
            // The player must have a body of the Pain body type that this client controls and that
            // is alive; anything else hides all meters.
            if (!b || !Plugin.Body || b.bodyIndex != BodyCatalog.FindBodyIndex(Plugin.Body) || !b.hasEffectiveAuthority || !b.healthComponent || !b.healthComponent.alive)
            { Hide(); PullHighlight.Clear(); return; }
            // find the HUD that follows this body
            if (!hud || hud.targetBodyObject != b.gameObject)
            {
                // Search again whenever the cached HUD is gone or now follows another body.
                hud = null;
                foreach (var h in HUD.readOnlyInstanceList)
                    if (h && h.targetBodyObject == b.gameObject) { hud = h; break; }
                // The path-bar icon belonged to the previous HUD, so it is looked up again below.
                rIcon = null;
            }
            // HUD-level suppression (pause menu open, HUD disabled): nothing shows.
            if (Suppressed(hud))
            { Hide(); PullHighlight.Clear(); return; }
            // The bar is rebuilt if it was destroyed, for example together with a HUD it had been
            // moved under. textReady is cleared so EnsureText makes cooldown text for the new
            // faces.
            if (!bar) { BuildBar(); textReady = false; }
            EnsureText(hud);
            var w = EntityStateMachine.FindByCustomName(b.gameObject, "Weapon");
            var grav = EntityStateMachine.FindByCustomName(b.gameObject, "Gravity");
            // A Shinra charge in progress is the only case that shows the charge ring.
            var state = w ? w.state as ShinraCharge : null;
            bool cataAvail = Catastrophe.Available(b);
            if (state != null)
            {
                float l2 = Tuning.ShinraL2Time.Value, l3 = Tuning.ShinraL3Time.Value;
                // The ring fills over the full level-3 time. For example, with l3 = 2 s and Held =
                // 1 s it is half full.
                float frac = Mathf.Clamp01(state.Held / l3);
                int lvl = state.Level;
                bool isCata = state.Catastrophic;
                ring.enabled = ringBack.enabled = tickL2.enabled = tickL3.enabled = true;
                ring.fillAmount = frac;
                // plain Shinra: white until L2, warm white L2, orange L3. Catastrophic: the ring goes
                // violet and a little larger.
                ring.color = isCata ? new Color(0.78f, 0.45f, 1f, 1f) : lvl == 3 ? new Color(1f, 0.62f, 0.30f) : lvl == 2 ? new Color(1f, 0.92f, 0.78f, 0.95f) : new Color(1, 1, 1, 0.8f);
                float size = isCata ? 46 : 42;
                ring.sprite = ThinRing(); ringBack.sprite = ThinRing();
                ring.rectTransform.sizeDelta = ringBack.rectTransform.sizeDelta = new Vector2(size, size);
                // Alpha is reduced to 85% of the level colour, after the colour was chosen above.
                ring.color = new Color(ring.color.r, ring.color.g, ring.color.b, ring.color.a * 0.85f); ringBack.color = new Color(1, 1, 1, 0.1f);
                // The level-2 tick sits at l2/l3 of the circle. The level-3 tick uses 0.999, which
                // places it just before the top where the fill completes.
                PlaceTick(tickL2, l2 / l3, size); PlaceTick(tickL3, 0.999f, size);
                if (label) label.enabled = false;
                cataMark.enabled = isCata; if (isCata) PlaceMark(size);
            }
            else
            {
                ring.enabled = ringBack.enabled = tickL2.enabled = tickL3.enabled = false;
                if (label) label.enabled = false;
                // Without a charge, the diamond still shows whenever Catastrophe is available, at
                // the default ring size.
                cataMark.enabled = cataAvail; if (cataAvail) PlaceMark(42);
            }
            if (alt)
            {
                bool fly = PainFlight.Flying(b);
                alt.enabled = fly;
                if (fly)
                {
                    // altitude above terrain, measured from the feet
                    float agl = PainFlight.AltitudeAboveTerrain(b.footPosition, 600f);
                    // Readings above 900 are shown as "-- m". Otherwise the text gives the rounded
                    // altitude over the configured Catastrophe altitude.
                    alt.text = agl > 900f ? "-- m" : $"{Mathf.RoundToInt(agl)} / {Mathf.RoundToInt(Tuning.CataAltitude.Value)} m";
                    // The text turns violet only when altitude is at or above the Catastrophe
                    // altitude and below the 900 cutoff.
                    alt.color = agl >= Tuning.CataAltitude.Value && agl < 900f
                        ? new Color(0.8f, 0.6f, 1f, 0.95f) : new Color(1, 1, 1, 0.8f);
                    PlaceAlt();
                }
            }
            // The cone and its dots are hidden every frame here; nothing in this method turns them
            // back on.
            cone.enabled = false; foreach (var d in dots) d.enabled = false;
            // --- gravity pull: ring around the crosshair ---
            {
                var bg = grav ? grav.state as BanshoCharge : null;
                // The highlight follows the gravity charge for as long as it runs, even while the
                // Shinra ring takes the place of the gravity ring.
                if (bg != null) PullHighlight.Update(bg); else PullHighlight.Clear();
                // The gravity ring only shows when no Shinra charge is running, so the two rings
                // never overlap.
                if (bg != null && state == null)
                {
                    // It uses the Shinra level timings. The 0.05 floor keeps the divisor above
                    // zero if the level-3 time is set to 0.
                    float bl2 = Tuning.ShinraL2Time.Value, bl3 = Mathf.Max(0.05f, Tuning.ShinraL3Time.Value);
                    float frac = Mathf.Clamp01(bg.Held / bl3);
                    int lvl = bg.Level;
                    bool lv3 = lvl >= 3;
                    float size = lv3 ? 46 : 42; // ~9% larger at L3
                    bRing.enabled = bRingBack.enabled = bTick.enabled = bTickL2.enabled = true;
                    bRing.fillAmount = frac;
                    bRing.rectTransform.sizeDelta = bRingBack.rectTransform.sizeDelta = new Vector2(size, size);
                    // L3 pulses violet, L2 pale violet, L1 white
                    bRing.color = lv3 ? new Color(0.78f, 0.55f, 1f, 0.9f * (0.85f + 0.15f * Mathf.Sin(Time.time * 9f))) : lvl == 2 ? new Color(0.88f, 0.78f, 1f, 0.85f) : new Color(1, 1, 1, 0.72f);
                    PlaceTick(bTick, 0.999f, size); PlaceTick(bTickL2, bl2 / bl3, size);
                }
                else
                    bRing.enabled = bRingBack.enabled = bTick.enabled = bTickL2.enabled = false;
                // --- Catastrophic cooldown: a shade on the Secondary slot + seconds ---
                if (hud && (!m2Icon || m2Icon.targetSkill != b.skillLocator.secondary))
                {
                    m2Icon = null;
                    foreach (var ic in hud.GetComponentsInChildren<RoR2.UI.SkillIcon>(true))
                        if (ic.targetSkill == b.skillLocator.secondary) { m2Icon = ic; break; }
                }
                float cd = Catastrophe.CooldownLeft(b);
                // The shade shows only while the Catastrophe cooldown is running, its conditions
                // hold and the Secondary icon is visible.
                if (m2Icon && m2Icon.isActiveAndEnabled && cd > 0f && Catastrophe.Conditions(b))
                {
                    // Prefers the icon's image so the shade covers just the artwork, and falls
                    // back to the icon's own transform.
                    var host = m2Icon.iconImage ? m2Icon.iconImage.rectTransform : m2Icon.transform as RectTransform;
                    if (!cataShade || cataShade.transform.parent != host)
                    {
                        // When the host changes, the old shade is destroyed. Its countdown text
                        // was a child of it and goes too, which is why cataCd is cleared.
                        if (cataShade) Destroy(cataShade.gameObject);
                        cataShade = Img(host, "PainCataShade", Sq(), new Color(0, 0, 0, 0.34f));
                        Stretch(cataShade.rectTransform, 0);
                        cataShade.type = Image.Type.Filled; cataShade.fillMethod = Image.FillMethod.Radial360;
                        cataShade.fillOrigin = (int)Image.Origin360.Top; cataShade.fillClockwise = false;
                        cataCd = null;
                    }
                    // The countdown copies the HUD's font, so it waits until EnsureText has found
                    // one.
                    if (!cataCd && textReady)
                    {
                        var src = hud.GetComponentInChildren<TextMeshProUGUI>(true);
                        var go = new GameObject("PainCataCd", typeof(RectTransform)); go.transform.SetParent(cataShade.transform, false);
                        cataCd = go.AddComponent<TextMeshProUGUI>(); cataCd.font = src.font; cataCd.fontSharedMaterial = src.fontSharedMaterial;
                        cataCd.fontSize = 30; cataCd.alignment = TextAlignmentOptions.Center;
                        cataCd.raycastTarget = false; cataCd.enableWordWrapping = false;
                        cataCd.color = new Color(0.92f, 0.82f, 1f);
                        Stretch(cataCd.rectTransform, 0);
                    }
                    // Moving it to the last sibling draws it over the icon's other children.
                    cataShade.enabled = true; cataShade.transform.SetAsLastSibling();
                    // The fill is the share of cooldown left. For example, cd = 5 with a 20 s
                    // cooldown gives 0.25. The divisor never goes below 1.
                    cataShade.fillAmount = Mathf.Clamp01(cd / Mathf.Max(1f, Tuning.CataCooldown.Value));
                    if (cataCd) { cataCd.enabled = true; cataCd.text = Mathf.CeilToInt(cd).ToString(); }
                    // Hides the game's own cooldown number so it does not overlap this countdown.
                    if (m2Icon.cooldownText) m2Icon.cooldownText.enabled = false;
                }
                else
                {
                    // The game's cooldown number comes back once the shade goes.
                    if (cataShade && cataShade.enabled && m2Icon && m2Icon.cooldownText) m2Icon.cooldownText.enabled = true;
                    if (cataShade) cataShade.enabled = false;
                    if (cataCd) cataCd.enabled = false;
                }
                // --- path cooldown bar above the first extra skill slot (extraFirst) ---
                var ex = b.GetComponent<ExtraSkillSlots.ExtraSkillLocator>();
                // With no extra skill slot there is no icon to anchor the path bar to.
                var firstExtra = ex ? ex.extraFirst : null;
                if (hud && firstExtra && (!rIcon || rIcon.targetSkill != firstExtra))
                {
                    rIcon = null;
                    foreach (var ic in hud.GetComponentsInChildren<RoR2.UI.SkillIcon>(true))
                        if (ic.targetSkill == firstExtra) { rIcon = ic; break; }
                }
                if (rIcon && rIcon.isActiveAndEnabled)
                {
                    var rt = rIcon.transform as RectTransform;
                    // The bar is moved into the icon's parent and given the icon's anchor, so its
                    // localPosition is in the same space as the icon's.
                    if (bar.parent != rt.parent)
                    {
                        bar.SetParent(rt.parent, false); bar.localScale = Vector3.one;
                        bar.anchorMax = bar.anchorMin = rt.anchorMin; bar.pivot = new Vector2(0.5f, 0.5f);
                    }
                    // Sizes include the icon's scale, so the bar follows a scaled icon.
                    float iconWidth = rt.rect.width * rt.localScale.x, iconHeight = rt.rect.height * rt.localScale.y;
                    float face = iconWidth * 0.8f, gap = iconWidth * 0.08f;
                    bar.gameObject.SetActive(true); bar.SetAsLastSibling();
                    // A left-middle pivot makes localPosition the bar's left edge, matching the
                    // edge computed below.
                    bar.pivot = new Vector2(0f, 0.5f);
                    // For an icon 100 wide: face = 80 and gap = 8, so the bar is 5 * 80 + 4 * 8 =
                    // 432 by 80.
                    bar.sizeDelta = new Vector2(face * 5 + gap * 4, face);
                    // This takes the icon's left edge whatever its pivot. With width 100 and
                    // pivot.x 0.5 the edge is x - 50; with pivot.x 0 it is x. The bar is raised by
                    // PathBarRow icon heights, e.g. 100 * 1.85 = 185.
                    bar.localPosition = new Vector3(rt.localPosition.x - iconWidth * 0.5f - (rt.pivot.x - 0.5f) * iconWidth, rt.localPosition.y + iconHeight * PathBarRow, 0);
                    var sel = SixPaths.For(b);
                    for (int i = 0; i < 5; i++)
                    {
                        bool on = ((int)sel.Selected) == i;
                        float s = on ? face * 1.18f : face;
                        frames[i].rectTransform.sizeDelta = new Vector2(s, s);
                        frames[i].rectTransform.anchorMin = frames[i].rectTransform.anchorMax = new Vector2(0, 0.5f);
                        // Frame i is centred at face/2 + i * (face + gap). With face = 80 and gap
                        // = 8, frame 2 sits at 40 + 176 = 216. The selected frame is also raised
                        // by 8% of face (6.4) and made 18% larger (94.4).
                        frames[i].rectTransform.anchoredPosition = new Vector2(face * 0.5f + i * (face + gap), on ? (face * 0.08f) : 0f);
                        // While paths are suppressed, every frame turns violet. Otherwise the
                        // selected frame is orange and the rest are dark.
                        frames[i].color = sel.Suppressed ? new Color(0.55f, 0.35f, 0.85f, 0.9f) : (on ? new Color(1f, 0.62f, 0.25f, 1f) : new Color(0.1f, 0.1f, 0.12f, 0.85f));
                        // The 0.5 floor keeps the divisor positive for paths with no cooldown.
                        float rem = sel.Remaining((PathId)i), cdmax = Mathf.Max(0.5f, sel.Cooldown((PathId)i));
                        bool isSup = sel.Suppressed;
                        // Suppression covers every face fully. Otherwise each shade shows the
                        // share of that path's cooldown still left.
                        shades[i].fillAmount = isSup ? 1f : Mathf.Clamp01(rem / cdmax);
                        shades[i].color = isSup ? new Color(0.25f, 0.1f, 0.4f, 0.7f) : new Color(0, 0, 0, 0.62f);
                        faces[i].color = (rem > 0f || isSup) ? new Color(0.7f, 0.7f, 0.7f, 1f) : Color.white;
                        if (cds[i])
                        {
                            // While suppressed, the countdown shows time until suppression ends
                            // instead of the path's own cooldown. Nothing is shown once it reaches
                            // 0.
                            float left = isSup ? sel.suppressedUntil - Time.time : rem;
                            cds[i].text = left > 0f ? Mathf.CeilToInt(left).ToString() : "";
                            cds[i].color = isSup ? new Color(0.85f, 0.7f, 1f) : Color.white;
                        }
                    }
                }
                else
                {
                    // The bar is only hidden here while it is still under this canvas; after being
                    // moved under the HUD it keeps its last state.
                    if (bar.parent == transform) bar.gameObject.SetActive(false);
                }
            }
        }
        void PlaceAlt()
        {
            // altitude readout sits above the health bar; without one it stays above the crosshair
            var hb = hud ? hud.healthBar : null;
            // Without a health bar, the readout stays on this canvas, 30 units above the centre.
            if (!hb) { alt.rectTransform.anchoredPosition = new Vector2(0, 30); return; }
            var rt = alt.rectTransform;
            if (rt.parent != hb.transform)
            {
                // The first reparent also switches to bottom-right alignment and a larger font,
                // which suits the health-bar corner.
                rt.SetParent(hb.transform, false); rt.localScale = Vector3.one;
                alt.alignment = TextAlignmentOptions.BottomRight; alt.fontSize = 18;
            }
            // Anchored to the health bar's top-right corner, with a bottom-right pivot, so the
            // text grows up and to the left from that corner.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f); rt.pivot = new Vector2(1f, 0f);
            rt.sizeDelta = new Vector2(220, 24);
            rt.anchoredPosition = new Vector2(-2f, 6f); // right above the bar's top edge
        }
        /// <summary>
        /// Places the diamond 8 units below the ring's lower edge. For example, a 42 ring puts it
        /// at y = -29, and a 46 ring at y = -31.
        /// </summary>
        void PlaceMark(float s) { cataMark.rectTransform.anchoredPosition = new Vector2(0, -s * 0.5f - 8f); }

        /// <summary>
        /// Returns true while the game is paused, a pause screen is open or time is stopped. It
        /// also returns true when the HUD is missing or inactive, its main container is hidden, or
        /// the HUD-enable console variable is off.
        /// </summary>
        public static bool Suppressed(HUD h)
        {
            if (PauseManager.isPaused || PauseScreenController.instancesList.Count > 0 || Time.timeScale <= 0f) return true;
            if (!h || !h.isActiveAndEnabled || (h.mainContainer && !h.mainContainer.activeInHierarchy)) return true;
            return HUD.cvHudEnable != null && !HUD.cvHudEnable.value;
        }

        void PlaceTick(Image t, float frac, float s)
        {
            // Angle 0 is the top and angles grow clockwise, since x uses sine and y uses cosine.
            // For example, frac 0.25 gives (1, 0), the right side.
            float a = frac * Mathf.PI * 2f;
            Vector2 p = new Vector2(Mathf.Sin(a), Mathf.Cos(a));
            t.rectTransform.sizeDelta = new Vector2(2, 7);
            // The radius is 45% of the ring size, so the tick sits on the drawn band. A size of 42
            // gives 18.9.
            t.rectTransform.anchoredPosition = p * s * 0.45f;
            // Rotating by -frac * 360 degrees keeps each 2 x 7 tick pointing along the radius.
            t.rectTransform.localRotation = Quaternion.Euler(0, 0, -frac * 360f);
        }

    }
}
