using System;

namespace Talvavan.Cdb
{
    /// <summary>
    /// Base of the request and response frames: the command they carry and the frame's CRC.
    /// </summary>
    internal class A1DiagPacket
    {
        public UInt16 subsys_cmd;

        public A1DiagPacket(UInt16 subsys_cmd)
        {
            this.subsys_cmd = subsys_cmd;
        }

        /// <summary>
        /// HDLC's 16-bit frame check sequence over the first length bytes: reflected polynomial
        /// 0x8408, initial value 0xFFFF, result complemented.
        /// </summary>
        public static UInt16 ComputeCRC(byte[] buffer, long length)
        {
            UInt16 crc = 0xFFFF;
            for (long i = 0; i < length; i++)
            {
                crc ^= buffer[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (UInt16)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
                }
            }
            return (UInt16)~crc;
        }
    }
}
