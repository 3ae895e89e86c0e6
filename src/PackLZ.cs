/*
 * Unpacks the packed picture sections of "GD" grx files, whose body format is PackLZ2 version 1,
 * and pads a packed body with erased flash (0xff) to whole 64K sectors for upload.
 */
using System;

public static class PackLZ {

    public const int Sector = 65536;

    // the raw section, or null when it does not decode
    public static byte[] Decompress(byte[] packed) {
        return PackLZ2.Decompress(1, packed);
    }

    // Example: 70000 bytes become 131072, the last 61072 of them 0xff; whole sectors stay as they are.
    public static byte[] PadToSectors(byte[] body) {
        int len = (int)(((long)body.Length + Sector - 1) / Sector * Sector);
        byte[] padded = new byte[len];
        Array.Copy(body, padded, body.Length);
        for (int i = body.Length; i < len; i++) padded[i] = 0xff;
        return padded;
    }
}
