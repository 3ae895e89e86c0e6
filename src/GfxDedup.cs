/*
 * Builds dedup maps for a game XML node: rom elements chosen by pos ranges in its attributes are
 * read through the caller's delegate, lane files are interleaved into banks, and the data is cut
 * into fixed-size blocks whose Base64 text keys a dictionary, numbering unique blocks by first
 * appearance. The main map gives each 64-byte block a 16-bit offset relative to the unique blocks
 * issued so far, over all banks or bank by bank; the sound, tile and sprite maps store plain
 * ordinals in a 64KB table. PartFor picks the builder by name, and any broken limit or layout
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using UnityEngine;
using UnityEngine.UI;

//==============================================================================
// Dedup maps: the range's bytes are grouped into blocks, identical blocks are
// numbered in order of first appearance, and each block gets a map entry.
//==============================================================================
public static class GfxDedup
{
    public const string Name = "dedup";
    public const int Block = 64;
    public const int PartSize = 131072;          // 128KB
    public const int MaxBlocks = 38400;
    public const string SndName = "snddedup";
    public const string TileName = "tiledd";
    public const string SprName = "sprdd";
    public const int Part18Size = 65536;

    //-- dedupbank: each bank dedups alone; dedupmax then holds one limit per bank.
    public static byte[] Part(XmlNode game, Func<XmlNode, byte[]> read, int maxBlocks = MaxBlocks)
    {
        // Only the exact value 1 switches to per-bank tables.
        if (game.Attributes["dedupbank"] != null && game.Attributes["dedupbank"].Value == "1")
            return BankedPart(game, read);
        // Banks are joined end to end, so a block repeated in a later bank refers back to its
        // first copy in an earlier one.
        byte[] bytes = Region(game, read);
        if (bytes.Length % Block != 0) throw new Exception("dedup: the region is not whole blocks");
        int count = bytes.Length / Block;
        Dictionary<string, int> blocks = new Dictionary<string, int>();
        // The table is always PartSize bytes: entries fill the front and the rest stays 0xFF.
        byte[] map = new byte[PartSize];
        for (int i = 0; i < PartSize; i++) map[i] = 0xFF;             // padding

        // Each entry is the block's ordinal relative to the number of unique
        // blocks issued so far, as a 16-bit little-endian value.
        if (count * 2 > PartSize) throw new Exception("dedup: the table is more than " + PartSize + " bytes");
        int issued = 0;
        for (int k = 0; k < count; k++)
        {
            string key = Convert.ToBase64String(bytes, k * Block, Block);
            int ord;
            if (!blocks.TryGetValue(key, out ord)) { ord = blocks.Count; blocks[key] = ord; }
            // A new block always has ord equal to issued, so its entry is 0; a repeat points back
            // by ord minus issued, wrapped to 16 bits. Blocks A, B, A give ords 0, 1, 0 against
            // issued 0, 1, 2, so entries 0, 0 and 0xFFFE.
            int entry = ((ord - issued) & 0xFFFF);
            map[k * 2] = (byte)entry; map[k * 2 + 1] = (byte)(entry >> 8);
            if (ord == issued) issued++;
        }

        int max = game.Attributes["dedupmax"] != null ? int.Parse(game.Attributes["dedupmax"].Value) : maxBlocks;
        if (blocks.Count > max) throw new Exception("dedup: " + blocks.Count + " unique blocks, more than " + max);
        return map;
    }

    /// <summary>
    /// Each bank gets its own dictionary and issued count, so offsets never cross banks; the tables
    /// are concatenated unpadded, two bytes per 64-byte block.
    /// </summary>
    static byte[] BankedPart(XmlNode game, Func<XmlNode, byte[]> read)
    {
        // dedupmax must list one comma-separated limit per bank in attribute order; a bank with
        // none listed throws.
        string[] maxes = game.Attributes["dedupmax"] != null ? game.Attributes["dedupmax"].Value.Split(',') : new string[0];
        List<byte[]> banks = Banks(game, read);
        int tableSize = 0;
        foreach (byte[] bank in banks)
        {
            if (bank.Length % Block != 0) throw new Exception("dedup: a bank is not whole blocks");
            tableSize += bank.Length / Block * 2;
        }
        byte[] all = new byte[tableSize];
        int at = 0;
        for (int b = 0; b < banks.Count; b++)
        {
            byte[] bank = banks[b];
            Dictionary<string, int> seen = new Dictionary<string, int>();
            int issued = 0;
            for (int k = 0; k < bank.Length / Block; k++)
            {
                string key = Convert.ToBase64String(bank, k * Block, Block);
                int ord;
                if (!seen.TryGetValue(key, out ord)) { ord = seen.Count; seen[key] = ord; }
                int entry = ((ord - issued) & 0xFFFF);
                all[at++] = (byte)entry; all[at++] = (byte)(entry >> 8);
                if (ord == issued) issued++;
            }
            if (b >= maxes.Length || seen.Count > int.Parse(maxes[b]))
                throw new Exception("dedup: bank " + b + ": " + seen.Count + " unique blocks, more than the SDRAM map allows");
        }
        return all;
    }

    static byte[] Region(XmlNode game, Func<XmlNode, byte[]> read)
    {
        List<byte[]> files = Banks(game, read);
        int total = 0; foreach (byte[] f in files) total += f.Length;
        byte[] bytes = new byte[total]; int at = 0;
        foreach (byte[] f in files) { Buffer.BlockCopy(f, 0, bytes, at, f.Length); at += f.Length; }
        return bytes;
    }

    // The dedup attribute's ranges, each its roms joined into one bank.
    static List<byte[]> Banks(XmlNode game, Func<XmlNode, byte[]> read)
    {
        if (game.Attributes[Name] == null) throw new Exception("dedup: the game has no dedup attribute");
        Dictionary<int, XmlNode> roms = new Dictionary<int, XmlNode>();
        // Every rom element needs a numeric pos here; with duplicate pos values the last one wins.
        foreach (XmlNode rom in game.SelectNodes("rom")) roms[int.Parse(rom.Attributes["pos"].Value)] = rom;

        List<byte[]> banks = new List<byte[]>();
        foreach (string token in game.Attributes[Name].Value.Split(','))
        {
            Match r = Regex.Match(token.Trim(), @"^(\d+)-(\d+)$");
            if (!r.Success) throw new Exception("dedup: bad range " + token);
            List<byte[]> files = new List<byte[]>();
            // Ranges are inclusive, so 0-3 reads four files in pos order; a pos with no rom makes
            // the lookup throw.
            for (int p = int.Parse(r.Groups[1].Value); p <= int.Parse(r.Groups[2].Value); p++) files.Add(read(roms[p]));
            banks.Add(Bank(files));
        }
        return banks;
    }

    // Lane interleave: each file is one lane of the wider memory.
    static byte[] Bank(List<byte[]> files)
    {
        int size = files[0].Length;
        foreach (byte[] f in files) if (f.Length != size) throw new Exception("dedup: lane files differ in size");
        if (files.Count == 2 || files.Count == 4)
        {
            // Two or four lanes alternate 16-bit words: with two files, bank bytes 0-1 are file
            // 0's bytes 0-1, bytes 2-3 are file 1's bytes 0-1, and so on. An odd size throws.
            int lanes = files.Count; if (size % 2 != 0) throw new Exception("dedup: 16-bit lane files differ in size");
            byte[] bank = new byte[size * lanes];
            for (int l = 0; l < lanes; l++)
                for (int i = 0; i < size; i += 2)
                {
                    bank[i * lanes + l * 2] = files[l][i];
                    bank[i * lanes + l * 2 + 1] = files[l][i + 1];
                }
            return bank;
        }
        if (files.Count == 8)
        {
            // With 8 files each lane gives single bytes: bank byte i*8+l is byte i of file l.
            byte[] bank = new byte[size * 8];
            for (int l = 0; l < 8; l++)
                for (int i = 0; i < size; i++)
                    bank[i * 8 + l] = files[l][i];
            return bank;
        }
        throw new Exception("dedup: a range has " + files.Count + " files, not 2, 4 or 8");
    }

    //-- The other three dedup parts: sound, tiles and sprites.
    public static bool IsPart(string name)
    {
        return name == Name || name == SndName || name == TileName || name == SprName;
    }

    public static byte[] PartFor(string name, XmlNode game, Func<XmlNode, byte[]> read)
    {
        if (name == SndName) return SndPart(game, read);
        if (name == TileName) return TilePart(game, read);
        if (name == SprName) return SprPart(game, read);
        // Any other name, including an unknown one, builds the main map.
        return Part(game, read);
    }

    // Files by pos from the attribute's range.
    static List<byte[]> PosRange(XmlNode game, string attr, Func<XmlNode, byte[]> read)
    {
        // A missing attribute becomes an empty string, which fails the pattern and throws like a
        // bad range.
        Match r = Regex.Match(game.Attributes[attr] == null ? "" : game.Attributes[attr].Value.Trim(), @"^(\d+)-(\d+)$");
        if (!r.Success) throw new Exception(attr + ": the game has no range");
        Dictionary<int, XmlNode> roms = new Dictionary<int, XmlNode>();
        foreach (XmlNode rom in game.SelectNodes("rom")) if (rom.Attributes["pos"] != null) roms[int.Parse(rom.Attributes["pos"].Value)] = rom;
        List<byte[]> files = new List<byte[]>();
        for (int p = int.Parse(r.Groups[1].Value); p <= int.Parse(r.Groups[2].Value); p++) files.Add(read(roms[p]));
        return files;
    }

    // Map bytes padded to the part's size with 0xFF fill.
    static byte[] Padded(List<byte> table)
    {
        byte[] map = new byte[Part18Size];
        for (int i = 0; i < Part18Size; i++) map[i] = i < table.Count ? table[i] : (byte)0xFF;
        return map;
    }

    static void Entry16(List<byte> table, int p) { table.Add((byte)p); table.Add((byte)(p >> 8)); }

    // Sound banks of 8KB: 16 from the first file, 32 from each further one.
    public static byte[] SndPart(XmlNode game, Func<XmlNode, byte[]> read)
    {
        List<byte[]> files = PosRange(game, SndName, read);
        Dictionary<string, int> seen = new Dictionary<string, int>();
        List<byte> table = new List<byte>();
        for (int i = 0; i < files.Count; i++)
        {
            int blocks = i == 0 ? 16 : 32;
            for (int b = 0; b < blocks; b++)
            {
                // The offset wraps at the file's length, so a 64KB second file yields its blocks
                // 0-7 four times. Lengths must be multiples of 8192 or a slice runs past the end
                // and throws.
                string key = Convert.ToBase64String(files[i], (b * 8192) % files[i].Length, 8192);
                int ord;
                if (!seen.TryGetValue(key, out ord)) seen[key] = ord = seen.Count;
                // Entries are single absolute ordinal bytes; the 256 limit below means no returned
                // table holds a wrapped one.
                table.Add((byte)ord);
            }
        }
        if (seen.Count > 256) throw new Exception("snddedup: " + seen.Count + " unique sound banks: more than 256");
        return Padded(table);
    }

    // Tiles: three planes interleaved byte by byte, 16 tiles to a block.
    public static byte[] TilePart(XmlNode game, Func<XmlNode, byte[]> read)
    {
        List<byte[]> planes = PosRange(game, TileName, read);
        if (planes.Count != 3 || planes[1].Length != planes[0].Length || planes[2].Length != planes[0].Length)
            throw new Exception("tiledd: three tile planes of one size");
        // Tiles take 8 bytes per plane: a 32768-byte plane gives 4096 tiles, 256 blocks and a
        // 512-byte table. A tile count not divisible by 16 makes the last block read past the end.
        int tiles = planes[0].Length / 8;
        Dictionary<string, int> seen = new Dictionary<string, int>();
        List<byte> table = new List<byte>();
        byte[] block = new byte[384];
        for (int t = 0; t < tiles; t += 16)
        {
            for (int r = 0; r < 16; r++)
                for (int p = 0; p < 8; p++)
                    for (int plane = 0; plane < 3; plane++)
                        block[r * 24 + p * 3 + plane] = planes[plane][(t + r) * 8 + p];
            string key = Convert.ToBase64String(block);
            int ord;
            if (!seen.TryGetValue(key, out ord)) seen[key] = ord = seen.Count;
            // Tile and sprite entries are absolute 16-bit ordinals, not the main map's relative
            // offsets.
            Entry16(table, ord);
        }
        return Padded(table);
    }

    // Sprites: file pairs interleaved byte by byte, 4KB to a block.
    public static byte[] SprPart(XmlNode game, Func<XmlNode, byte[]> read)
    {
        List<byte[]> files = PosRange(game, SprName, read);
        List<byte> inter = new List<byte>();
        // Files pair as (0,1), (2,3) and so on, the second of each pair giving the first of every
        // byte pair; an odd last file is unused, and the first file must be at least as long as
        // the second.
        for (int p = 0; p + 1 < files.Count; p += 2)
            for (int i = 0; i < files[p + 1].Length; i++)
            {
                inter.Add(files[p + 1][i]);
                inter.Add(files[p][i]);
            }
        byte[] data = inter.ToArray();
        Dictionary<string, int> seen = new Dictionary<string, int>();
        List<byte> table = new List<byte>();
        // Two 64KB files interleave to 128KB: 32 blocks of 4096 bytes and a 64-byte table. A
        // length that is not a multiple of 4096 makes the last slice throw.
        for (int i = 0; i < data.Length; i += 4096)
        {
            string key = Convert.ToBase64String(data, i, 4096);
            int ord;
            if (!seen.TryGetValue(key, out ord)) seen[key] = ord = seen.Count;
            Entry16(table, ord);
        }
        return Padded(table);
    }
}
