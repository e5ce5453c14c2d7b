/*
 * Builds fixed eight-byte command frames for switch outputs. Six header bytes are followed by the
 * result of CameraCommands.CalculateCrc over those six bytes, stored low byte first.
 */
namespace fenriFen
{
    public class dk
    {
        #region  指令
        public static byte[] ReadDO(int addr, int donum)
        {
            /**
             * 发送地址   发送功能码  起始地址  读取数量        校验位
             * 01 
             * 01
             * 00 00
             * 00 08
             * 3D CC 
             * 发送数据读取 ：01 01 00 00 00 08 3D CC
             */
            byte[] temp = new byte[8];
            temp[0] = (byte)addr;
            temp[1] = 0x01;
            temp[2] = 0x00;
            temp[3] = 0x00;
            temp[4] = 0x00;
            // Only the low byte of donum is sent and the high count byte stays 0, so counts above
            // 255 wrap. The start address is always 0.
            temp[5] = (byte)donum;

            ushort crc = CameraCommands.CalculateCrc(temp, 6);
            temp[6] = (byte)(crc & (0xff));
            temp[7] = (byte)(crc >> 8);
            return temp;
        }

        /// <summary>
        /// 控制开关DO输出
        /// </summary>
        /// <param name="io">开关序号 1--8</param>
        /// <param name="openclose">开合状态</param>
        public static byte[] WriteDO(int io, bool openclose)
        {
            /**
             * 发送地址   发送功能码  起始地址   开合状态        校验位
             * FE 
             * 05
             * 00 io
             * FF 00 / 00 00
             */
            byte[] temp = new byte[8];
            temp[0] = 0xFE;
            temp[1] = 0x05;
            temp[2] = 0x00;
            // The device address is always 0xFE. io fills the low byte of the output address; 0xFF
            // 0x00 switches the output on and 0x00 0x00 switches it off.
            temp[3] = (byte)io;
            temp[4] = (byte)(openclose ? 0xff : 0x00);
            temp[5] = 0x00;
            ushort crc = CameraCommands.CalculateCrc(temp, 6);
            temp[6] = (byte)(crc & (0xff));
            temp[7] = (byte)(crc >> 8);
            return temp;
        }

 #endregion
    }
}
