/*
 * Computes a table-driven CRC-16 with polynomial 4129 (0x1021), processing bits most-significant
 * first with no reflection and no final XOR. The constructor fills the lookup table once, and each
 * checksum starts from the initial value given there.
 */
using System;
using System.Text;

namespace meldaTo.Classes
{
    public class Crc16Ccitt
    {
        public enum Endianess
        {
            BigEndian = 0,
            LittleEndian = 1
        }

        const ushort poly = 4129;
        private ushort initialValue;
        ushort[] table = new ushort[256];


        public Crc16Ccitt(InitialCrcValue initialValue)
        {
            this.initialValue = (ushort)initialValue;
            ushort temp, a;
            // Each entry is the CRC of byte value i alone, found by shifting i through the top of
            // a 16-bit register and applying the polynomial when the top bits differ.
            for (int i = 0; i < table.Length; ++i)
            {
                temp = 0;
                a = (ushort)(i << 8);
                for (int j = 0; j < 8; ++j)
                {
                    if (((temp ^ a) & 0x8000) != 0)
                    {
                        temp = (ushort)((temp << 1) ^ poly);
                    }
                    else
                    {
                        temp <<= 1;
                    }
                    a <<= 1;
                }
                table[i] = temp;
            }
        }

        private ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = this.initialValue;
            for (int i = 0; i < bytes.Length; ++i)
            {
                // The running CRC's high byte is combined with the next input byte to pick a table
                // entry, which is folded into the low byte shifted up.
                crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xff & bytes[i]))]);
            }
            return crc;
        }

        public byte[] ComputeChecksumBytes(byte[] bytes, Endianess endianess = Endianess.LittleEndian)
        {
            ushort crc = ComputeChecksum(bytes);
            byte[] frameCrcBytes = BitConverter.GetBytes(crc);
            byte[] crcBytes = new byte[2];

            // BitConverter.GetBytes yields host byte order, so on a little-endian host crc 0x1234
            // gives {0x34,0x12}; LittleEndian then returns {0x12,0x34} and BigEndian returns
            // {0x34,0x12}.
            if (endianess == Endianess.LittleEndian)
            {
                crcBytes[0] = frameCrcBytes[1];
                crcBytes[1] = frameCrcBytes[0];
            }

            if (endianess == Endianess.BigEndian)
            {
                crcBytes[0] = frameCrcBytes[0];
                crcBytes[1] = frameCrcBytes[1];
            }

            return (crcBytes);

        }
    }
}
