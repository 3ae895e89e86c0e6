/*
 * Packs a game's flat pack into a compressed body and unpacks it again. A manifest entry's packlz
 * attribute, "VERSION,WINDOW", names the format and how far back a copy may reach. Version 1 is
 * the only format: the raw length (u32 LE), then groups of a flag byte and up to eight items, low
 * bit first; a clear bit is one literal byte, a set bit a copy of (offset - 1 as u16 LE,
 * length - 3 as one byte) from that far back in the output. Decompress gives null for any body
 * that does not decode to exactly its stated length with every byte of the body used.
 */
using System;

public static class PackLZ2 {

    public const int MinMatch = 3;
    public const int MaxMatch = 258;
    // the farthest copy the offset field can name
    public const int MaxWindow = 65536;
    // hash chain steps tried per position
    const int Chain = 64;

    // "1,4096" gives 4096 and version 1; anything else gives 0 and version 0.
    public static int Window(string attr, out int version) {
        version = 0;
        string[] p = (attr ?? string.Empty).Split(',');
        int v, w;
        if (p.Length != 2 || !int.TryParse(p[0].Trim(), out v) || !int.TryParse(p[1].Trim(), out w)
            || v != 1 || w < 1 || w > MaxWindow) return 0;
        version = v;
        return w;
    }

    // The compressed body, or null for a version other than 1.
    public static byte[] Compress(int version, byte[] raw, int window) {
        if (version != 1 || raw == null) return null;
        window = Math.Max(0, Math.Min(window, MaxWindow));
        int n = raw.Length;
        var outb = new System.IO.MemoryStream(n / 2 + 16);
        outb.Write(BitConverter.GetBytes((uint)n), 0, 4);
        int[] head = new int[1 << 16];
        for (int i = 0; i < head.Length; i++) head[i] = -1;
        int[] prev = new int[n];
        byte[] group = new byte[1 + 8 * 3];
        int glen = 1, items = 0, pos = 0;
        while (pos < n) {
            int best = 0, bestOff = 0;
            if (pos + MinMatch <= n) {
                int limit = Math.Min(MaxMatch, n - pos);
                for (int j = head[Hash(raw, pos)], c = 0; j >= 0 && pos - j <= window && c < Chain; j = prev[j], c++) {
                    int l = 0;
                    while (l < limit && raw[j + l] == raw[pos + l]) l++;
                    if (l > best) { best = l; bestOff = pos - j; if (l == limit) break; }
                }
            }
            int step;
            if (best >= MinMatch) {
                group[0] |= (byte)(1 << items);
                group[glen++] = (byte)(bestOff - 1);
                group[glen++] = (byte)((bestOff - 1) >> 8);
                group[glen++] = (byte)(best - MinMatch);
                step = best;
            } else {
                group[glen++] = raw[pos];
                step = 1;
            }
            // every position passed is entered in the hash chains
            for (int e = pos; e < pos + step; e++) {
                if (e + MinMatch > n) break;
                int h = Hash(raw, e);
                prev[e] = head[h];
                head[h] = e;
            }
            pos += step;
            if (++items == 8) {
                outb.Write(group, 0, glen);
                group[0] = 0; glen = 1; items = 0;
            }
        }
        if (items > 0) outb.Write(group, 0, glen);
        return outb.ToArray();
    }

    static int Hash(byte[] b, int i) {
        return ((b[i] << 8) ^ (b[i + 1] << 4) ^ b[i + 2]) & 0xffff;
    }

    // The raw bytes, or null when the version is not 1 or the body does not decode.
    public static byte[] Decompress(int version, byte[] body) {
        if (version != 1 || body == null || body.Length < 4) return null;
        long n = BitConverter.ToUInt32(body, 0);
        // a body cannot state more than its copies could produce
        if (n > (long)(body.Length - 4) * MaxMatch) return null;
        byte[] raw = new byte[n];
        int p = 4, o = 0;
        while (o < n) {
            if (p >= body.Length) return null;
            int flags = body[p++];
            for (int bit = 0; bit < 8 && o < n; bit++) {
                if ((flags & (1 << bit)) == 0) {
                    if (p >= body.Length) return null;
                    raw[o++] = body[p++];
                    continue;
                }
                if (p + 3 > body.Length) return null;
                int off = (body[p] | (body[p + 1] << 8)) + 1;
                int len = body[p + 2] + MinMatch;
                p += 3;
                if (off > o || o + len > n) return null;
                for (int k = 0; k < len; k++, o++) raw[o] = raw[o - off];
            }
        }
        return p == body.Length ? raw : null;
    }
}
