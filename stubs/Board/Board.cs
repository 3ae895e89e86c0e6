/*
 * Stands in for the board (the device) the app manages: it listens on loopback TCP (the WiFi
 * link), on a pseudo-terminal (the serial link) and on the BLE stack stand-in's channel ("SCAN\n"
 * gets the advertised name, "CONNECT NAME\n" gets "OK\n" and then the raw link, written in pieces
 * of at most 20 bytes), and runs a Session on each link over one shared Store. Usable in-process:
 * new Board(options), Start(), Stop().
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BoardStandIn {

    public class BoardOptions {
        // host:port for each listener; null or empty leaves it out (port 0 picks a free one)
        public string Tcp, Ble;
        // Path of the symlink to the serial pseudo-terminal; null leaves it out
        public string Serial;
        // The bios version vn reports (10, 13, 14 change the app's paths)
        public int Bios = 14;
        // The name the board advertises over BLE
        public string Name = "Board-1200";
        // Storage size in 64 KB blocks
        public int Blocks = 128;
    }

    public class Board {

        public readonly BoardOptions Options;
        public readonly Store State;
        public IPEndPoint TcpEndPoint, BleEndPoint;
        public string SerialDevice;

        private TcpListener tcp, ble;
        private Pty pty;
        private readonly List<Link> links = new List<Link>();

        public Board(BoardOptions options) {
            Options = options;
            State = new Store(options.Blocks);
        }

        public void Start() {
            if (!string.IsNullOrEmpty(Options.Tcp)) {
                tcp = Listen(Options.Tcp, out TcpEndPoint);
                Accept(tcp, c => Serve(SocketLink("tcp", c, 0)));
            }
            if (!string.IsNullOrEmpty(Options.Ble)) {
                ble = Listen(Options.Ble, out BleEndPoint);
                Accept(ble, Radio);
            }
            if (!string.IsNullOrEmpty(Options.Serial)) {
                pty = new Pty(Options.Serial);
                SerialDevice = pty.SlaveName;
                Serve(new Link("serial", pty.Read, pty.Write, pty.Close));
            }
        }

        public void Stop() {
            tcp?.Stop();
            ble?.Stop();
            lock (links) {
                foreach (Link l in links) {
                    try {
                        l.Close();
                    } catch (Exception) {
                        // already gone
                    }
                }
                links.Clear();
            }
        }

        private static TcpListener Listen(string address, out IPEndPoint bound) {
            int colon = address.LastIndexOf(':');
            TcpListener l = new TcpListener(IPAddress.Parse(address.Substring(0, colon)), int.Parse(address.Substring(colon + 1)));
            l.Start();
            bound = (IPEndPoint) l.LocalEndpoint;
            return l;
        }

        private static void Accept(TcpListener listener, Action<TcpClient> handle) {
            new Thread(() => {
                try {
                    while (true) {
                        TcpClient c = listener.AcceptTcpClient();
                        c.NoDelay = true;
                        new Thread(() => handle(c)) { IsBackground = true }.Start();
                    }
                } catch (Exception) {
                    // listener stopped
                }
            }) { IsBackground = true }.Start();
        }

        // piece: largest single write (0 = any)
        private static Link SocketLink(string name, TcpClient c, int piece) {
            NetworkStream s = c.GetStream();
            return new Link(name, b => s.Read(b, 0, b.Length), data => {
                for (int i = 0; i < data.Length; i += piece > 0 ? piece : data.Length) {
                    s.Write(data, i, piece > 0 ? Math.Min(piece, data.Length - i) : data.Length);
                }
            }, c.Close);
        }

        private void Serve(Link link) {
            lock (links) {
                links.Add(link);
            }
            new Thread(() => {
                try {
                    new Session(this, link).Run();
                } catch (Exception e) when (e is IOException || e is ObjectDisposedException) {
                    // the link was closed under a write: the session ends
                }
                lock (links) {
                    links.Remove(link);
                }
                link.Close();
            }) { IsBackground = true }.Start();
        }

        // The BLE channel: one line, then either the name and close, or the raw link
        private void Radio(TcpClient c) {
            NetworkStream s = c.GetStream();
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0 && b != '\n' && line.Length < 100) {
                line.Append((char) b);
            }
            string request = line.ToString().Trim();
            if (request == "SCAN") {
                s.Write(Encoding.ASCII.GetBytes(Options.Name + "\n"));
            } else if (request == "CONNECT " + Options.Name) {
                s.Write(Encoding.ASCII.GetBytes("OK\n"));
                Console.WriteLine("board ble: connected as " + Options.Name);
                Serve(SocketLink("ble", c, 20));
                return;
            } else {
                s.Write(Encoding.ASCII.GetBytes("NO\n"));
            }
            c.Close();
        }

    }

}
