/*
 * Appends one rom at a time to a game's pack. A rom file goes in as it is; a filler, named by
 * "=name" as the source or by the rom name, comes from its local bin file
 * (persistentDataPath/<name>.bin, where GameInterface downloads it), and a zeropad filler goes in
 * as that many zero bytes and never ships as a file. fillerCrcs holds the manifest's CRC-32 of
 * each downloadable filler, which IsFillerValid checks. No rom is rewritten on its way in, so
 * DecodedNames is empty and Reset has no state to clear.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

public static class RomDecode {

	// filler name (without "=") -> manifest crc, filled by GameInterface at start
	public static Dictionary<string, string> fillerCrcs = new Dictionary<string, string>();
	/// <summary>
	/// Fillers that stand for zero bytes, with their sizes. "9999" is the homebrew pack's 64K of
	/// zeros that Homebrew.BuildPack adds while the pack is still under 64K.
	/// </summary>
	public static Dictionary<string, int> zeropad = new Dictionary<string, int>() {
		{ "9999", 0x10000 }
	};
	// roms that Decode rewrites rather than copies: none
	public static readonly string[] DecodedNames = new string[0];

	// Called before the first rom of each pack.
	public static void Reset() {
	}

	// The file exists and its CRC-32 is the manifest's for that filler.
	public static bool IsFillerValid(string path, string name) {
		string crc;
		if (!File.Exists(path) || !fillerCrcs.TryGetValue(name, out crc)) return false;
		return string.Equals(RomSetMatch.Crc32(File.ReadAllBytes(path)), crc, StringComparison.OrdinalIgnoreCase);
	}

	public static string FillerPath(string name) {
		return Path.Combine(Application.persistentDataPath, name + ".bin");
	}

	/// <summary>
	/// Appends the rom to pack: src is a file path, or "=name" for a filler. The filler's name, or
	/// else romName, picks a zeropad entry; game names the pack's game, which no rom depends on.
	/// </summary>
	public static void Decode(string src, string pack, string romName, string game) {
		bool filler = src.StartsWith("=");
		string name = filler ? src.Substring(1) : romName;
		int size;
		byte[] data;
		if (zeropad.TryGetValue(name ?? string.Empty, out size))
			data = new byte[size];
		else
			data = File.ReadAllBytes(filler ? FillerPath(name) : src);
		using (FileStream fs = new FileStream(pack, FileMode.Append))
			fs.Write(data, 0, data.Length);
	}
}
