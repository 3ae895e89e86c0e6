/*
 * Matches one extracted zip folder against the active manifest games. A game is named when its
 * dir is the folder's name. Each rom is found by the file name of any of its '|' alternatives, or
 * else by its crc attribute against the CRC-32 of the folder's files (computed once, on first
 * need). Filler roms ("=name") are not looked for: they enter the file table as their local bin
 * file. A named game is always reported, complete or not; any other game only when complete,
 * which makes it a merged-set match. The file table maps each found alternative to its path and
 * each missing rom's whole name to "".
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

public static class RomSetMatch {

	public class Result {
		public XmlNode game;
		public bool complete;
		public bool named;
		public Hashtable files = new Hashtable();
		// whole rom names ("a|b") with no file
		public List<string> missing = new List<string>();
	}

	/// <summary>
	/// files maps relative names ("x" or "sub/x") to paths; crcOf gives a path's CRC-32 in the
	/// manifest's form.
	/// </summary>
	public static IEnumerable<Result> Match(XmlDocument manifest, string folder, Dictionary<string, string> files, Func<string, string> crcOf) {
		// file name (without its folder) -> path; an exact relative name wins over a nested one
		Dictionary<string, string> byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (KeyValuePair<string, string> f in files) {
			string bare = f.Key.Substring(f.Key.LastIndexOf('/') + 1);
			if (f.Key == bare || !byName.ContainsKey(bare)) byName[bare] = f.Value;
		}
		Dictionary<string, string> byCrc = null;

		foreach (XmlNode game in manifest.SelectNodes("//manifest/game[@active=1]")) {
			Result r = new Result { game = game };
			r.named = string.Equals(game.Attributes["dir"]?.Value, folder, StringComparison.OrdinalIgnoreCase);
			int found = 0;
			foreach (XmlNode rom in game.SelectNodes("rom")) {
				string name = rom.Attributes["name"].Value;
				if (name.StartsWith("=")) {
					r.files[name.Substring(1)] = RomDecode.FillerPath(name.Substring(1));
					continue;
				}
				string[] alts = name.Split('|');
				bool have = false;
				foreach (string alt in alts) {
					string path;
					if (byName.TryGetValue(alt, out path)) { r.files[alt] = path; have = true; }
				}
				if (!have && rom.Attributes["crc"] != null) {
					if (byCrc == null) {
						byCrc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
						foreach (string path in files.Values) {
							string c = crcOf(path);
							if (!byCrc.ContainsKey(c)) byCrc[c] = path;
						}
					}
					string hit;
					if (byCrc.TryGetValue(rom.Attributes["crc"].Value, out hit)) { r.files[alts[0]] = hit; have = true; }
				}
				if (have) found++;
				else {
					r.files[name] = string.Empty;
					r.missing.Add(name);
				}
			}
			r.complete = found > 0 && r.missing.Count == 0;
			if (r.named || r.complete) yield return r;
		}
	}

	static uint[] table;

	// IEEE CRC-32 as zip uses it, as 8 lowercase hex digits.
	public static string Crc32(byte[] data) {
		if (table == null) {
			uint[] t = new uint[256];
			for (uint i = 0; i < 256; i++) {
				uint c = i;
				for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
				t[i] = c;
			}
			table = t;
		}
		uint crc = 0xFFFFFFFFu;
		foreach (byte b in data) crc = table[(crc ^ b) & 0xff] ^ (crc >> 8);
		return (~crc).ToString("x8");
	}
}
