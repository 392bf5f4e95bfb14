/*
 * Holds descriptive fields reported by the bootloader, each defaulting to 未知 until the device
 * reply sets it. The byte overloads decode the reply as ASCII and pass the text to the string
 * overload, which does the parsing.
 */
using System;
using System.Text;

namespace Dalrevex.Utils
{
    class DeviceInfo
    {
        public string Company = "未知";
        public string Brand = "未知";
        public string ProductModel = "未知";
        public string HardwareVersion = "未知";
        public string FirmwareVersion = "未知";
        public string BootJmapAddr = "未知";
        public string BootMaxAppSize = "未知";
        public string BootZiku = "未知";
        public string BootZikuSize = "未知";
        public string BootCPUID = "未知";
        public string APPSoftName = "未知";
        public string SoftwareVersion = "未知";

        public int GetDeviceInf(byte[] InfData)
        {
            // Bytes outside the ASCII range decode as '?' under Encoding.ASCII.
            string str = System.Text.Encoding.ASCII.GetString(InfData);
            return GetDeviceInf(str);
        }
        public int GetDeviceInf(byte[] InfData, int len)
        {
            string str = System.Text.Encoding.ASCII.GetString(InfData, 0, len);
            return GetDeviceInf(str);
        }
        public int GetDeviceInf(string InfStr)
        {
            // The text is a comma-separated list of KEY:value pairs; for example, CO:X,FV:1.2 sets
            // Company to X and FirmwareVersion to 1.2 and leaves the other fields untouched.
            string[] strint = InfStr.Split(',');
            foreach (var str in strint)
            {
                string[] ss = str.Split(':');
                // Entries without exactly one colon are skipped, including values that themselves
                // contain a colon. Unknown keys fall through the switch, and a repeated key keeps
                // its last value.
                if (ss.Length == 2)
                {
                    switch (ss[0])
                    {
                        case "CO":
                            Company = ss[1];
                            break;
                        case "BR":
                            Brand = ss[1];
                            break;
                        case "PR":
                            ProductModel = ss[1];
                            break;
                        case "HV":
                            HardwareVersion = ss[1];
                            break;
                        case "FV":
                            FirmwareVersion = ss[1];
                            break;
                        case "JA":
                            BootJmapAddr = ss[1];
                            break;
                        case "MS":
                            BootMaxAppSize = ss[1];
                            break;
                        case "ZK":
                            BootZiku = ss[1];
                            break;
                        case "ZS":
                            BootZikuSize = ss[1];
                            break;
                        case "CID":
                            BootCPUID = ss[1];
                            break;
                        case "AN":
                            APPSoftName = ss[1];
                            break;
                        case "SV":
                            SoftwareVersion = ss[1];
                            break;
                    }
                }

            }

            // Returns 1 regardless of how many fields were set.
            return 1;
        }

    }
}
