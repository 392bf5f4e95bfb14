/*
 * Command-line front end for flashing a device over USB. A .bprt argument becomes the app image, a
 * .bin argument the font image, and an argument ending in -r requests a reboot. If the bootloader
 * device is absent, it writes a fixed five-byte sequence to the vid_09c6/pid_0281 device and then
 * waits for the bootloader to appear. Each file is passed to Bootloader.Upgrade, the font before
 * the app, and a reboot follows only when it was requested and at least one file was given.
 */
using Dalrevex.Utils;
using System;

namespace Bootloader_Cmd
{
    class Program
    {
        static void Main(string[] args)
        {
            string AppFile= null;
            string FontFile = null;
            bool REboot = false;
            // Arguments are matched by case-insensitive suffix, so when several match, the last
            // one wins. Any argument ending in -r sets the reboot request, not only the exact
            // flag.
            foreach (string arg in args)
            {
                if (arg.ToLower().EndsWith(".bprt"))
                {
                    AppFile = arg;
                }
                if (arg.ToLower().EndsWith(".bin"))
                {
                    FontFile = arg;
                }
                if (arg.ToLower().EndsWith("-r"))
                {
                    REboot = true;
                }

            }

            
            if (!Bootloader.IsConnected())
            {
                var printer = UsbDevice_Printer.GetPrinter("vid_09c6", "pid_0281");
                if (printer != null)
                {
                    printer.Open();
                    printer.Write(new byte[] { 0x1f, 0xa0, 0xbe, 0x66, 0x88 }, 1000);
                    printer.Close();
                }
                else
                {
                    Console.WriteLine("请连接打印机");
                }
            }

            Console.WriteLine("等待Boot连接");
            // Polls every 100 ms for up to 50 rounds, about five seconds, and stops early once the
            // bootloader shows up.
            for (int i = 0; i < 5000; i += 100)
            {
                System.Threading.Thread.Sleep(100);
                if (Bootloader.IsConnected())
                {
                    break;
                }
            }

            if (Bootloader.IsConnected())
            {
                if (FontFile != null|| AppFile != null)
                {
                    if (FontFile!= null) { 
                    if (Bootloader.Upgrade(FontFile, (p, s) => { Console.WriteLine(p + "#" + s); }, Bootloader.FlashSel.FlashSel_font) == 0)
                    {
                        Console.WriteLine("字库升级完成");
                    }
                    }

                    if (AppFile != null)
                    {
                        if (Bootloader.Upgrade(AppFile, (p, s) => { Console.WriteLine(p + "#" + s); }, Bootloader.FlashSel.FlashSel_app) == 0)
                        {
                            Console.WriteLine("App升级完成");
                        }
                    }

                    // The reboot does not depend on either upgrade having returned 0.
                    if (REboot)
                    {
                        Bootloader.Reboot();
                    }
                }
                else
                {
                    Console.WriteLine("请选择正确的升级文件");

                }

            }
            else
            {
                Console.WriteLine("没有检测到boot,请先进入boot");
            }
        }
    }
}
