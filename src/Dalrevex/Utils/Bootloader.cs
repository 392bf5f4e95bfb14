/*
 * Upgrades one image on the bootloader over USB. IsConnected looks up the boot device and stores
 * it in the static _boot, which Upgrade, SendComm and Reboot then use, so it must find the device
 * before any of them is called. Upgrade loads the file into an Updata, opens the device and runs
 * UpdataonefileToUsb. That method sends a fixed command sequence: query info (2), erase (3), one
 * data command (4) per packet, verify (6) and query again (2). Each command goes out as a Protocol
 * frame, and each reply must echo the command with status byte 0.
 */
using System;

namespace Dalrevex.Utils
{
    class Bootloader
    {
        static Updata _Updata;
        static UsbDevice_Printer _boot;
        static string VID = "VID_09C6";
        static string PID = "PID_0000";
        public enum FlashSel { FlashSel_app, FlashSel_font };
        public static bool IsConnected()
        {
            // Each call refreshes _boot, the handle that the other methods here write to and read
            // from.
            _boot = UsbDevice_Printer.GetPrinter(VID, PID);
            if (_boot == null)
                return false;
            else
                return true;
        }

        public delegate void ProgressChangeDele(int progress, string info);
        /// <summary>
        /// Returns 0 on success and -1 on a read, open or transfer failure; the stage codes 6–10
        /// from UpdataonefileToUsb are not passed on and collapse to -1.
        /// </summary>
        public static int Upgrade(string path, ProgressChangeDele ProgressChange, FlashSel flashSel)
        {
            _Updata = new Updata();
            _Updata.BeiZhu = "APP ";
            _Updata.FileName = path;
            _Updata.Ver = "未知";
            _Updata.FlashSel = (byte)flashSel;//升级选择;


            // The whole file is loaded into memory in one read before it is split into packets.
            System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            byte[] filedata = new byte[fs.Length];
            fs.Read(filedata, 0, (int)fs.Length);
            fs.Close();
            uint Staraddr = 0;
            // App images are placed at 0x80A0000 and font images at 0; for example, a 1000-byte
            // app gives StartAddr 0x80A0000 and EndAddr 0x80A03E8.
            if (flashSel == FlashSel.FlashSel_app)
            {
                Staraddr = 0x80A0000;
            }
            else if (flashSel == FlashSel.FlashSel_font)
            {
                Staraddr = 0x0;

            }

            if (_Updata.ReadFile(Staraddr, filedata) == 0)
            {
                ProgressChange?.Invoke(0, "文件读取完成");
            }
            else
            {
                ProgressChange?.Invoke(0, "文件读取失败");
                return -1;
            }

            if (_boot.Open())
            {
                ProgressChange?.Invoke(0, "USB打开成功");
            }
            else
            {
                ProgressChange?.Invoke(0, "USB打开失败");
                return -1;
            }

            // The device is closed on both the failure and the success path, so a later Reboot can
            // open it again.
            if (UpdataonefileToUsb(_Updata, ProgressChange) != 0)
            {
                _boot.Close();
                return -1;
            }
            _boot.Close();
            ProgressChange?.Invoke(100, "升级完成");
            return 0;

        }
        /// <summary>
        /// 发送指令
        /// </summary>
        /// <param name="Type"></param>命令类型
        /// <param name="Para"></param>参数数组
        /// <param name="redata"></param>接收应签
        /// <param name="readlength"></param>预计读取长度
        /// <param name="readTimeout"></param>接收超时
        /// <returns></returns>
        public static int SendComm(byte Type, byte[] Para, int Paralen, out byte[] redata, int readlength, int readTimeout)
        {
            // Frames the parameters with Protocol.Package, writes the frame with a 2000 ms
            // timeout, then reads up to readlength bytes within readTimeout and hands back a copy
            // of the array that Read leaves in redat. It returns 1 whenever it gets this far; the
            // caller decides whether the reply is usable through Protocol.AnalyzePacket.
            redata = new byte[0];
            byte[] pkdat = Protocol.Package(Type, Para, (uint)Paralen);

            _boot.Write(pkdat,2000);

            byte[] redat = new byte[1024];
            _boot.Read(ref redat, readlength, readTimeout);
            redata = new byte[redat.Length];
            for (int i = 0; i < redat.Length; i++)
            {
                redata[i] = redat[i];
            }
            return 1;
        }

