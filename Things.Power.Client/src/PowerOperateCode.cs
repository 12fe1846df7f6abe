/*
 * Holds six one-byte operation codes, 0x00 through 0x05, as constants so that a single byte names
 * each operation.
 */
namespace Things.Power.Client
{
    public class PowerOperateCode
    {
        /// <summary>
        /// 成功后返回次类型
        /// </summary>
        public const byte 成功 = 0x00;
        public const byte 上报注册 = 0x01;
        public const byte 心跳 = 0x02;
        public const byte 关机 = 0x03;
        public const byte 加班 = 0x04;
        public const byte 查询状态 = 0x05;
    }
}
