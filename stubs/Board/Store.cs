/*
 * Stands in for the board's storage and memory: the file table (cores, games, homebrew slots)
 * with sizes in 64 KB blocks, the prefs, the 64 KB of high-score pages, the flash sectors and
 * uploaded images, and the debug side (trace buffer, its status and the PC). Shared by every
 * link; callers lock it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BoardStandIn {

    public class Store {

        public class Entry {
            public int Id, Size;
            public byte[] Data;
            public char Type {
                get { return Id >= 186 && Id <= 193 ? 'h' : IsCore(Id) ? 'c' : 'g'; }
            }
        }

        public const int TracePages = 10, TracePageSize = 255;

        public readonly int Blocks;
        public readonly List<Entry> Files = new List<Entry>();
        public readonly Dictionary<string, string> Prefs = new Dictionary<string, string>();
        public readonly byte[] Hss = new byte[65536];
        // Flash sectors written by update-sector (64 KB each) and images by the other update-*
        public readonly Dictionary<int, byte[]> Sectors = new Dictionary<int, byte[]>();
        public readonly Dictionary<string, byte[]> Images = new Dictionary<string, byte[]>();

        public byte[] Trace = new byte[TracePages * TracePageSize];
        public int TracePage, TraceStart = -1, TracePolls, Pc = 0x0100;

        public Store(int blocks) {
            Blocks = blocks;
            // Cores 224..243 without 239, then the installed games 1, 2 and 3; one block each
            for (int id = 224; id <= 243; id++) {
                if (id != 239) {
                    Files.Add(new Entry { Id = id, Size = 1, Data = new byte[0] });
                }
            }
            for (int id = 1; id <= 3; id++) {
                Files.Add(new Entry { Id = id, Size = 1, Data = new byte[0] });
            }
            Prefs["pkg"] = "41";
            Prefs["cex"] = "1200";
            // Games 1 and 2: three BCD entries (3 bytes, stride 3) from byte 1 of their pages
            Scores(1, 0x01, 0x23, 0x45, 0x00, 0x98, 0x76, 0x00, 0x50, 0x00);
            Scores(2, 0x00, 0x87, 0x65, 0x00, 0x43, 0x21, 0x00, 0x01, 0x00);
            // Sector 47 holds the eight 8 KB homebrew screenshots, blank at first
            Sectors[47] = new byte[65536];
            FillTrace(0);
        }

        private void Scores(int id, params byte[] bcd) {
            Hss[id * 256] = (byte) (id + 1);
            Array.Copy(bcd, 0, Hss, id * 256 + 1, bcd.Length);
        }

        public static bool IsCore(int id) {
            return id >= 224 && id <= 254 || id >= 480 && id <= 510;
        }

        public int Used() {
            int used = 0;
            foreach (Entry e in Files) {
                used += e.Size;
            }
            return used;
        }

        public Entry Find(int id) {
            return Files.Find(e => e.Id == id);
        }

        // A saved file replaces one with the same id in place, else it is appended
        public void Save(int id, int size, byte[] data) {
            Entry e = Find(id);
            if (e == null) {
                Files.Add(new Entry { Id = id, Size = size, Data = data });
            } else {
                e.Size = size;
                e.Data = data;
            }
        }

        public bool Erase(int id) {
            return Files.RemoveAll(e => e.Id == id) > 0;
        }

        // format 0: every game and homebrew file goes, the cores stay
        public void Format() {
            Files.RemoveAll(e => !IsCore(e.Id));
        }

        // Two leading bytes are added by the caller; records of one byte (ids over 255 left out)
        // or 16-bit little-endian, empty ones all ones
        public byte[] Fat(bool wide, int records) {
            int w = wide ? 2 : 1;
            byte[] fat = new byte[records * w];
            for (int i = 0; i < fat.Length; i++) {
                fat[i] = 255;
            }
            int n = 0;
            foreach (Entry e in Files) {
                if (n == records || !wide && e.Id > 255) {
                    continue;
                }
                fat[n * w] = (byte) e.Id;
                if (wide) {
                    fat[n * w + 1] = (byte) (e.Id >> 8);
                }
                n++;
            }
            return fat;
        }

        public string Cat() {
            StringBuilder sb = new StringBuilder();
            foreach (Entry e in Files) {
                sb.Append("ID: ").Append(e.Id.ToString("X2")).Append(", TYPE: ").Append(e.Type)
                    .Append(", SIZE: ").Append(e.Size.ToString("X2")).Append("\r\n");
            }
            return sb.ToString().TrimEnd();
        }

        public string GetPref(string key) {
            string v;
            return Prefs.TryGetValue(key, out v) ? v : "0";
        }

        // A captured run from pc: records of PC low, PC high and an opcode byte
        private void FillTrace(int pc) {
            for (int i = 0; i + 2 < Trace.Length; i += 3) {
                Trace[i] = (byte) pc;
                Trace[i + 1] = (byte) (pc >> 8);
                Trace[i + 2] = (byte) (pc * 7 + 0x3e);
                pc = (pc + 1 + pc % 3) & 0xffff;
            }
            Pc = pc;
            TracePage = 0;
        }

        public void Arm(int pc) {
            TraceStart = pc;
            TracePolls = 0;
        }

        // Bit 0 stopped, bit 1 recording: armed on the first poll, recording on the second,
        // stopped (buffer captured) from the third on; stopped when nothing is armed
        public byte TraceStatus() {
            if (TraceStart < 0) {
                return 1;
            }
            int poll = TracePolls++;
            if (poll < 2) {
                return (byte) (poll == 0 ? 0 : 2);
            }
            FillTrace(TraceStart);
            TraceStart = -1;
            return 1;
        }

        // gd: the next page of the trace buffer (gr rewinds to the first)
        public byte[] DebugPage() {
            byte[] page = new byte[TracePageSize];
            Array.Copy(Trace, TracePage * TracePageSize, page, 0, TracePageSize);
            TracePage = (TracePage + 1) % TracePages;
            return page;
        }

    }

}