        public static int SendComm(byte Type, byte[] Para, out byte[] redata, int readlength, int readTimeout)
        {
            return SendComm(Type, Para, Para.Length, out redata, readlength, readTimeout);
        }
        public static int SendComm(byte Type, out byte[] redata, int readlength, int readTimeout)
        {
            return SendComm(Type, new byte[0], out redata, readlength, readTimeout);
        }
        //升级一个文件到主板
        private static int UpdataonefileToUsb(Updata ud, ProgressChangeDele ProgressChange)
        {
            // Returns 0 when all five steps succeed, otherwise the code of the failed stage: 6
            // first info query, 7 erase, 8 a data packet, 9 verify, 10 final info query. Progress
            // values restart within each stage instead of rising across the whole run.
            int i;
            //======获取boot信息======
            byte[] Redatabuff;

            if (SendComm(2, out Redatabuff, 300, 3000) == 1)
            {
                byte comcmd;
                byte[] pkback;
                Protocol.AnalyzePacket(Redatabuff, out comcmd, out pkback);
                if (comcmd == 2 && pkback[0] == 0)
                {
                    ProgressChange?.Invoke(10, "查询参数成功");
                    // Drops the leading status byte so that only the ASCII key:value info text is
                    // parsed.
                    byte[] redat = new byte[pkback.Length - 1];
                    for (i = 0; i < redat.Length; i++)
                    {
                        redat[i] = pkback[i + 1];
                    }
                    var inf = new DeviceInfo();
                    inf.GetDeviceInf(redat);

                }
                else
                {
                    ProgressChange?.Invoke(0, "查询参数失败" + comcmd.ToString("X2"));
                    return 6;
                }

            }
            else
            {

                return 6;
            }
            //===========擦除===========
            byte[] EraseFsPara = new byte[9];
            // Erase parameters are 9 bytes: the flash selector, then StartAddr and EndAddr as
            // big-endian 32-bit values.
            EraseFsPara[0] = ud.FlashSel;//FlashSel
            Protocol.Uint32ToByte(EraseFsPara, 1, ud.StartAddr);
            Protocol.Uint32ToByte(EraseFsPara, 5, ud.EndAddr);
            if (SendComm(3, EraseFsPara, out Redatabuff, 100, 5000) == 1)
            {
                byte comcmd;
                byte[] pkback;
                Protocol.AnalyzePacket(Redatabuff, out comcmd, out pkback);
                if (comcmd == 3 && pkback[0] == 0)
                {
                    ProgressChange?.Invoke(50, "擦除成功");
                }
                else
                {
                    ProgressChange?.Invoke(10, "擦除失败" + comcmd.ToString("X2"));
                    return 7;
                }

            }
            else
            {

                return 7;
            }

            //===========数据===========
            ProgressChange?.Invoke(100, "发送数据");
            string cmdinf = "";
            if (ud.FlashSel == (byte)FlashSel.FlashSel_app)
            {
                cmdinf = "发送app";
            }
            else if (ud.FlashSel == (byte)FlashSel.FlashSel_font)
            {
                cmdinf = "发送字库";

            }

            // Each data command carries a 7-byte header before the payload: the flash selector,
            // the packet index as a big-endian uint32, and the payload length as high byte then
            // low byte.
            byte[] PackPara = new byte[7];
            PackPara[0] = ud.FlashSel;
            for (i = 0; i < ud.PacketNum; i++)
            {
                // With 4 packets this reports 0, 25, 50 and 75; the loop never reports 100.
                ProgressChange?.Invoke((int)(100.0 * ((double)i / ud.PacketNum)), cmdinf);
                Protocol.Uint32ToByte(PackPara, 1, (uint)(i));
                byte[] packet = ud.GetPacket((uint)(i));
                PackPara[5] = (byte)(packet.Length / 256);
                PackPara[6] = (byte)(packet.Length % 256);
                byte[] buff = new byte[PackPara.Length + packet.Length];
                for (int j = 0; j < PackPara.Length; j++)
                {
                    buff[j] = PackPara[j];
                }
                for (int j = 0; j < packet.Length; j++)
                {
                    buff[PackPara.Length + j] = packet[j];
                }
                if (SendComm(4, buff, out Redatabuff, 100, 3000) == 1)
                {
                    byte comcmd;
                    byte[] pkback;
                    Protocol.AnalyzePacket(Redatabuff, out comcmd, out pkback);
                    // A packet counts as accepted only if the reply echoes command 4 with status
                    // 0; any other reply ends the transfer with no retry.
                    if (comcmd == 4 && pkback[0] == 0)
                    {

                    }
                    else
                    {

                        return 8;
                    }

                }
                else
                {

                    return 8;
                }

            }
            //==============验证=============


            EraseFsPara[0] = ud.FlashSel;//FlashSel
            // Verify uses the same 9-byte parameter layout as erase, covering the same address
            // range.
            Protocol.Uint32ToByte(EraseFsPara, 1, ud.StartAddr);
            Protocol.Uint32ToByte(EraseFsPara, 5, ud.EndAddr);
            int ChackTimeout;
            // Font images get a longer wait for the verify reply, 10000 ms, than app images at
            // 2000 ms.
            if (ud.FlashSel == (byte)FlashSel.FlashSel_app)
                ChackTimeout = 2000;
            else
                ChackTimeout = 10000;
            if (SendComm(6, EraseFsPara, out Redatabuff, 100, ChackTimeout) == 1)
            {
                byte comcmd;
                byte[] pkback;
                Protocol.AnalyzePacket(Redatabuff, out comcmd, out pkback);
                if (comcmd == 6 && pkback[0] == 0)
                {
                    uint chack = 0;
                    // Reply bytes 1–4 form a big-endian 32-bit sum, which must equal the byte sum
                    // that Updata computed from the file.
                    chack += ((uint)pkback[1] << 24);
                    chack += ((uint)pkback[2] << 16);
                    chack += ((uint)pkback[3] << 8);
                    chack += (pkback[4]);
                    if (ud.Chack == chack)
                    {
                        ProgressChange?.Invoke(10, "校验成功");
                    }
                    else
                    {
                        ProgressChange?.Invoke(0, "校验失败" + ud.Chack.ToString("X8") + " " + chack.ToString("X8"));
                        return 9;
                    }

                }
                else
                {
                    ProgressChange?.Invoke(0, "校验失败" + comcmd.ToString("X2") + " " + ErrorCode.ErrCodeToStr(pkback[0]));

                    return 9;
                }

            }
            else
            {

                return 9;
            }


            ProgressChange?.Invoke(50, "查询设备参数");
            if (SendComm(2, out Redatabuff, 300, 2000) == 1)
            {
                byte comcmd;
                byte[] pkback;
                Protocol.AnalyzePacket(Redatabuff, out comcmd, out pkback);
                if (comcmd == 2 && pkback[0] == 0)
                {
                    ProgressChange?.Invoke(100, "查询参数成功");
                    var inf = new DeviceInfo();
                    // Same status-byte strip as in the first query, done here with a range.
                    inf.GetDeviceInf(pkback[1..]);

                }
                else
                {
                    ProgressChange?.Invoke(50, "查询参数失败" + comcmd.ToString("X2"));
                    return 10;
                }

            }
            else
            {

                return 10;
            }

            return 0;

        }
        public static void Reboot()
        {
            // Sends command 7 with a 100 ms read timeout and discards any reply; it uses the _boot
            // handle set by an earlier IsConnected.
            _boot.Open();
            SendComm(7, out _, 100, 100);
            _boot.Close();

        }




    }
}
