/*
 * Stands in for the phone's Bluetooth LE stack (the central role). The board stand-in plays the
 * radio: it listens on TCP at BOARD_BLE (host:port). A scan asks it once for its advertised name
 * ("SCAN\n" -> "NAME\n"); a connection sends "CONNECT NAME\n", waits for "OK\n", and then the
 * socket carries the link: writes go to the board, and what the board sends is handed to the
 * notify callback in notifications of at most 20 bytes, on the stack's own thread.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BleStack {

    public class BleCentral {

        private const int NotifySize = 20;

        private volatile bool scanning;
        private TcpClient client;
        private NetworkStream ns;

        /// <summary>
        /// Reports each board in range to found, on a stack thread, until StopScan.
        /// </summary>
        public void StartScan(Action<string> found) {
            scanning = true;
            new Thread(() => {
                try {
                    using (TcpClient c = Open()) {
                        NetworkStream s = c.GetStream();
                        s.Write(Encoding.ASCII.GetBytes("SCAN\n"));
                        string name = ReadLine(s);
                        if (scanning && name.Length > 0) {
                            found(name);
                        }
                    }
                } catch (Exception) {
                    // nothing in range
                }
            }) { IsBackground = true }.Start();
        }

        public void StopScan() {
            scanning = false;
        }

        /// <summary>
        /// Blocks until the board accepts or refuses; on success notify gets the board's data and
        /// lost runs once when the link ends.
        /// </summary>
        public bool Connect(string name, Action<byte[]> notify, Action lost) {
            try {
                TcpClient c = Open();
                NetworkStream s = c.GetStream();
                s.Write(Encoding.ASCII.GetBytes("CONNECT " + name + "\n"));
                if (ReadLine(s) != "OK") {
                    c.Close();
                    return false;
                }
                client = c;
                ns = s;
                new Thread(() => Receive(s, notify, lost)) { IsBackground = true }.Start();
                return true;
            } catch (Exception) {
                return false;
            }
        }

        public void Write(byte[] data) {
            ns.Write(data, 0, data.Length);
        }

        public void Disconnect() {
            if (client != null) {
                client.Close();
            }
        }

        private static TcpClient Open() {
            string[] address = (Environment.GetEnvironmentVariable("BOARD_BLE") ?? string.Empty).Split(':');
            TcpClient c = new TcpClient();
            c.NoDelay = true;
            c.Connect(address[0], int.Parse(address[1]));
            return c;
        }

        // Reads up to "\n" one byte at a time, so no link data after the line is taken
        private static string ReadLine(NetworkStream s) {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0 && b != '\n') {
                line.Append((char) b);
            }
            return line.ToString().Trim();
        }

        private static void Receive(NetworkStream s, Action<byte[]> notify, Action lost) {
            byte[] buffer = new byte[512];
            try {
                int n;
                while ((n = s.Read(buffer, 0, buffer.Length)) > 0) {
                    for (int i = 0; i < n; i += NotifySize) {
                        notify(buffer.AsSpan(i, Math.Min(NotifySize, n - i)).ToArray());
                    }
                }
            } catch (Exception) {
                // closed
            }
            lost();
        }

    }

}
