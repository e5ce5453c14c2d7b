using System.Text;
using Xunit;

namespace fenriFen.Tests
{
    /// <summary>Device frames; expected bytes worked out from the protocols, not by the code under test.</summary>
    public class FrameTests
    {
        [Fact]
        public void CalculateCrc_is_Modbus_CRC16_over_the_first_len_bytes()
        {
            // Read 10 holding registers of unit 1: 01 03 00 00 00 0A, CRC C5 CD on the wire.
            Assert.Equal(0xCDC5, CameraCommands.CalculateCrc(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A, 0x99 }, 6));
        }

        [Fact]
        public void ReadDO_and_WriteDO_build_relay_frames_with_crc_low_byte_first()
        {
            Assert.Equal(new byte[] { 0x01, 0x01, 0x00, 0x00, 0x00, 0x08, 0x3D, 0xCC }, DoCommandFrames.ReadDO(1, 8));
            Assert.Equal(new byte[] { 0xFE, 0x05, 0x00, 0x02, 0xFF, 0x00, 0x39, 0xF5 }, DoCommandFrames.WriteDO(2, true));
            Assert.Equal(new byte[] { 0xFE, 0x05, 0x00, 0x02, 0x00, 0x00, 0x78, 0x05 }, DoCommandFrames.WriteDO(2, false));
        }

        [Fact]
        public void GetKTSendByte_builds_the_air_con_frame_with_length_and_checksum()
        {
            // ~ VER 21, ADR 01, CID1 60, CID2, LENGTH, INFO, CHKSUM, CR.
            Assert.Equal(Encoding.ASCII.GetBytes("~210160420000FDB0\r"), CameraCommands.GetKTSendByte(1, "42"));
            // Power on (DrawingCtrlHelper): INFO "10" is 2 chars, so LENGTH is E002.
            Assert.Equal(Encoding.ASCII.GetBytes("~21016045E00210FD35\r"), CameraCommands.GetKTSendByte(1, "45", "02 10"));
            // ADR is the unit's channel number in hex: channel 10 is "0A", as replies read it.
            Assert.Equal(Encoding.ASCII.GetBytes("~210A60420000FDA0\r"), CameraCommands.GetKTSendByte(10, "42"));
        }
    }

    /// <summary>The CameraCommands conversions that logins, drawings, relays and alarms rest on.</summary>
    public class CameraCommandsTests
    {
        [Fact]
        public void MD5_JM_is_upper_case_hex_md5() =>
            Assert.Equal("21232F297A57A5A743894A0E4A801FC3", CameraCommands.MD5_JM("admin"));

        [Fact]
        public void Convert16_and_jzzh_turn_object_ids_into_handles_and_back()
        {
            Assert.Equal("2A3F", CameraCommands.Convert16("10815"));
            Assert.Equal("", CameraCommands.Convert16("2A3F"));
            Assert.Equal("10815", CameraCommands.jzzh("2A3F"));
        }

        [Fact]
        public void Combine_IP_puts_the_four_address_bytes_first() =>
            Assert.Equal(new byte[] { 127, 0, 0, 1, 0x41 }, CameraCommands.Combine_IP("127.0.0.1", new byte[] { 0x41 }));

        [Fact]
        public void Hex2Bytes_reads_the_hex_commands_of_alarm_devices() =>
            Assert.Equal(new byte[] { 0xA0, 0x01, 0x01, 0xA2 }, CameraCommands.Hex2Bytes("A00101A2"));

        [Fact]
        public void IsNum_accepts_numbers_only()
        {
            Assert.True(CameraCommands.IsNum("12.5"));
            Assert.False(CameraCommands.IsNum("12a"));
        }
    }
}
