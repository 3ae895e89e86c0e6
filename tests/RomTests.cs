// RomSetMatch and RomDecode: named, merged and incomplete sets, the file table, fillers and zeropad.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class RomTests : IDisposable {

	readonly string dir = Path.Combine(Path.GetTempPath(), "romtests-" + Guid.NewGuid().ToString("N"));
	static readonly byte[] B1 = Encoding.ASCII.GetBytes("beta rom body");

	public RomTests() { Directory.CreateDirectory(dir); }

	public void Dispose() {
		Directory.Delete(dir, true);
		File.Delete(RomDecode.FillerPath("tfill"));
		RomDecode.fillerCrcs.Remove("tfill");
	}

	static XmlDocument Manifest() {
		var doc = new XmlDocument();
		doc.LoadXml("<manifest>"
			+ "<game id='1' name='alpha' dir='alpha' active='1'><rom name='a1.bin|a1alt.bin'/><rom name='a2.bin'/>"
			+ "<rom name='=tfill' crc='00000000'/><rom name='=9999'/></game>"
			+ "<game id='2' name='beta' dir='beta' active='1'><rom name='b1.bin' crc='" + RomSetMatch.Crc32(B1) + "'/></game>"
			+ "<game id='3' name='gamma' dir='gamma' active='0'><rom name='a2.bin'/></game>"
			+ "</manifest>");
		return doc;
	}

	// Writes the files (relative name -> content) and matches the folder.
	List<RomSetMatch.Result> Scan(string folder, Dictionary<string, byte[]> content) {
		var files = new Dictionary<string, string>();
		foreach (var f in content) {
			string p = Path.Combine(dir, f.Key);
			Directory.CreateDirectory(Path.GetDirectoryName(p));
			File.WriteAllBytes(p, f.Value);
			files[f.Key] = p;
		}
		return RomSetMatch.Match(Manifest(), folder, files, p => RomSetMatch.Crc32(File.ReadAllBytes(p))).ToList();
	}

	[Fact]
	public void Crc32IsZipsInLowercaseHex() {
		Assert.Equal("cbf43926", RomSetMatch.Crc32(Encoding.ASCII.GetBytes("123456789")));
		Assert.Equal("00000000", RomSetMatch.Crc32(new byte[0]));
	}

	[Fact]
	public void NamedSetTakesAnyAlternativeAndEntersFillersAsLocalFiles() {
		var r = Scan("alpha", new Dictionary<string, byte[]> { { "a1alt.bin", new byte[] { 1 } }, { "a2.bin", new byte[] { 2 } } });
		var m = Assert.Single(r);
		Assert.Equal("1", m.game.Attributes["id"].Value);
		Assert.True(m.named && m.complete);
		Assert.Empty(m.missing);
		Assert.Equal(Path.Combine(dir, "a1alt.bin"), m.files["a1alt.bin"]);
		Assert.Equal(Path.Combine(Application.persistentDataPath, "tfill.bin"), m.files["tfill"]);
		Assert.Equal(RomDecode.FillerPath("9999"), m.files["9999"]);
		Assert.Equal(4, m.files.Count);
	}

	[Fact]
	public void NamedSetListsMissingRomsWithEmptyPaths() {
		var m = Assert.Single(Scan("alpha", new Dictionary<string, byte[]> { { "a2.bin", new byte[] { 2 } } }));
		Assert.True(m.named);
		Assert.False(m.complete);
		Assert.Equal(new[] { "a1.bin|a1alt.bin" }, m.missing);
		Assert.Equal("", m.files["a1.bin|a1alt.bin"]);
		// a folder with none of its roms is still reported when named, but not complete
		m = Assert.Single(Scan("beta", new Dictionary<string, byte[]> { { "x", new byte[] { 9 } } }));
		Assert.False(m.complete);
		Assert.Equal("", m.files["b1.bin"]);
	}

	[Fact]
	public void OtherFolderGivesMergedMatchesByNameAndCrcOnly() {
		var r = Scan("pack", new Dictionary<string, byte[]> {
			{ "a1.bin", new byte[] { 1 } }, { "a2.bin", new byte[] { 2 } }, { "sub/renamed.rom", B1 } });
		Assert.Equal(new[] { "1", "2" }, r.Select(m => m.game.Attributes["id"].Value));
		Assert.All(r, m => Assert.True(m.complete && !m.named));
		Assert.Equal(Path.Combine(dir, "sub/renamed.rom"), r[1].files["b1.bin"]);
		// incomplete sets of other folders are not reported, nor inactive games
		Assert.Empty(Scan("pack", new Dictionary<string, byte[]> { { "a2.bin", new byte[] { 2 } } }));
		Assert.Empty(Scan("gamma", new Dictionary<string, byte[]> { { "other", new byte[] { 2 } } }));
	}

	[Fact]
	public void DecodeAppendsFilesFillersAndZeropad() {
		string src = Path.Combine(dir, "rom.bin"), pack = Path.Combine(dir, "pack.bin");
		File.WriteAllBytes(src, new byte[] { 1, 2, 3 });
		File.WriteAllBytes(RomDecode.FillerPath("tfill"), new byte[] { 7, 8 });
		File.WriteAllBytes(pack, new byte[0]);
		RomDecode.Reset();
		RomDecode.Decode(src, pack, "rom.bin", "alpha");
		RomDecode.Decode("=tfill", pack, string.Empty, "alpha");
		RomDecode.Decode(RomDecode.FillerPath("tfill"), pack, "tfill", "alpha");
		RomDecode.Decode("=9999", pack, "9999", "alpha");
		RomDecode.Decode(RomDecode.FillerPath("9999"), pack, "9999", "alpha");
		byte[] got = File.ReadAllBytes(pack);
		Assert.Equal(new byte[] { 1, 2, 3, 7, 8, 7, 8 }, got[..7]);
		Assert.Equal(7 + 2 * RomDecode.zeropad["9999"], got.Length);
		Assert.All(got[7..], b => Assert.Equal(0, b));
		Assert.Empty(RomDecode.DecodedNames);
	}

	[Fact]
	public void FillerIsValidOnlyWhenPresentWithTheManifestCrc() {
		string path = RomDecode.FillerPath("tfill");
		File.WriteAllBytes(path, new byte[] { 7, 8 });
		Assert.False(RomDecode.IsFillerValid(path, "tfill"));
		RomDecode.fillerCrcs["tfill"] = RomSetMatch.Crc32(new byte[] { 7, 8 });
		Assert.True(RomDecode.IsFillerValid(path, "tfill"));
		Assert.False(RomDecode.IsFillerValid(path + ".none", "tfill"));
		File.WriteAllBytes(path, new byte[] { 7, 9 });
		Assert.False(RomDecode.IsFillerValid(path, "tfill"));
	}
}
