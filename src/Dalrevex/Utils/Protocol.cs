/*
 * Builds and parses the frames exchanged with the bootloader. A frame is 0x1B 0x10, a two-byte
 * big-endian body length, two zero bytes, the body and a one-byte additive checksum. The body is
 * the command type, three zero bytes, a two-byte parameter length and the parameters.
 * AnalyzePacket reverses this in two stages: PacketAnalyze checks and strips the frame, and
 * PacketPro splits the body into type and parameters.
 */
using System;

namespace Dalrevex.Utils
{
    class Protocol
    {
        public static byte[] Package(byte Type, byte[] Para, uint ParaLen)  //Para数组的长度ParaLen应 必须大于参数长度
        {
            if (ParaLen > Para.Length)
            {
                // Returns an empty array instead of a frame when ParaLen exceeds the length of
                // Para.
                return new byte[0];
            }

            byte[] buff = new byte[ParaLen + 6];
            buff[0] = Type;
            buff[1] = 0;
            buff[4] = (byte)(ParaLen / 256);
            buff[5] = (byte)(ParaLen % 256);
            for (int i = 0; i < ParaLen; i++)
            {
                buff[6 + i] = Para[i];
            }
            // Example: type 2 with no parameters gives a 6-byte body and the 13-byte frame 1B 10
            // 00 06 00 00 02 00 00 00 00 00 33, since 0x1B+0x10+0x06+0x02 = 0x33.
            byte[] value = new byte[buff.Length + 7];
            value[0] = 0x1B;
            value[1] = 0x10;
            value[2] = (byte)(buff.Length / 256);
            value[3] = (byte)(buff.Length % 256);
            for (int i = 0; i < buff.Length; i++)
            {
                value[6 + i] = buff[i];
            }
            byte m_Sum = 0;
            // The checksum is the low byte of the sum of all preceding bytes, wrapping modulo 256.
            for (int i = 0; i < value.Length - 1; i++)
                m_Sum += value[i];
            value[value.Length - 1] = m_Sum;
            return value;

        }
        public static byte[] Package(byte Type, byte[] Para)
        {
            return Package(Type, Para, (uint)Para.Length);
        }
        public static byte[] Package(byte Type)
        {
            return Package(Type, new byte[0], 0);
        }

        public static int AnalyzePacket(byte[] Data, out byte Type, out byte[] Para)
        {
            return AnalyzePacket(Data, (uint)Data.Length, out Type, out Para);
        }
        /// <summary>
        /// 从数据包内提取命令
        /// </summary>
        /// <param name="Data"></param>
        /// <param name="Datalen"></param>
        /// <param name="Type"></param>
        /// <param name="Para"></param>
        /// <returns></returns>
        public static int AnalyzePacket(byte[] Data, uint Datalen, out byte Type, out byte[] Para)
        {
            Type = 0;
            Para = new byte[0];
            byte[] packet;
            if (PacketAnalyze(Data, Datalen, out packet) == 1)
            {
                if (PacketPro(packet, out Type, out Para) == 1)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                return 0;
            }

        }
        private static int PacketPro(byte[] packet, out byte Type, out byte[] Para)
        {
            Type = 0;
            Para = new byte[0];
            if (packet.Length < 6)
            {
                return (0);
            }
            // The declared parameter length is only checked against the limit of 300; the
            // parameters returned are all body bytes after the 6-byte header.
            uint ParaLen = (uint)(packet[4] * 256 + packet[5]);
            if (ParaLen > 300)
                return 0;
            Type = packet[0];
            Para = new byte[packet.Length - 6];
            for (int i = 0; i < packet.Length - 6; i++)
            {
                Para[i] = packet[i + 6];
            }
            return 1;
        }
        private static int PacketAnalyze(byte[] ReadData, uint Datalen, out byte[] Paket)
        {
            uint i;
            Paket = new byte[0];

            // 13 bytes is the size of a frame with no parameters. Datalen must be the exact frame
            // length, because the checksum is taken from its last byte.
            if (Datalen < 13 || Datalen > 320)
            {

                return (0);
            }
            if (Datalen > ReadData.Length)
            {
                return (0);
            }
            if (ReadData[0] != 0x1B || ReadData[1] != 0x10)
            {
                return (0);
            }

            byte Sum = 0;
            for (i = 0; i < Datalen - 1; i++)
            {
                Sum += ReadData[i];
            }

            if (Sum != ReadData[Datalen - 1])
            {

                return 0;
            }

            // Keeps the body only, dropping the 6 header bytes and the trailing checksum.
            Paket = new byte[Datalen - 7];

            for (i = 0; i < Datalen - 7; i++)
            {
                Paket[i] = ReadData[i + 6];
            }

            return 1;
        }

        /// <summary>
        /// Writes va big-endian into four bytes starting at index; for example, 0x080A0000 becomes
        /// 08 0A 00 00.
        /// </summary>
        public static void Uint32ToByte(byte[] by, uint index, uint va)
        {
            by[index] = (byte)(va >> 24);
            by[index + 1] = (byte)(va >> 16);
            by[index + 2] = (byte)(va >> 8);
            by[index + 3] = (byte)(va);
        }


    }


}
