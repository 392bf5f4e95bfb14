/*
 * Calls the utility classes directly. The tests check Protocol framing round trips, Updata
 * splitting a file into packets, DeviceInfo reading a key:value list, and ErrorCode turning codes
 * into text.
 */
using Dalrevex.Utils;
using System.Linq;
using Xunit;

namespace Bootloader_Cmd.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void Protocol_PackageParsesBackAndBadFramesAreRefused()
        {
            byte[] frame = Protocol.Package(4, new byte[] { 1, 2, 3 });
            Assert.Equal(1, Protocol.AnalyzePacket(frame, out byte type, out byte[] para));
            Assert.Equal(4, type);
            Assert.Equal(new byte[] { 1, 2, 3 }, para);

            // A frame from a type alone is 13 bytes long.
            Assert.Equal(13, Protocol.Package(2).Length);

            // Changing the last byte makes AnalyzePacket reject the frame with 0 and leave para
            // empty.
            frame[frame.Length - 1]++;
            Assert.Equal(0, Protocol.AnalyzePacket(frame, out type, out para));
            Assert.Empty(para);

            // Asking for 5 bytes from a 2-byte array gives an empty result.
            Assert.Empty(Protocol.Package(3, new byte[2], 5));
        }

        [Fact]
        public void Updata_ReadFileSplitsInto256BytePackets()
        {
            byte[] data = Enumerable.Range(0, 600).Select(i => (byte)i).ToArray();
            var ud = new Updata();
            Assert.Equal(0, ud.ReadFile(0, data));
            Assert.Equal(3u, ud.PacketNum);
            // 600 bytes split as 256 + 256 + 88.
            Assert.Equal(new[] { 256, 256, 88 }, new[] { ud.GetPacket(0).Length, ud.GetPacket(1).Length, ud.GetPacket(2).Length });
            Assert.Equal(data.Skip(512), ud.GetPacket(2));
            Assert.Equal(600u, ud.EndAddr);
            // Chack is the plain sum of every byte value.
            Assert.Equal((uint)data.Sum(b => b), ud.Chack);
            Assert.Equal(-1, new Updata().ReadFile(0, new byte[0]));
        }

        [Fact]
        public void DeviceInfo_ReadsKnownKeysAndSkipsBadItems()
        {
            var inf = new DeviceInfo();
            // CO has two colons and BR has none, so both keep their default value; ZS appears
            // twice and the later value, 2, is kept.
            inf.GetDeviceInf("JA:80A0000,MS:393216,CO:a:b,BR,ZS:1,ZS:2");
            Assert.Equal("80A0000", inf.BootJmapAddr);
            Assert.Equal("393216", inf.BootMaxAppSize);
            Assert.Equal("2", inf.BootZikuSize);
            Assert.Equal("未知", inf.Company);
            Assert.Equal("未知", inf.Brand);
        }

        [Fact]
        public void ErrorCode_KnownAndUndefinedCodes()
        {
            Assert.Equal("升级内容超过规定范围", ErrorCode.ErrCodeToStr(5));
            Assert.Equal("未定义错误代码", ErrorCode.ErrCodeToStr(11));
        }
    }
}
