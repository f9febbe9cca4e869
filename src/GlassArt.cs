/*
 * Builds textures in code from per-pixel formulas. Mist makes a new texture on each call for a
 * given screen size and window rectangle, while Rune and Glint are made once and cached in static
 * fields. Rune measures each pixel's distance to a few line segments through SegDist, and Hash and
 * Noise give smooth pseudo-random values on an integer grid.
 */
using UnityEngine;

namespace VolvaMirror
{
    // Procedurally drawn textures: the mist around a viewing window, a glowing rune, and a soft light catch.
    public static class GlassArt
    {
        private static Texture2D s_rune;
        private static Texture2D s_glint;

        // A quarter-resolution overlay: a faint frost tint inside the window that thickens toward its edges,
        // a bright line along its border, and a dark translucent veil outside that deepens with distance.
        public static Texture2D Mist(int sw, int sh, Rect win)
        {
            // One texel for each 4×4 block of screen pixels, never less than 8×8; each texel
            // samples the screen point at its centre, so texel (0,0) samples (2,2).
            int tw = Mathf.Max(8, sw / 4), th = Mathf.Max(8, sh / 4);
            var px = new Color32[tw * th];
            // The largest gap from the window to a screen edge, plus 1. SmoothStep clamps d / dMax
            // at 1, so the veil's alpha rises from 0.32 near the window to 0.5 at that distance
            // and stays at 0.5 beyond it.
            float dMax = Mathf.Max(win.xMin, sw - win.xMax, win.yMin, sh - win.yMax) + 1f;
            for (int y = 0; y < th; y++)
                for (int x = 0; x < tw; x++)
                {
                    float sx = (x + 0.5f) * 4, sy = (y + 0.5f) * 4;
                    // dx and dy are 0 on any axis where the point lies within the window, so d is
                    // the distance to the window rectangle and is 0 inside it.
                    float dx = Mathf.Max(win.xMin - sx, 0f, sx - win.xMax);
                    float dy = Mathf.Max(win.yMin - sy, 0f, sy - win.yMax);
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    Color c;
                    if (d <= 0)
                    {
                        // Inside the window: a faint frost tint that fades out within 14 pixels of its edges.
                        float edge = Mathf.Min(Mathf.Min(sx - win.xMin, win.xMax - sx), Mathf.Min(sy - win.yMin, win.yMax - sy));
                        // Frost is 0.22 at the edge, 0.11 at 7 pixels in, and 0 from 14 pixels in.
                        float frost = Mathf.Clamp01(1f - edge / 14f) * 0.22f;
                        c = new Color(0.75f, 1f, 0.97f, frost);
                    }
                    else
                    {
                        float t = Mathf.SmoothStep(0, 1, d / dMax);
                        c = new Color(0.02f, 0.04f, 0.05f, 0.32f + 0.18f * t);
                        // Near the border two bands are blended over the veil: a dark rim within
                        // 10 pixels, then the bright line within 3.5. At d = 2 the line colour
                        // keeps 1 − 2/3.5 ≈ 0.43 of the weight.
                        if (d < 10f) c = Color.Lerp(new Color(0.05f, 0.09f, 0.1f, 0.7f), c, d / 10f);
                        if (d < 3.5f) c = Color.Lerp(new Color(0.7f, 1f, 0.96f, 0.95f), c, d / 3.5f);
                    }
                    px[y * tw + x] = c;
                }
            var tex = new Texture2D(tw, th, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "vm_mist" };
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Mixes the two coordinates with integer multiplies and xor-shifts, then keeps the low 16
        /// bits scaled to 0..1.
        /// </summary>
        private static float Hash(int x, int y)
        {
            int h = x * 374761393 + y * 668265263;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h ^ (h >> 16)) & 0xffff) / 65535f;
        }

        /// <summary>
        /// Value noise: hashes the four surrounding grid corners and blends them bilinearly, with
        /// the fractions eased by 3t² − 2t³ so the slope is zero at every corner.
        /// </summary>
        private static float Noise(float x, float y)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float xf = x - xi, yf = y - yi;
            xf = xf * xf * (3 - 2 * xf); yf = yf * yf * (3 - 2 * yf);
            float a = Hash(xi, yi), b = Hash(xi + 1, yi), c = Hash(xi, yi + 1), d = Hash(xi + 1, yi + 1);
            return Mathf.Lerp(Mathf.Lerp(a, b, xf), Mathf.Lerp(c, d, xf), yf);
        }

        /// <summary>
        /// Projects p onto the segment, clamps the result to the segment's ends, and returns the
        /// distance to that nearest point.
        /// </summary>
        private static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        // A glowing rune: a vertical stave, two strokes branching down from its middle, and a short bar near one end.
        public static Texture2D Rune()
        {
            if (s_rune) return s_rune;
            var p = new Color32[64 * 64];
            var segs = new[] {
                new[] { new Vector2(32, 8), new Vector2(32, 56) },
                new[] {new Vector2(32, 34), new Vector2(15, 52)},
                new[] {new Vector2(32, 34), new Vector2(49, 52)},
                new[] {new Vector2(24, 12), new Vector2(40, 12)}};
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    var uv = new Vector2(x + 0.5f, y + 0.5f);
                    float d = 99f;
                    for (int s = 0; s < segs.Length; s++) d = Mathf.Min(d, SegDist(uv, segs[s][0], segs[s][1]));
                    // Core alpha is 1 within 1.2 pixels of a stroke and fades out by 2.2; the glow
                    // is 0.45 on a stroke and fades out by 9. Alpha takes the larger of the two,
                    // and the colour whitens as the core rises.
                    float core = Mathf.Clamp01(2.2f - d), glow = Mathf.Clamp01(1f - d / 9f) * 0.45f;
                    float a = Mathf.Max(core, glow);
                    var col = Color.Lerp(new Color(0.3f, 0.95f, 0.90f), Color.white, core);
                    p[y * 64 + x] = new Color(col.r, col.g, col.b, a);
                }
            s_rune = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "vm_rune" };
            s_rune.SetPixels32(p);
            s_rune.Apply();
            return s_rune;
        }

        // Soft vertical light catch on the glass; alpha is animated.
        public static Texture2D Glint()
        {
            if (s_glint) return s_glint;
            var p = new Color32[128 * 8];
            for (int x = 0; x < 128; x++)
            {
                // t runs from -1 to 1 across the width. Alpha is a broad Gaussian peak of 0.32 at
                // the centre plus a narrow 0.18 peak at t = 0.45, near texel 92, and every row is
                // the same.
                float t = x / 127f * 2f - 1f;
                float a = Mathf.Exp(-t * t * 6f) * 0.32f + Mathf.Exp(-(t - 0.45f) * (t - 0.45f) * 90f) * 0.18f;
                for (int y = 0; y < 8; y++) p[y * 128 + x] = new Color(1, 1, 1, a);
            }
            s_glint = new Texture2D(128, 8, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "vm_glint" };
            s_glint.SetPixels32(p);
            s_glint.Apply();
            return s_glint;
        }
    }
}
