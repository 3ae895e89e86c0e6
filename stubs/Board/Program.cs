/*
 * Stands in for the board: the command line,
 * `Board --tcp 127.0.0.1:2323 --ble 127.0.0.1:2324 --serial /tmp/dir/board-serial --bios 14`
 * (each listener optional). Runs until killed; prints one line per command it serves.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace BoardStandIn {

    public static class Program {

        public static int Main(string[] args) {
            BoardOptions options = new BoardOptions();
            for (int i = 0; i + 1 < args.Length; i += 2) {
                switch (args[i]) {
                    case "--tcp": options.Tcp = args[i + 1]; break;
                    case "--ble": options.Ble = args[i + 1]; break;
                    case "--serial": options.Serial = args[i + 1]; break;
                    case "--bios": options.Bios = int.Parse(args[i + 1]); break;
                    default:
                        Console.Error.WriteLine("usage: Board [--tcp HOST:PORT] [--ble HOST:PORT] [--serial PATH] [--bios N]");
                        return 2;
                }
            }
            Board board = new Board(options);
            board.Start();
            // Killed or interrupted: the board stops, and the serial symlink goes with it
            ManualResetEvent end = new ManualResetEvent(false);
            Action<PosixSignalContext> stop = c => { c.Cancel = true; end.Set(); };
            PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop);
            PosixSignalRegistration interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, stop);
            Console.WriteLine("board: bios " + options.Bios + (board.TcpEndPoint != null ? ", tcp " + board.TcpEndPoint : "")
                + (board.BleEndPoint != null ? ", ble " + board.BleEndPoint + " as " + options.Name : "")
                + (board.SerialDevice != null ? ", serial " + options.Serial + " -> " + board.SerialDevice : ""));
            end.WaitOne();
            board.Stop();
            return 0;
        }

    }

}
