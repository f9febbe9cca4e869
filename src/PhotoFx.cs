using UnityEngine;

namespace VolvaMirror
{
    /// <summary>"Fotografering": färgerna smälts först ihop per liten ruta, sedan dras
    /// mättnaden ner, en varm ton och lite kontrast läggs på, och sist ett rutmönster
    /// med brus och en vinjett.</summary>
    public static class PhotoFx
    {
        /// <summary>
        /// Expects src to hold w*h pixels row by row. The result has the same length, and its alpha
        /// is always 255.
        /// </summary>
        public static Color32[] Paint(Color32[] src, int w, int h)
        {
            var dst = new Color32[src.Length];
            // The seed comes from the size alone, so equal sizes give the same grain every time.
            // For example, 640x480 gives 640*31+480 = 20320.
            var rnd = new System.Random(w * 31 + h);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // 1) kamerans hopsmält: den av de fyra grannrutorna som ser lugnast ut överlever
                    float bestVar = float.MaxValue;
                    float R = 0f, G = 0f, B = 0f;
                    for (int o = 0; o < 4; o++)
                    {
                        // Each o picks one of four 3x3 windows that have (x, y) as a corner. o=0
                        // spans x-2..x and y-2..y, and o=3 spans x..x+2 and y..y+2.
                        int x0 = (o & 1) == 0 ? x - 2 : x, y0 = (o & 2) == 0 ? y - 2 : y;
                        float sR = 0f, sG = 0f, sB = 0f, sL = 0f, sQ = 0f; int n = 0;
                        for (int yy = y0; yy <= y0 + 2; yy++)
                        {
                            // Rows are clamped to the border, so every window always has 9
                            // samples, even at the edges.
                            int cy = yy < 0 ? 0 : yy >= h ? h - 1 : yy;
                            for (int xx = x0; xx <= x0 + 2; xx++)
                            {
                                int cx = xx < 0 ? 0 : xx >= w ? w - 1 : xx;
                                var p = src[cy * w + cx];
                                sR += p.r; sG += p.g; sB += p.b;
                                float l = p.r * .3f + p.g * .59f + p.b * .11f;
                                sL += l; sQ += l * l; n++;
                            }
                        }
                        // Luminance variance is E[l²] - mean². The calmest window wins, and with
                        // strict < a tie keeps the earlier window.
                        float mean = sL / n, v = sQ / n - mean * mean;
                        if (v < bestVar) { bestVar = v; R = sR / n; G = sG / n; B = sB / n; }
                    }
                    // 2) mättnaden dras ner — en gammal, lätt urblekt film
                    float gray = R * .3f + G * .59f + B * .11f;
                    R = gray + (R - gray) * .86f; G = gray + (G - gray) * .86f; B = gray + (B - gray) * .86f;
                    // 3) varm ton: lite mer rött, mindre blått
                    R = R * 1.04f + 4f; G = G * 1.00f + 2f; B = B * .93f;
                    // 4) lite mer kontrast kring mitten
                    R = 128f + (R - 128f) * 1.05f; G = 128f + (G - 128f) * 1.05f; B = 128f + (B - 128f) * 1.05f;
                    // 5) rutmönster + brus + vinjett
                    float cell = (((x >> 1) + (y >> 1)) & 1) == 0 ? .975f : 1f;
                    // Grain shifts the cell factor by at most ±0.0175.
                    float noise = cell + (float)(rnd.NextDouble() - .5) * .035f;
                    float px = (x + .5f) / w - .5f, py = (y + .5f) / h - .5f;
                    // The centre stays untouched until dist² passes .08/1.4 ≈ .057. In a corner,
                    // dist² is .5 and vig = 1 - .62*.55 ≈ .66.
                    float vig = 1f - Mathf.Clamp01((px * px + py * py) * 1.4f - .08f) * .55f;
                    float mul = noise * vig;
                    dst[y * w + x] = new Color32(Byte(R * mul), Byte(G * mul), Byte(B * mul), 255);
                }
            }
            return dst;
        }

        /// <summary>
        /// Clamping before the cast keeps values above 255 or below 0 from wrapping around.
        /// </summary>
        static byte Byte(float v) => (byte)(v < 0f ? 0f : v > 255f ? 255f : v);
    }
}
