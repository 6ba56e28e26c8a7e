using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SollaBex.Tests
{
    /// <summary>
    /// A pseudo-terminal standing for an instrument's serial port: the program opens Name, the
    /// test writes and reads the other end. It can be listed in the port list as a USB device.
    /// </summary>
    sealed class Pty : IDisposable
    {
        const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1;

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern int poll(int[] fds, uint count, int timeout);
        [DllImport("libc")] static extern int close(int fd);

        readonly int master, slave;

        public Pty()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            grantpt(master);
            unlockpt(master);
            Name = Marshal.PtrToStringAnsi(ptsname(master));
            // Held open so the master never reads EIO while the program has the port closed.
            slave = open(Name, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
        }

        public string Name { get; }

        /// <summary>Adds the port to the port list as a USB device with this VID and PID.</summary>
        public Pty Listed(string vidPid, string serial = "T1")
        {
            File.AppendAllText(Environment.GetEnvironmentVariable("SOLLABEX_PORTS"), $"USB\\{vidPid}\\{serial}\tUSB Serial Device ({Name})\n");
            return this;
        }

        public void Write(string text) => Write(Encoding.ASCII.GetBytes(text));

        public void Write(byte[] bytes) => write(master, bytes, (IntPtr)bytes.Length);

        /// <summary>What the program sent, until count bytes have come or timeoutMs has passed.</summary>
        public byte[] ReadBytes(int count, int timeoutMs = 3000)
        {
            var received = new MemoryStream();
            var buffer = new byte[4096];
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (received.Length < count && DateTime.Now < end)
            {
                // struct pollfd { int fd; short events; short revents; }
                var fds = new[] { master, POLLIN };
                if (poll(fds, 1, 50) > 0 && (fds[1] >> 16 & POLLIN) != 0)
                {
                    var n = (int)read(master, buffer, (IntPtr)buffer.Length);
                    if (n > 0) received.Write(buffer, 0, n);
                }
            }
            return received.ToArray();
        }

        public string Read(int count, int timeoutMs = 3000) => Encoding.ASCII.GetString(ReadBytes(count, timeoutMs));

        public void Dispose()
        {
            close(slave);
            close(master);
        }
    }
}
