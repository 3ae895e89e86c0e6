/*
 * Stands in for one of the board's links (WiFi socket, serial line, BLE radio): a reader thread
 * queues what arrives, ReadByte takes it with a timeout, Write sends through the transport.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace BoardStandIn {

    public class Link {

        public const int Timeout = -1, Closed = -2;

        public readonly string Name;
        private readonly Action<byte[]> write;
        private readonly Action close;
        private readonly BlockingCollection<byte[]> chunks = new BlockingCollection<byte[]>();
        private byte[] chunk;
        private int pos;
        private bool ended;

        // read returns 0 (or throws) when the transport ends
        public Link(string name, Func<byte[], int> read, Action<byte[]> write, Action close) {
            Name = name;
            this.write = write;
            this.close = close;
            new Thread(() => {
                byte[] buffer = new byte[4096];
                try {
                    int n;
                    while ((n = read(buffer)) > 0) {
                        chunks.Add(buffer.AsSpan(0, n).ToArray());
                    }
                } catch (Exception) {
                    // transport closed
                }
                chunks.Add(new byte[0]);
            }) { IsBackground = true }.Start();
        }

        // A byte, Timeout, or Closed once the transport has ended
        public int ReadByte(int timeoutMs) {
            while (chunk == null || pos == chunk.Length) {
                if (ended || !chunks.TryTake(out chunk, timeoutMs)) {
                    chunk = null;
                    return ended ? Closed : Timeout;
                }
                pos = 0;
                if (chunk.Length == 0) {
                    ended = true;
                }
            }
            return chunk[pos++];
        }

        // Drops whatever is queued
        public void Purge() {
            while (ReadByte(50) >= 0) {
            }
        }

        public void Write(byte[] data) {
            write(data);
        }

        public void Close() {
            close();
        }

    }

}
