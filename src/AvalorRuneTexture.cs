using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Procedural textures for the rune effects: a 4x4 atlas of 16 rune glyphs, which the particle
    /// systems read as 4x4 tiles (start frames 0..16), and a soft radial glow for trails and puffs.
    /// Both are drawn in the given colour; the callers draw them white and tint through the material.
    /// </summary>
    public static class AvalorRuneTexture
    {
        private const int Tiles = 4;
        private const int TileSize = 32;
        private const int SoftSize = 64;

        /// <summary>
        /// Each glyph is a staff (a vertical stroke) with up to three branches picked from its index
        /// bits, in the manner of a runic alphabet, so all sixteen differ.
        /// </summary>
        public static Texture2D GenerateRuneAtlas(Color colour)
        {
            int size = Tiles * TileSize;
            Color[] px = new Color[size * size];
            // Transparent colour of the glyph's own hue, so filtering at a stroke's edge does not
            // bleed a dark fringe.
            Color clear = new Color(colour.r, colour.g, colour.b, 0f);
            for (int i = 0; i < px.Length; i++) px[i] = clear;

            for (int glyph = 0; glyph < Tiles * Tiles; glyph++)
            {
                // Frame 0 is the top-left tile. Texture rows run bottom-up, so tile row 0 is drawn
                // at the top of the texture.
                int tx = glyph % Tiles;
                int ty = Tiles - 1 - glyph / Tiles;
                DrawGlyph(px, size, tx * TileSize, ty * TileSize, glyph, colour);
            }

            Texture2D tex = new Texture2D(size, size);
            tex.name = "Avalor_RuneAtlas";
            // Clamped, so a tile on the atlas edge does not pick up the opposite edge's glyph.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// A round glow: full at the centre, falling off smoothly to nothing at the rim.
        /// </summary>
        public static Texture2D GenerateSoftTrail(Color colour)
        {
            Color[] px = new Color[SoftSize * SoftSize];
            float half = (SoftSize - 1) * 0.5f;
            for (int y = 0; y < SoftSize; y++)
            {
                for (int x = 0; x < SoftSize; x++)
                {
                    float dx = (x - half) / half;
                    float dy = (y - half) / half;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Smoothstep falloff squared, so the glow is soft but has a bright core.
                    float t = Mathf.Clamp01(1f - r);
                    float a = t * t * (3f - 2f * t);
                    px[y * SoftSize + x] = new Color(colour.r, colour.g, colour.b, colour.a * a * a);
                }
            }
            Texture2D tex = new Texture2D(SoftSize, SoftSize);
            tex.name = "Avalor_SoftTrail";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        private static void DrawGlyph(Color[] px, int size, int ox, int oy, int glyph, Color colour)
        {
            // Glyph space runs 0..1 in both axes inside a 4-pixel margin of the tile. The staff
            // every glyph carries comes first, then the branches its bits switch on.
            Stroke(px, size, ox, oy, 0.5f, 0.05f, 0.5f, 0.95f, colour);
            if ((glyph & 1) != 0) Stroke(px, size, ox, oy, 0.5f, 0.95f, 0.9f, 0.7f, colour);
            if ((glyph & 2) != 0) Stroke(px, size, ox, oy, 0.5f, 0.5f, 0.1f, 0.75f, colour);
            if ((glyph & 4) != 0) Stroke(px, size, ox, oy, 0.5f, 0.5f, 0.9f, 0.3f, colour);
            if ((glyph & 8) != 0) Stroke(px, size, ox, oy, 0.5f, 0.05f, 0.1f, 0.3f, colour);
            // Glyph 0 would be a bare staff, which reads as a line rather than a rune: it gets a
            // crossing bar instead.
            if (glyph == 0) Stroke(px, size, ox, oy, 0.15f, 0.6f, 0.85f, 0.4f, colour);
        }

        /// <summary>
        /// A line from (ax, ay) to (bx, by) in glyph space, about 2.5 pixels wide with a soft edge.
        /// Where strokes cross, the stronger alpha is kept.
        /// </summary>
        private static void Stroke(Color[] px, int size, int ox, int oy,
                                   float ax, float ay, float bx, float by, Color colour)
        {
            const float margin = 4f;
            const float width = 1.25f;
            float span = TileSize - margin * 2f;
            float pax = margin + ax * span, pay = margin + ay * span;
            float abx = (bx - ax) * span, aby = (by - ay) * span;
            float len2 = Mathf.Max(abx * abx + aby * aby, 0.0001f);
            for (int y = 0; y < TileSize; y++)
            {
                for (int x = 0; x < TileSize; x++)
                {
                    // Distance from the pixel centre to the nearest point of the segment.
                    float qx = x + 0.5f - pax, qy = y + 0.5f - pay;
                    float t = Mathf.Clamp01((qx * abx + qy * aby) / len2);
                    float dx = qx - abx * t, dy = qy - aby * t;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = Mathf.Clamp01(width + 0.5f - d) * colour.a;
                    if (alpha <= 0f) continue;
                    int i = (oy + y) * size + ox + x;
                    if (alpha > px[i].a) px[i] = new Color(colour.r, colour.g, colour.b, alpha);
                }
            }
        }
    }
}
