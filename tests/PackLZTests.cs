// PackLZ2 and PackLZ: round trips, the window bound, the packlz attribute and broken bodies.
using System;
using Xunit;

public class PackLZTests {

    static byte[] Sample() {
        var rnd = new Random(7);
        byte[] b = new byte[200000];
        rnd.NextBytes(b);
        // a run, then repeats 1000, 20000 and 110000 bytes back
        for (int i = 0; i < 20000; i++) b[i] = 0;
        Array.Copy(b, 30000, b, 31000, 5000);
        Array.Copy(b, 40000, b, 60000, 5000);
        Array.Copy(b, 70000, b, 180000, 5000);
        return b;
    }

    // Walks a version 1 body and returns the farthest copy offset it holds.
    static int FarthestCopy(byte[] body) {
        int p = 4, o = 0, n = BitConverter.ToInt32(body, 0), far = 0;
        while (o < n) {
            int flags = body[p++];
            for (int bit = 0; bit < 8 && o < n; bit++) {
                if ((flags & (1 << bit)) == 0) { p++; o++; continue; }
                far = Math.Max(far, (body[p] | (body[p + 1] << 8)) + 1);
                o += body[p + 2] + 3; p += 3;
            }
        }
        return far;
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(300)]
    [InlineData(200000)]
    public void RoundTripsWithinTheWindow(int size) {
        byte[] raw = new byte[size];
        Array.Copy(Sample(), raw, size);
        foreach (int window in new[] { 16, 4096, 65536 }) {
            byte[] body = PackLZ2.Compress(1, raw, window);
            Assert.Equal(raw, PackLZ2.Decompress(1, body));
            Assert.Equal(raw, PackLZ.Decompress(body));
            Assert.True(FarthestCopy(body) <= window);
        }
    }

    [Fact]
    public void CompressesRepeatsAndUsesTheFarWindow() {
        byte[] raw = Sample();
        int small = PackLZ2.Compress(1, raw, 4096).Length;
        int large = PackLZ2.Compress(1, raw, 65536).Length;
        // only the larger window reaches the repeat 20000 bytes back
        Assert.True(large < small - 4000);
        Assert.True(PackLZ2.Compress(1, new byte[300000], 4096).Length < 4000);
    }

    [Fact]
    public void BrokenBodiesGiveNull() {
        byte[] raw = Sample();
        byte[] body = PackLZ2.Compress(1, raw, 4096);
        Assert.Null(PackLZ2.Decompress(2, body));
        Assert.Null(PackLZ2.Decompress(1, body[..(body.Length - 1)]));
        Assert.Null(PackLZ2.Decompress(1, new byte[] { 1, 0 }));
        Assert.Null(PackLZ2.Decompress(1, null));
        byte[] extra = new byte[body.Length + 1];
        body.CopyTo(extra, 0);
        Assert.Null(PackLZ2.Decompress(1, extra));
        // 4 bytes, a copy flag and a copy of 3 from 1 back before anything was written
        Assert.Null(PackLZ2.Decompress(1, new byte[] { 3, 0, 0, 0, 1, 0, 0, 0 }));
        // a stated length far beyond what the body holds
        Assert.Null(PackLZ2.Decompress(1, new byte[] { 0xff, 0xff, 0xff, 0x7f, 0 }));
        Assert.Null(PackLZ2.Compress(2, raw, 4096));
    }

    [Theory]
    [InlineData("1,4096", 4096, 1)]
    [InlineData(" 1 , 65536", 65536, 1)]
    [InlineData("2,4096", 0, 0)]
    [InlineData("1,0", 0, 0)]
    [InlineData("1,70000", 0, 0)]
    [InlineData("4096", 0, 0)]
    [InlineData("yes", 0, 0)]
    [InlineData("", 0, 0)]
    public void WindowReadsVersionAndWindow(string attr, int window, int version) {
        Assert.Equal(window, PackLZ2.Window(attr, out int v));
        Assert.Equal(version, v);
    }

    [Fact]
    public void PadsToWholeSectorsWithErasedFlash() {
        Assert.Empty(PackLZ.PadToSectors(new byte[0]));
        byte[] one = PackLZ.PadToSectors(new byte[] { 1, 2 });
        Assert.Equal(65536, one.Length);
        Assert.Equal(new byte[] { 1, 2, 0xff }, one[..3]);
        Assert.Equal(0xff, one[65535]);
        Assert.Equal(65536, PackLZ.PadToSectors(new byte[65536]).Length);
        Assert.Equal(131072, PackLZ.PadToSectors(new byte[70000]).Length);
    }
}
