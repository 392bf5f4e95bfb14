/*
 * Runs the built Bootloader_Cmd program as a child process with USB_ROOT pointed at a private
 * temporary folder, and checks the text it prints. Some tests first start stubs/printer.py on that
 * folder, then check the pid the device reports afterwards. Dispose stops that script and deletes
 * the folder. Directory.Delete throws when the folder is absent, so every test must leave the
 * folder in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Bootloader_Cmd.Tests
{
    /// <summary>
    /// Runs the built program as a process, with USB_ROOT at a fresh folder that the stand-in
    /// printer of stubs/ serves (or nothing serves), and reads what it prints.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The "N" Guid gives each test instance its own folder, so tests never share a printer
        /// tree.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "printer-" + Guid.NewGuid().ToString("N"));
        Process _stub;

        public void Dispose()
        {
            if (_stub != null)
            {
                // WaitForExit after Kill makes sure the script has ended before its folder is
                // deleted.
                _stub.Kill();
                _stub.WaitForExit();
            }
            Directory.Delete(_root, true);
        }

        void StartStub()
        {
            string dir = AppContext.BaseDirectory;
            // Walks up from the test output folder until stubs/printer.py is found; if it never
            // is, dir becomes null at the root and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "stubs", "printer.py")))
                dir = Path.GetDirectoryName(dir);
            var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(dir, "stubs", "printer.py"));
            psi.ArgumentList.Add(_root);
            _stub = Process.Start(psi);
            // Blocks on the script's first output line, so the program is not run before the
            // script reports ready.
            Assert.Contains("ready", _stub.StandardOutput.ReadLine());
        }

        string Run(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Bootloader_Cmd.dll"));
            foreach (string arg in args)
                psi.ArgumentList.Add(arg);
            // UsbDevice_Printer puts USB_ROOT in front of /sys/class/usbmisc and /dev/usb, so the
            // program looks only inside this folder.
            psi.Environment["USB_ROOT"] = _root;
            using var p = Process.Start(psi);
            // Reading all output before WaitForExit keeps a full stdout pipe from stalling the
            // child while the test waits on it.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        string WriteFile(string name, int length)
        {
            byte[] data = new byte[length];
            // Seeding with the length makes each file size always get the same content.
            new Random(length).NextBytes(data);
            string path = Path.Combine(_root, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        string DevicePid()
        {
            string uevent = File.ReadAllText(Path.Combine(_root, "sys/class/usbmisc/lp0/device/uevent"));
            // Returns the four hex digits after v09C6p in the uevent text, or an empty string when
            // there is no match.
            return Regex.Match(uevent, "v09C6p([0-9A-F]{4})").Groups[1].Value;
        }

        [Fact]
        public void NoPrinter_AsksForOneAndFindsNoBoot()
        {
            Directory.CreateDirectory(_root);
            string output = Run("x.bin");
            Assert.Contains("请连接打印机", output);
            Assert.Contains("没有检测到boot,请先进入boot", output);
        }

        [Fact]
        public void FontAndApp_WithReboot_AreWrittenAndVerified()
        {
            StartStub();
            string output = Run(WriteFile("font.bin", 1000), WriteFile("app.bprt", 70000), "-r");
            Assert.Equal(2, Regex.Matches(output, "校验成功").Count);
            Assert.Contains("字库升级完成", output);
            Assert.Contains("App升级完成", output);
            Assert.Equal("0281", DevicePid());
        }

        [Fact]
        public void OversizedApp_EraseFailsAndDeviceStaysInBoot()
        {
            StartStub();
            string output = Run(WriteFile("big.bprt", 400 * 1024));
            Assert.Contains("擦除失败", output);
            Assert.DoesNotContain("App升级完成", output);
            Assert.Equal("0000", DevicePid());
        }

        [Fact]
        public void NoUpgradeFile_AsksForOne()
        {
            StartStub();
            Assert.Contains("请选择正确的升级文件", Run("notes.txt"));
        }
    }
}
