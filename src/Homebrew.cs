/*
 * Matches manifest game entries against the user's ROM files and builds the chosen game into a
 * flat pack at a per-slot path. The pack is either padded with 0xff to whole 64K parts, or
 * replaced by a verified PackLZ2 body when the entry asks for one. Separately, GamePicture goes
 * from a base game's sys_core record to its grx index, then to the grx file, then to a raw or
 * PackLZ-packed 8K section, which must pass IsPicture. Slot settings are stored as indented JSON
 * per device under the persistent data folder, next to that device's slot pack files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using UnityEngine;

public static class Homebrew {

    public const int ScreenSector = 47;
    /// <summary>
    /// Shared by CleanTitle, which keeps at most this many characters, and PrefValue, which cuts
    /// flipped titles to this length.
    /// </summary>
    public const int TitleLen = 15;
    // appended to a pref value when the title is flipped
    public const char FlipMark = '@';
    // the game records in sys_core: their file offset, base address, record
    // size and count; bytes 12-13 of a record may point back into the table,
    // byte 2 names the grx picture
    const long GamesTable = 0xcb800L;
    const int GamesBase = 0xb800;
    const int GameRecord = 14;
    const int GamesMax = 224;
    // grx values that carry no picture: the placeholder and the slot games
    const int GrxPlaceholder = 109;
    const int GrxSlotsFirst = 248;
    /// <summary>
    /// The only characters CleanTitle keeps; any other character is dropped, not replaced.
    /// </summary>
    public const string TitleChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 .-+";

    // one slot's preferences value: "base-title[@]"
    public static string PrefValue(int baseId, string title, bool flip) {
        // Only flipped titles are cut, and trailing spaces left by the cut are trimmed. An
        // unflipped title is written at any length. Example: PrefValue(12, "SPACE", true) gives
        // "12-SPACE@".
        if (flip && title.Length > TitleLen)
            title = title.Substring(0, TitleLen).TrimEnd();
        return baseId + "-" + title + (flip ? FlipMark.ToString() : string.Empty);
    }

    // slots take the ids 186..193
    public static int SlotId(int k) { return BKResources.HomebrewFirst + k; }
    /// <summary>
    /// Accepts exactly the eight ids SlotId gives for k = 0..7, so 186 and 193 pass and 194 fails.
    /// </summary>
    public static bool IsSlotId(int id) { return id >= BKResources.HomebrewFirst && id < BKResources.HomebrewFirst + BKResources.HomebrewSlots; }

    // where slot k's title picture sits in its grx file
    public static int ScreenOffset(int k) { return ((BKResources.HomebrewGrxFirst + k) % 8) * GrxCodec.BlockSize; }

    // the title picture for base game `baseId`, or null when there is none
    // (a placeholder or slot grx, missing files, or no valid picture)
    public static byte[] GamePicture(int baseId, Func<string, string> localTarget) {
        // A negative id, such as LocalSlot's default of -1 for a pack's own artwork, never has a
        // base picture.
        if (baseId < 0) return null;
        try {
            // localTarget maps a system file name to a local path, or to null when that file is
            // not available.
            string cart = localTarget("sys_core");
            string grx1 = localTarget("grx01");
            if (cart == null || grx1 == null) return null;

            // the 224 14-byte game records
            byte[] sys = new byte[GamesMax * GameRecord];
            using (var fs = File.OpenRead(cart)) {
                // A sys_core of any size other than 0xd0000 bytes is rejected before anything is
                // read.
                if (fs.Length != 0xd0000L) return null;
                fs.Seek(GamesTable, SeekOrigin.Begin);
                // Reads 224 × 14 = 3136 bytes starting at the table's file offset.
                if (fs.Read(sys, 0, sys.Length) != sys.Length) return null;
            }
            // the records' extent: a record's pointer into the table ends it
            int lowEnd = GamesBase + sys.Length;
            for (int i = 0; GamesBase + i * GameRecord < lowEnd; i++) {
                int p = sys[i * GameRecord + 12] | (sys[i * GameRecord + 13] << 8);
                if (p >= GamesBase && p < lowEnd) lowEnd = p;
            }
            // The whole of baseId's record must lie below lowEnd. With lowEnd at 0xb8a8, baseId 11
            // ends exactly at it and passes, while baseId 12 fails.
            if (GamesBase + (baseId + 1) * GameRecord > lowEnd) return null;

            int grx = sys[baseId * GameRecord + 2];
            if (grx == GrxPlaceholder || grx >= GrxSlotsFirst) return null;

            // grx files starting with "GD" hold 16 packed pictures each, found
            // through a table of offset/size pairs; others hold 8 plain 8K ones
            bool packed;
            // The format is decided from grx01's first two bytes only, and then applies to
            // whichever grx file holds the picture.
            using (var fs = File.OpenRead(grx1)) packed = fs.ReadByte() == 'G' && fs.ReadByte() == 'D';
            // Example with grx 37: packed files hold 16 pictures, so 37 / 16 + 1 picks "grx03";
            // plain files hold 8, so 37 / 8 + 1 picks "grx05".
            string img = localTarget("grx" + (packed ? grx / 16 + 1 : grx / 8 + 1).ToString("D2"));
            if (img == null) return null;
            byte[] page = File.ReadAllBytes(img);
            byte[] raw = new byte[GrxCodec.BlockSize];
            if (packed) {
                // the picture's own section: its offset and its stored size
                int q = 4 + (grx % 16) * 4;
                int off = page[q] | (page[q + 1] << 8);
                int size = page[q + 2] | (page[q + 3] << 8);
                // The chosen file's own "GD" header is checked too. An offset of 0xffff, or a
                // section running past the end of the file, means no picture.
                if (page[0] != 'G' || page[1] != 'D' || off == 0xffff || off + size > page.Length) return null;
                byte[] pk = new byte[size];
                Array.Copy(page, off, pk, 0, size);
                // The 8K buffer is replaced by the decompressed result, so IsPicture rejects any
                // output that is not exactly 8192 bytes.
                raw = PackLZ.Decompress(pk);
            } else {
                // Example: grx 37 in a plain file sits at (37 % 8) × 0x2000 = 0xa000, and the
                // whole 8K must fit inside the file.
                int offset = (grx % 8) * GrxCodec.BlockSize;
                if (offset + GrxCodec.BlockSize > page.Length) return null;
                Array.Copy(page, offset, raw, 0, GrxCodec.BlockSize);
            }
            return IsPicture(raw) ? raw : null;
        } catch (Exception ex) {
            Debug.Log("Homebrew: no game picture for " + baseId + ": " + ex.Message);
            return null;
        }
    }

    // a valid picture: byte 2016 clear, some of 2017-2031 set, and the tail of
    // each 2K quarter clear
    static bool IsPicture(byte[] block) {
        // Rejects null input, any length other than the 0x2000 of a block, and a set byte 2016.
        if (block == null || block.Length != GrxCodec.BlockSize || block[2016] != 0) return false;
        bool visible = false;
        for (int i = 2017; i < 2032; i++) visible |= block[i] != 0;
        if (!visible) return false;
        // The checked tails are bytes 2032-2047 of the first quarter and the last 32 bytes of each
        // of the other three quarters.
        int[] start = { 2032, 4064, 6112, 8160 };
        int[] end = { 2048, 4096, 6144, 8192 };
        for (int c = 0; c < 4; c++)
            for (int i = start[c]; i < end[c]; i++)
                if (block[i] != 0) return false;
        return true;
    }

    // upper-cased, only characters from TitleChars, at most TitleLen of them
    public static string CleanTitle(string title) {
        var sb = new StringBuilder();
        string t = (title ?? string.Empty).ToUpperInvariant();
        for (int i = 0; i < t.Length; i++) {
            char c = t[i];
            // Characters are filtered after upper-casing, and counting stops at TitleLen kept
            // characters. Example: "Mr. Do!" becomes "MR. DO", because '!' is dropped. A null
            // title yields an empty string.
            if (TitleChars.IndexOf(c) >= 0 && sb.Length < TitleLen) sb.Append(c);
        }
        return sb.ToString().TrimEnd();
    }

    // whether the game is declared horizontal
    public static bool IsHorizontal(XmlNode game) {
        // Only the exact value "1" counts; a missing attribute or any other value means not
        // horizontal.
        return game != null && game.Attributes["horz"] != null && game.Attributes["horz"].Value == "1";
    }

    public static int GameId(XmlNode game) {
        // An id that does not parse leaves id at 0.
        int id; int.TryParse(game.Attributes["id"].Value, out id); return id;
    }

    // the iteration's title, falling back to the declared one
    public static string Title(XmlNode game) {
        // The "title" attribute wins whenever it is present; otherwise the "name" attribute is
        // used.
        return game.Attributes["title"] != null ? game.Attributes["title"].Value : game.Attributes["name"].Value;
    }

    // ---------------- manifest / EMS matching ----------------

    public class Match {
        public XmlNode game;
        /// <summary>
        /// required counts the rom entries that need a file; found counts those with at least one
        /// alternative present.
        /// </summary>
        public int found, required;
        /// <summary>
        /// Holds the first '|' alternative of each required rom that has no file.
        /// </summary>
        public List<string> missing = new List<string>();
    }

    // Offered when the game is active, none of its roms is one RomDecode has
    // already decoded, and its id is a game id that is not a slot id.
    public static bool IsOffered(XmlNode game) {
        // The active attribute must be exactly "1".
        if (game.Attributes["active"] == null || game.Attributes["active"].Value != "1") return false;
        foreach (XmlNode rom in game.SelectNodes("rom")) {
            // A rom name may list alternatives separated by '|'; any alternative found in
            // RomDecode.DecodedNames excludes the game.
            foreach (string nm in rom.Attributes["name"].Value.Split('|'))
                if (Array.IndexOf(RomDecode.DecodedNames, nm) >= 0) return false;
        }
        int id = GameId(game);
        // The id must pass BKResources.IsGameId and lie outside the slot ids 186..193.
        return BKResources.IsGameId(id) && !IsSlotId(id);
    }

    public static List<Match> FindBases(XmlDocument manifest, ICollection<string> files) {
        var list = new List<Match>();
        foreach (XmlNode g in manifest.SelectNodes("//manifest/game")) {
            if (!IsOffered(g)) continue;
            var m = new Match { game = g };
            foreach (XmlNode r in g.SelectNodes("rom")) {
                string n = r.Attributes["name"].Value;
                // names starting with '=' are not needed as files
                if (n.StartsWith("=")) continue;
                m.required++;
                bool have = false;
                foreach (string cand in n.Split('|')) {
                    // files holds bare rom names; any one alternative is enough to satisfy the
                    // entry.
                    if (files.Contains(cand)) { have = true; break; }
                }
                if (have) m.found++; else m.missing.Add(n.Split('|')[0]);
            }
            // Games with no required roms, or with none of them found, are left out entirely.
            if (m.required > 0 && m.found > 0) list.Add(m);
        }
        // farthest along first (fewest missing), then most matched
        list.Sort((a, b) => (a.missing.Count == b.missing.Count)
            ? b.found.CompareTo(a.found) : a.missing.Count.CompareTo(b.missing.Count));
        // Example: A with 0 missing and 3 found, B with 0 missing and 5 found, C with 1 missing
        // and 9 found are returned in the order B, A, C.
        return list;
    }

    // ---------------- packing ----------------

    // The packed-body window the manifest entry asks for, or 0 for none.
    public static int PackLZWindow(XmlNode game) {
        // Same lookup as the overload below, with the format version discarded.
        int v; return PackLZWindow(game, out v);
    }
    // version: the PackLZ2 format the entry names (0 when there is none).
    public static int PackLZWindow(XmlNode game, out int version) {
        version = 0;
        if (game == null || game.Attributes["packlz"] == null) return 0;
        // PackLZ2.Window reads the attribute's text and gives both the window and the version.
        return PackLZ2.Window(game.Attributes["packlz"].Value, out version);
    }


    // Builds the flat pack for a game: its rom declarations in order, each
    // decoded into the file at path. Returns the 64K part count, or 0 when a
    // rom is missing or the packed body does not decode back.
    public static int BuildPack(XmlNode game, Hashtable files, string path) {
        // The pack is started empty, and each rom entry then adds its bytes in declaration order.
        if (File.Exists(path)) File.Delete(path);
        File.WriteAllBytes(path, new byte[0]);
        // RomDecode is reset before the first decode of this pack.
        RomDecode.Reset();
        foreach (XmlNode rom in game.SelectNodes("rom")) {
            string name = rom.Attributes["name"].Value;
            if (name.StartsWith("=") && GfxDedup.IsPart(name.Substring(1))) {
                // a part shared with another game, built by GfxDedup from the
                // files it asks for
                byte[] body = GfxDedup.PartFor(name.Substring(1), game, r => {
                    // Resolves a rom node that GfxDedup asks for to the first alternative present
                    // in files, which maps names to local paths. It throws when no alternative is
                    // present.
                    foreach (string nm in r.Attributes["name"].Value.Split('|'))
                        if (files.ContainsKey(nm)) return File.ReadAllBytes((string)files[nm]);
                    throw new Exception("dedup: no " + r.Attributes["name"].Value);
                });
                SimpleFileBrowser.FileBrowserHelpers.AppendBytesToFile(path, body, body.Length);
                continue;
            }
            if (name.StartsWith("=")) {
                // "=9999" is only written while the pack is still under 64K
                string pid = name.Substring(1);
                if (pid == "9999") {
                    // The length is checked at this point in the sequence, so "=9999" is only
                    // decoded when the roms before it left the pack under 0x10000 bytes.
                    if (new FileInfo(path).Length < 0x10000)
                        RomDecode.Decode(name, path, "9999", game.Attributes["name"].Value);
                } else RomDecode.Decode(name, path, string.Empty, game.Attributes["name"].Value);
                continue;
            }
            string src = null;
            foreach (string cand in name.Split('|')) {
                if (files.ContainsKey(cand)) { src = (string)files[cand]; break; }
            }
            // A rom with no present alternative abandons the pack and returns 0; whatever was
            // already written stays at path.
            if (src == null) return 0;
            RomDecode.Decode(src, path, string.Empty, game.Attributes["name"].Value);
        }
        // a packed game replaces the pack with its compressed body
        int lzWindow = PackLZWindow(game, out int lzVer);
        if (lzWindow > 0) {
            byte[] raw = File.ReadAllBytes(path);
            byte[] lz = PackLZ2.Compress(lzVer, raw, lzWindow);
            // verify it decodes back to its own pack before it is trusted
            byte[] back = PackLZ2.Decompress(lzVer, lz);
            // The round trip must reproduce the pack byte for byte, or no part count is returned.
            if (back == null || !back.AsSpan().SequenceEqual(raw)) {
                Debug.LogError("PackLZ: homebrew on "
                    + game.Attributes["name"].Value
                    + " does not decode back to its pack");
                return 0;
            }
            byte[] padded = PackLZ.PadToSectors(lz);
            File.WriteAllBytes(path, padded);
            // Integer division, so the part count comes from the padded length as PadToSectors
            // returns it.
            return padded.Length / 65536;
        }
        // pad to whole 64K parts with erased flash
        long len = new FileInfo(path).Length;
        // Rounds up to whole 64K parts, with at least one part. Example: 0x18000 bytes gives
        // (0x18000 + 0xffff) / 0x10000 = 2 parts and 0x8000 bytes of padding. An empty pack
        // becomes one full part of 0xff.
        int parts = (int)Math.Max(1, (len + 0xffff) / 0x10000);
        long pad = parts * 0x10000L - len;
        if (pad > 0) {
            byte[] ff = new byte[pad];
            for (int i = 0; i < ff.Length; i++) ff[i] = 0xff;
            using (var fs = new FileStream(path, FileMode.Append)) fs.Write(ff, 0, ff.Length);
        }
        return parts;
    }

    // ---------------- local slot copy ----------------

    public static string Dir {
        get {
            string d = Path.Combine(Application.persistentDataPath, "homebrew");
            // The folder is created on every access, so callers can write into it directly.
            Directory.CreateDirectory(d);
            return d;
        }
    }

    [Serializable]
    public class LocalSlot {
        public int blocks;
        public bool fit, sharp, dither;
        public string title = string.Empty;
        // the base picture id, or -1 for a pack's own artwork; grx names the
        // file the pick was copied from
        public int baseId = -1;
        public string grx = string.Empty;
        public string image = string.Empty;
        // the pan/zoom focus picked in the preview, 0-1 in both axes
        public float panX = 0.5f, panY = 0.5f;
        public bool flip;
    }

    // a device is keyed by the first 16 characters of its cex
    static string DeviceKey(string cex) {
        // A null or empty cex shares the "unknown" key, and cex values that agree in their first
        // 16 characters share the same files.
        if (string.IsNullOrEmpty(cex)) return "unknown";
        return cex.Length > 16 ? cex.Substring(0, 16) : cex;
    }

    public static LocalCopy LoadLocal(string cex) {
        LocalCopy c = null;
        string p = Path.Combine(Dir, "slots_" + DeviceKey(cex) + ".json");
        try {
            // Unreadable JSON is logged and falls through to a fresh copy.
            if (File.Exists(p)) c = JsonUtility.FromJson<LocalCopy>(File.ReadAllText(p));
        } catch (Exception ex) { Debug.Log("Homebrew: local copy unreadable: " + ex.Message); }
        if (c == null || c.slots == null) c = new LocalCopy();
        // a shorter save keeps its slots' numbers; the missing ones start empty
        else if (c.slots.Length < BKResources.HomebrewSlots) {
            var grown = new LocalSlot[BKResources.HomebrewSlots];
            Array.Copy(c.slots, grown, c.slots.Length);
            c.slots = grown;
        } else if (c.slots.Length > BKResources.HomebrewSlots) c = new LocalCopy();
        // Fills every null entry, so callers always get exactly 8 non-null slots.
        for (int i = 0; i < c.slots.Length; i++) if (c.slots[i] == null) c.slots[i] = new LocalSlot();
        return c;
    }

    public static void SaveLocal(string cex, LocalCopy copy) {
        // Overwrites the device's whole save, written as indented JSON.
        File.WriteAllText(Path.Combine(Dir, "slots_" + DeviceKey(cex) + ".json"), JsonUtility.ToJson(copy, true));
    }

    [Serializable]
    public class LocalCopy {
        /// <summary>
        /// Starts as 8 null entries until LoadLocal fills them.
        /// </summary>
        public LocalSlot[] slots = new LocalSlot[BKResources.HomebrewSlots];
    }

    public static string PackPath(string cex, int k) {
        // Slot k of a device maps to pack_<key>_<k>.bin, so rebuilding a slot overwrites the same
        // file.
        return Path.Combine(Dir, "pack_" + DeviceKey(cex) + "_" + k + ".bin");
    }

}
