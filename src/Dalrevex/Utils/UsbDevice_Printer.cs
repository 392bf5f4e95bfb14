using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Dalrevex.Utils
{
    /// <summary>
    /// A USB printer as the Linux usblp driver lists it: /sys/class/usbmisc/lpN for its ids and
    /// /dev/usb/lpN for its data. The environment variable USB_ROOT, when set, goes in front of
    /// both paths.
    /// </summary>
    class UsbDevice_Printer
    {
        string _DevPath;
        FileStream _Stream;

        UsbDevice_Printer(string devPath)
        {
            _DevPath = devPath;
        }

        /// <summary>
        /// vid and pid are given as "vid_09c6" and "pid_0281", in any case. Returns the first
        /// attached printer with those ids, or null.
        /// </summary>
        public static UsbDevice_Printer GetPrinter(string vid, string pid)
        {
            string root = Environment.GetEnvironmentVariable("USB_ROOT") ?? "";
            string classDir = root + "/sys/class/usbmisc";
            if (!Directory.Exists(classDir))
                return null;
            string ids = "v" + vid.Substring(vid.IndexOf('_') + 1) + "p" + pid.Substring(pid.IndexOf('_') + 1);
            string[] entries = Directory.GetFileSystemEntries(classDir, "lp*");
            Array.Sort(entries);
            foreach (string entry in entries)
            {
                string uevent = Path.Combine(entry, "device", "uevent");
                if (!File.Exists(uevent))
                    continue;
                foreach (string line in File.ReadAllLines(uevent))
                {
                    if (line.StartsWith("MODALIAS=usb:", StringComparison.OrdinalIgnoreCase)
                        && line.Substring(13).StartsWith(ids, StringComparison.OrdinalIgnoreCase))
                    {
                        return new UsbDevice_Printer(root + "/dev/usb/" + Path.GetFileName(entry));
                    }
                }
            }
            return null;
        }

        public bool Open()
        {
            try
            {
                _Stream = new FileStream(_DevPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Close()
        {
            _Stream?.Close();
            _Stream = null;
        }

        public void Write(byte[] data, int timeout)
        {
            if (Wait(POLLOUT, timeout))
                _Stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// One read of at most length bytes; data is left resized to the bytes read, empty when
        /// nothing came within the timeout.
        /// </summary>
        public void Read(ref byte[] data, int length, int timeout)
        {
            int n = 0;
            byte[] buff = new byte[length];
            if (Wait(POLLIN, timeout))
                n = _Stream.Read(buff, 0, length);
            Array.Resize(ref buff, n);
            data = buff;
        }

        const short POLLIN = 1;
        const short POLLOUT = 4;

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc")]
        static extern int poll([In, Out] PollFd[] fds, UIntPtr nfds, int timeout);

        bool Wait(short events, int timeout)
        {
            if (_Stream == null)
                return false;
            PollFd[] fds = { new PollFd { fd = (int)_Stream.SafeFileHandle.DangerousGetHandle(), events = events } };
            return poll(fds, (UIntPtr)1, timeout) > 0 && (fds[0].revents & events) != 0;
        }
    }
}
