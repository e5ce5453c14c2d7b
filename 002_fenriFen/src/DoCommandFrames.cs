namespace fenriFen
{
    /// <summary>
    /// Each frame is 8 bytes: six header bytes, then a CRC over those six, low byte first.
    /// </summary>
    public class DoCommandFrames
    {
        public static byte[] ReadDO(int addr, int donum)
        {
            /*
                 （输入）下位机从机号 功能码 起始地址高位 起始地址低位 输入数量高位 输入数量低位 CRC效验码低位 CRC效验码高位
             */
            byte[] buff = new byte[8];
            buff[0] = (byte)addr;//下位机从机号
            buff[1] = (byte)1; ;   //功能码
            buff[2] = (byte)0;       //起始地址高位
            buff[3] = (byte)0;  //起始地址低位
            buff[4] = (byte)0;  //输入数量高位
            // donum is cast to a single byte, so counts above 255 wrap.
            buff[5] = (byte)donum;
            //CRC效验码低位 CRC效验码高位
            ushort crcValue = CameraCommands.CalculateCrc(buff, 6);
            buff[6] = (byte)(crcValue & 0x00FF);  //低位
            buff[7] = (byte)(crcValue >> 8);      //高位

            return buff;
        }

        /// <summary>
        /// Always addressed to unit 0xFE. 0xFF in byte 4 switches output io on, and 0x00 switches
        /// it off.
        /// </summary>
        public static byte[] WriteDO(int io, bool openclose)
        {
            byte[] buff = new byte[8];
            buff[0] = (byte)0xFE; //下位机从机号
            buff[1] = (byte)05; //功能码
            buff[2] = (byte)0; //起始地址高位
            buff[3] = (byte)io; //起始地址低位
            buff[4] = (byte)(openclose?0xFF: 0x00); //开关状态
            buff[5] = (byte)0;
            //CRC效验码低位 CRC效验码高位
            ushort crcValue = CameraCommands.CalculateCrc(buff, 6);
            buff[6] = (byte)(crcValue & 0x00FF);  //低位
            buff[7] = (byte)(crcValue >> 8);      //高位

            return buff;
        }
    }
}
