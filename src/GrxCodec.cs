/*
 * Converts pictures to and from an 8192-byte block: a 144x112 raster of 4-bit indices in 252 tiles
 * of 8x8 pixels over four bitplanes, plus 16 RGB332 palette bytes. Convert resamples a bottom-up
 * Color32 image by fit or crop, chooses the palette by median cut, optionally dithers, maps each
 * pixel to its nearest entry, then runs Encode and Decode in turn so the returned raster is what
 * the block stores. Decode undoes Encode's rotation, tiling and plane split in reverse. Preview
 * draws raster and palette as a scaled texture with rounded corners.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

//==============================================================================
// Picture block: a 144x112 raster of 16 colours, stored as 14x18 tiles of
// 8x8 pixels in four bitplanes, followed by a 16-entry RGB332 palette.
//==============================================================================
public static class GrxCodec
{
    public const int BlockSize = 8192;

    const int Plane = 2048;           // 256 tiles x 8 rows
    const int TilesW = 14, TilesH = 18;
    const int Tiles = TilesW * TilesH; // 252
    /// <summary>
    /// Tiles end at byte 2015 of each plane, so the palette fills bytes 2016-2031 of plane 0's
    /// area; planes 1-3 start at 2048, 4096 and 6144.
    /// </summary>
    const int PalOfs = 2016;

    public static int Width(bool horz) { return 144; }
    public static int Height(bool horz) { return 112; }

    // RGB332: red in bits 0-2, green in bits 3-5, blue in bits 6-7.
    public static Color32 ToColor(byte c)
    {
        // Three-bit fields scale by 255/7 and the two-bit blue by 255/3, so 0x07 is full red and
        // 0xC0 full blue.
        return new Color32((byte)Mathf.RoundToInt((c & 7) * 255f / 7), (byte)Mathf.RoundToInt(((c >> 3) & 7) * 255f / 7), (byte)Mathf.RoundToInt((c >> 6) * 255f / 3), 255);
    }

    public static byte ToRgb332(int r, int g, int b)
    {
        // Channels are expected in 0-255 and rounded to the nearest level: red 128 gives 128*7/255
        // = 3.51, stored as 4.
        return (byte)(Mathf.RoundToInt(b * 3f / 255) << 6 | Mathf.RoundToInt(g * 7f / 255) << 3 | Mathf.RoundToInt(r * 7f / 255));
    }

    /// <summary>
    /// Plane 0 carries bit value 2 and plane 1 bit value 1 of the index; planes 2 and 3 carry 4 and
    /// 8.
    /// </summary>
    static readonly int[] PlaneValue = { 0x02, 0x01, 0x04, 0x08 };

    // Rotates an 8x8 one-bit tile by 90 degrees.
    static void TileRot(byte[] t)
    {
        byte[] o = new byte[8];
        for (int r = 0; r < 8; r++)
        {
            int b = 0;
            // Bit c of output row 7-r is bit r of input row c, so bit 0 of row 0 moves to row 7;
            // four calls restore the tile, which Decode relies on.
            for (int c = 0; c < 8; c++) b |= (t[c] >> r & 1) << c;
            o[7 - r] = (byte)b;
        }
        Array.Copy(o, t, 8);
    }

    public static byte[] Encode(byte[] seen, byte[] palette, bool horz)
    {
        int w = Width(horz);

        // seen raster transposed and mirrored into the tile layout
        byte[] visible = new byte[16128];
        // visible is 144 rows of 112: row x is seen's column 143-x from top to bottom, so seen
        // pixel (143, 0) becomes visible's first.
        for (int x = 0; x < 144; x++)
            for (int y = 0; y < 112; y++) visible[x * 112 + y] = seen[y * w + (143 - x)];

        // visible → bitplanes
        byte[] block = new byte[BlockSize];
        byte[] tile = new byte[8];
        for (int i = 0; i < Tiles; i++)
        {
            int ty = i / TilesW, tx = i % TilesW;
            for (int plane = 0; plane < 4; plane++)
            {
                for (int row = 0; row < 8; row++)
                {
                    int v = 0;
                    for (int col = 0; col < 8; col++)
                        if ((visible[(ty * 8 + row) * 112 + tx * 8 + col] & PlaneValue[plane]) != 0) v |= 0x80 >> col;
                    tile[row] = (byte)v;
                }
                if (horz) TileRot(tile);
                Array.Copy(tile, 0, block, plane * Plane + i * 8, 8);
            }
        }
        // Entries past the given palette, or all of them when it is null, are written as 0.
        for (int i = 0; i < 16; i++) block[PalOfs + i] = palette != null && i < palette.Length ? palette[i] : (byte)0;
        return block;
    }

    // block → seen raster + palette (inverse of Encode)
    public static byte[] Decode(byte[] block, bool horz, out byte[] palette)
    {
        byte[] visible = new byte[16128];
        byte[] tile = new byte[8];
        for (int i = 0; i < Tiles; i++)
        {
            int ty = i / TilesW, tx = i % TilesW;
            for (int plane = 0; plane < 4; plane++)
            {
                Array.Copy(block, plane * Plane + i * 8, tile, 0, 8);
                if (horz) { TileRot(tile); TileRot(tile); TileRot(tile); } // inverse rotation
                for (int row = 0; row < 8; row++)
                    for (int col = 0; col < 8; col++)
                        if ((tile[row] & (0x80 >> col)) != 0) visible[(ty * 8 + row) * 112 + tx * 8 + col] |= (byte)PlaneValue[plane];
            }
        }
        palette = new byte[16];
        Array.Copy(block, PalOfs, palette, 0, 16);
        int w = Width(horz), h = Height(horz);
        byte[] seen = new byte[w * h];
        for (int x = 0; x < 144; x++)
            for (int y = 0; y < 112; y++) seen[y * w + (143 - x)] = visible[x * 112 + y];
        return seen;
    }

    //----------------------------------------------------------------------
    // Image → block (resample, palette choice, optional 4x4 Bayer dither).
    //----------------------------------------------------------------------
    const float Gain = 48f;
    static readonly int[] Bayer4 = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };
    /// <summary>
    /// fit letterboxes the whole picture and otherwise it is cropped to fill; sharp takes one
    /// source pixel instead of averaging; panX and panY, clamped to 0-1, place the crop window.
    /// </summary>
    public class Options { public bool fit, sharp, dither; public float panX = 0.5f, panY = 0.5f; }
    public class Result
    {
        public byte[] block, seen, palette;
        public int sourceColours;
        public float cutFraction;
    }

    public static Result Convert(Color32[] src, int srcW, int srcH, bool horz, Options o)
    {
        int w = Width(horz), h = Height(horz);
        Result res = new Result();

        float scale, x0, y0, padX = 0, padY = 0;
        if (o.fit)
        {
            // The smaller ratio keeps the whole source inside and centres it: 288x112 gives scale
            // 0.5, padX 0 and padY (112-56)/2 = 28.
            scale = Mathf.Min((float)w / srcW, (float)h / srcH);
            padX = (w - srcW * scale) / 2; padY = (h - srcH * scale) / 2;
            x0 = y0 = 0;
            res.cutFraction = 0;
        }
        else
        {
            // The larger ratio fills the frame: 288x112 gives scale 1, a 144x112 window, x0 =
            // 144*panX and cutFraction 0.5.
            scale = Mathf.Max((float)w / srcW, (float)h / srcH);
            float cropW = w / scale, cropH = h / scale;
            x0 = (srcW - cropW) * Mathf.Clamp01(o.panX);
            y0 = (srcH - cropH) * Mathf.Clamp01(o.panY);
            res.cutFraction = 1f - (cropW * cropH) / ((float)srcW * srcH);
        }

        // area-average resample, source alpha composited over black
        Vector3[] area = new Vector3[w * h];
        HashSet<int> colours = new HashSet<int>();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Output pixel (x, y) covers the source rectangle fx0-fx1 by fy0-fy1; one lying
                // wholly in the padding stays black.
                float fx0 = (x - padX) / scale + x0, fx1 = (x + 1 - padX) / scale + x0;
                float fy0 = (y - padY) / scale + y0, fy1 = (y + 1 - padY) / scale + y0;
                Vector3 c = Vector3.zero;
                if (fx1 > 0 && fy1 > 0 && fx0 < srcW && fy0 < srcH)
                {
                    if (o.sharp)
                        c = Sample(src, srcW, srcH, (int)((fx0 + fx1) / 2), (int)((fy0 + fy1) / 2));
                    else
                    {
                        float coverage = 0;
                        for (int sy = Mathf.Max(0, (int)fy0); sy < Mathf.Min(srcH, Mathf.CeilToInt(fy1)); sy++)
                        {
                            float wy = Mathf.Min(fy1, sy + 1) - Mathf.Max(fy0, sy);
                            for (int sx = Mathf.Max(0, (int)fx0); sx < Mathf.Min(srcW, Mathf.CeilToInt(fx1)); sx++)
                            {
                                float wt = wy * (Mathf.Min(fx1, sx + 1) - Mathf.Max(fx0, sx));
                                c += Sample(src, srcW, srcH, sx, sy) * wt;
                                coverage += wt;
                            }
                        }
                        // Dividing by the full rectangle area rather than by coverage counts any
                        // part beyond the source edge as black; coverage only shows whether a
                        // pixel was hit.
                        if (coverage > 0) c /= (fx1 - fx0) * (fy1 - fy0);
                    }
                }
                area[y * w + x] = c;
                colours.Add(((int)c.x << 16) | ((int)c.y << 8) | (int)c.z);
            }
        res.sourceColours = colours.Count;

        // the 16-entry palette
        byte[] pal = ChoosePalette(area);
        Vector3[] paletteRgb = new Vector3[16];
        for (int i = 0; i < 16; i++) { Color32 c = ToColor(pal[i]); paletteRgb[i] = new Vector3(c.r, c.g, c.b); }

        byte[] seen = new byte[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                Vector3 c = area[y * w + x];
                if (o.dither) // 4x4 Bayer, recentred around zero
                {
                    // d runs from -0.46875 to +0.46875, so after Gain all three channels move
                    // together by at most 22.5.
                    float d = (Bayer4[(y & 3) * 4 + (x & 3)] + 0.5f) / 16 - 0.5f;
                    c += new Vector3(d, d, d) * Gain;
                }
                seen[y * w + x] = Nearest(paletteRgb, c);
            }

        res.block = Encode(seen, pal, horz);
        res.seen = Decode(res.block, horz, out res.palette);
        return res;
    }

    static Vector3 Sample(Color32[] src, int srcW, int srcH, int x, int y)
    {
        // Source row 0 is the bottom, so y is flipped; both coordinates are clamped into the
        // image, and the alpha scaling below composites over black.
        Color32 c = src[(srcH - 1 - Mathf.Clamp(y, 0, srcH - 1)) * srcW + Mathf.Clamp(x, 0, srcW - 1)];
        float a = c.a / 255f;
        return new Vector3(c.r * a, c.g * a, c.b * a);
    }

    static byte Nearest(Vector3[] pal, Vector3 c)
    {
        int best = 0;
        float bd = float.MaxValue;
        for (int i = 0; i < pal.Length; i++)
        {
            Vector3 d = pal[i] - c;
            // Squared differences are weighted 0.3, 0.59 and 0.11 for red, green and blue; the
            // strict comparison keeps the lowest index on ties, so slot 0 beats unused slots that
            // are also black.
            float dd = d.x * d.x * 0.3f + d.y * d.y * 0.59f + d.z * d.z * 0.11f;
            if (dd < bd) { bd = dd; best = i; }
        }
        return (byte)best;
    }

    // More than 15 distinct colours → median cut into at most 15 boxes.
    // Channels: 0=R 1=G 2=B; boxes hold weighted RGB332 colours.
    class Box
    {
        public List<KeyValuePair<byte, int>> items = new List<KeyValuePair<byte, int>>();
        public int Range(int axis)
        {
            int lo = 255, hi = 0;
            foreach (KeyValuePair<byte, int> kv in items) { int v = Channel(kv.Key, axis); lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
            return hi - lo;
        }
    }

    static int Channel(byte c, int axis)
    {
        Color32 col = ToColor(c);
        return axis == 0 ? col.r : axis == 1 ? col.g : col.b;
    }

    static byte[] ChoosePalette(Vector3[] rgb)
    {
        Dictionary<byte, int> counts = new Dictionary<byte, int>();
        foreach (Vector3 px in rgb)
        {
            // Pixels are reduced to RGB332 and counted, so each colour is weighted by its pixel
            // count.
            byte b332 = ToRgb332((int)px.x, (int)px.y, (int)px.z);
            if (b332 == 0) continue; // index 0 is kept for black
            int n; counts.TryGetValue(b332, out n);
            counts[b332] = n + 1;
        }

        List<byte> colours = new List<byte>();
        if (counts.Count <= 15)
            colours.AddRange(counts.Keys);
        else
        {
            List<Box> boxes = new List<Box>();
            Box first = new Box();
            foreach (KeyValuePair<byte, int> kv in counts) first.items.Add(kv);
            boxes.Add(first);
            // Each round splits one box, so at most 15 remain; it stops early when no box of two
            // or more items has any spread.
            while (boxes.Count < 15)
            {
                // split the widest box on any channel
                Box splitBox = null; int axis = 0, worst = -1;
                foreach (Box b in boxes)
                {
                    if (b.items.Count < 2) continue;
                    for (int a = 0; a < 3; a++)
                    {
                        int r = b.Range(a);
                        if (r > worst) { worst = r; splitBox = b; axis = a; }
                    }
                }
                if (splitBox == null || worst == 0) break;
                int ax = axis;
                splitBox.items.Sort((p, q) => Channel(p.Key, ax).CompareTo(Channel(q.Key, ax)));
                int total = 0;
                foreach (KeyValuePair<byte, int> kv in splitBox.items) total += kv.Value;
                int acc = 0, cut = 1;
                // The cut follows the first item where the running weight reaches half, always
                // leaving an item on each side: weights 5, 1, 1, 1 cut after the first, since 5*2
                // >= 8.
                for (int i = 0; i < splitBox.items.Count - 1; i++)
                {
                    acc += splitBox.items[i].Value; cut = i + 1;
                    if (acc * 2 >= total) break;
                }
                Box second = new Box();
                second.items.AddRange(splitBox.items.GetRange(cut, splitBox.items.Count - cut));
                splitBox.items.RemoveRange(cut, splitBox.items.Count - cut);
                boxes.Add(second);
            }
            foreach (Box b in boxes)
            {
                float r = 0, g = 0, bl = 0; int n = 0;
                foreach (KeyValuePair<byte, int> kv in b.items)
                {
                    Color32 c = ToColor(kv.Key);
                    r += c.r * kv.Value; g += c.g * kv.Value; bl += c.b * kv.Value; n += kv.Value;
                }
                // Each box's pixel-weighted mean is quantised back to RGB332; black or repeated
                // means are dropped, so fewer than 15 colours can result.
                byte mean = ToRgb332((int)(r / n), (int)(g / n), (int)(bl / n));
                if (mean != 0 && !colours.Contains(mean)) colours.Add(mean);
            }
        }

        byte[] pal = new byte[16]; // pal[0] = black
        for (int i = 0; i < colours.Count && i < 15; i++) pal[i + 1] = colours[i];
        return pal;
    }

    // Scaled preview: the seen raster through the palette, corners black
    public static Texture2D Preview(byte[] seen, byte[] palette, bool horz, int scale)
    {
        int w = Width(horz), h = Height(horz);
        Texture2D tex = new Texture2D(w * scale, h * scale, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Point;
        Color32[] px = new Color32[w * scale * h * scale];
        Color32 black = new Color32(0, 0, 0, 255);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                Color32 c = InCorner(x, y, w, h) ? black : ToColor(palette[seen[y * w + x] & 0x0F]);
                for (int dy = 0; dy < scale; dy++)
                    for (int dx = 0; dx < scale; dx++)
                        px[((h - 1 - y) * scale + (scale - 1 - dy)) * w * scale + x * scale + dx] = c;
            }
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    // Rounded cuts of radius 4 at all four corners
    static bool InCorner(int x, int y, int w, int h)
    {
        // dx and dy count 1 to 4 into the outer four columns or rows on either side and 0
        // elsewhere; x = 0 and x = w-1 both give 4.
        int dx = x < 4 ? 4 - x : (x >= w - 4 ? x - (w - 4 - 1) : 0);
        int dy = y < 4 ? 4 - y : (y >= h - 4 ? y - (h - 4 - 1) : 0);
        // A pixel is cut where both are nonzero and their squares sum past 16: (0,0) gives 32 and
        // (3,0) gives 17, both black, while (2,1) gives 13 and stays.
        return dx > 0 && dy > 0 && dx * dx + dy * dy > 16;
    }
}
