/*
 * Prepares one image for transfer. ReadFile records the target address range, splits the bytes
 * into 256-byte packets and sums them into a 32-bit checksum. GetPacket then hands out packets by
 * index for the data commands.
 */
using System;

namespace Dalrevex.Utils
{
    class Updata
    {
        uint _StartAddr = 0;
        uint _EndAddr = 0;
        uint _DataLen = 0;
        uint _Chack = 0;
        byte _FlashSel = 0;
        string _FileName = "";
        string _BeiZhu = "";
        string _Ver = "";
        uint _PacketNum = 0;
        byte[][] _PacketData = null;
        public uint StartAddr { get => _StartAddr; set => _StartAddr = value; }
        public uint EndAddr { get => _EndAddr; }
        public uint DataLen { get => _DataLen; }
        public uint Chack { get => _Chack; }
        public uint PacketNum { get => _PacketNum; }
        public byte FlashSel { get => _FlashSel; set => _FlashSel = value; }
        public string FileName { get => _FileName; set => _FileName = value; }
        public string BeiZhu { get => _BeiZhu; set => _BeiZhu = value; }
        public string Ver { get => _Ver; set => _Ver = value; }

        /// <summary>
        /// Returns -1 for an empty file, else 0. A 1000-byte file gives PacketNum 4, with packets
        /// of 256, 256, 256 and 232 bytes, and EndAddr = StartAddr + 1000, one past the last byte.
        /// </summary>
        public int ReadFile(uint Staraddr, byte[] filedata)
        {


            _StartAddr = Staraddr;

            _DataLen = (uint)filedata.Length;
            if (_DataLen == 0)
                return -1;
            _EndAddr = _StartAddr + _DataLen;
            if (_DataLen % 256 != 0)
                _PacketNum = (_DataLen / 256) + 1;
            else
                _PacketNum = (_DataLen / 256);
            _Chack = 0;
            // The sum wraps modulo 2^32 and is compared with the big-endian value the device
            // returns for command 6.
            for (int i = 0; i < _DataLen; i++)
            {
                _Chack += filedata[i];
            }
            _PacketData = new byte[_PacketNum][];
            // Every packet except the last is a full 256-byte slice.
            for (int i = 0; i < _PacketNum - 1; i++)
            {
                _PacketData[i] = new byte[256];
                for (int j = 0; j < 256; j++)
                {
                    _PacketData[i][j] = filedata[(256 * i) + j];
                }
            }
            // The last packet is full when the length divides by 256.
            if ((_DataLen % 256) == 0)
            {
                _PacketData[_PacketNum - 1] = new byte[256];
                for (int j = 0; j < 256; j++)
                {
                    _PacketData[_PacketNum - 1][j] = filedata[(256 * (_PacketNum - 1)) + j];
                }
            }
            else
            {
                _PacketData[_PacketNum - 1] = new byte[(_DataLen % 256)];
                for (int j = 0; j < _DataLen % 256; j++)
                {
                    _PacketData[_PacketNum - 1][j] = filedata[(256 * (_PacketNum - 1)) + j];
                }
            }

            return 0;

        }
        public byte[] GetPacket(uint Index)
        {
            // Returns the stored array itself, not a copy; Index must be below PacketNum.
            return _PacketData[Index];
        }


    }
}
