/*
 * Maps a device status byte to a Chinese message for progress reports; codes 0 through 10 each
 * have their own text, and any other value gets a generic undefined-code message.
 */
namespace Dalrevex.Utils
{
    class ErrorCode
    {
        /// <summary>
        /// Bootloader calls this with pkback[0], the status byte of a rejected verify reply.
        /// </summary>
        public static string ErrCodeToStr(byte Err)
        {
            string str = "";
            switch (Err)
            {
                case 0:
                    str = "无错误";
                    break;
                case 1:
                    str = "未知指令";
                    break;
                case 2:
                    str = "发送数据格式错误";
                    break;
                case 3:
                    str = "目标存储器不存在";
                    break;
                case 4:
                    str = "升级起始未知对齐错误";
                    break;
                case 5:
                    str = "升级内容超过规定范围";
                    break;
                case 6:
                    str = "目标存储器写保护";
                    break;
                case 7:
                    str = "升级包顺序错误";
                    break;
                case 8:
                    str = "存储器初始化失败";
                    break;
                case 9:
                    str = "存储器写失败";
                    break;
                case 10:
                    str = "写入内容校验失败";
                    break;
                // Covers status values 11 through 255.
                default:
                    str = "未定义错误代码";
                    break;
            }
            return str;
        }
    }
}
