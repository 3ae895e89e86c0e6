/*
 * Stands in for the board's serial cable: a pseudo-terminal in raw mode whose slave is reached
 * through a symlink at the given path, so the app's SerialPort opens it by that name. The board
 * keeps a slave descriptor open itself, so the master sees no EOF or EIO when the app closes the
 * port, and the app may open it again.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BoardStandIn {

    public class Pty {

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd {
            public int fd;
            public short events, revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, uint n, int timeout);

        private const int O_RDWR = 2, O_NOCTTY = 0x100;

        private readonly int master, slave;
        private readonly string link;
        private volatile bool closed;

        public readonly string SlaveName;

        public Pty(string path) {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) {
                throw new IOException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            }
            SlaveName = Marshal.PtrToStringAnsi(ptsname(master));
            slave = open(SlaveName, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            if (slave < 0 || tcgetattr(slave, termios) != 0) {
                throw new IOException("cannot open " + SlaveName);
            }
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            link = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            File.Delete(link);
            File.CreateSymbolicLink(link, SlaveName);
        }

        // Blocks until data comes; 0 once closed
        public int Read(byte[] buffer) {
            PollFd fds = new PollFd { fd = master, events = 1 };
            while (!closed) {
                if (poll(ref fds, 1, 200) > 0 && (fds.revents & 1) != 0) {
                    long n = (long) read(master, buffer, (IntPtr) buffer.Length);
                    if (n > 0) {
                        return (int) n;
                    }
                }
            }
            return 0;
        }

        public void Write(byte[] data) {
            int done = 0;
            while (done < data.Length && !closed) {
                byte[] rest = done == 0 ? data : data.AsSpan(done).ToArray();
                long n = (long) write(master, rest, (IntPtr) rest.Length);
                if (n < 0) {
                    throw new IOException("pty write: errno " + Marshal.GetLastWin32Error());
                }
                done += (int) n;
            }
        }

        public void Close() {
            if (closed) {
                return;
            }
            closed = true;
            File.Delete(link);
            // The reader polls with a timeout, so it sees closed before the descriptors go
            System.Threading.Thread.Sleep(250);
            close(slave);
            close(master);
        }

    }

}
