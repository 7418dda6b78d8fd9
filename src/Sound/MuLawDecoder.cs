/*
 * Expands G.711 mu-law bytes into signed 16-bit linear PCM. A static constructor fills a lookup
 * table once through decode, and every public overload after that only indexes the table. The
 * overloads return single samples, short arrays, or byte arrays that store each sample
 * little-endian.
 */
namespace CydaTra.Sound
{
    public static class MuLawDecoder
    {
        /// <summary>
        /// Indexed directly by the encoded byte, so each lookup costs one array access.
        /// </summary>
        private static short[] muLawToPcmMap;

        static MuLawDecoder()
        {
            muLawToPcmMap = new short[256];
            for (byte i = 0; i < 255; i++)
            {
                muLawToPcmMap[i] = decode(i);
            }
        }

        /// <summary>
        /// Converts a mu-law encoded sample to a 16 bit linear sample
        /// </summary>
        /// <param name="mulaw">mu-law encoded sample</param>
        /// <returns>16 bit linear sample</returns>
        private static short decode(byte mulaw)
        {
            // Worked example: 0x00 inverts to 0xFF, giving sign 0x80, exponent 7 and mantissa 0xF.
            // The mantissa becomes 0x1F, then 0x3E, then 0x3F, and shifting it left by 9 gives
            // 32256. Subtracting 132 leaves 32124, returned as -32124. An input of 0xFF decodes to
            // 0.
            mulaw = (byte)~mulaw;
            int sign = mulaw & 0x80;
            int exponent = (mulaw & 0x70) >> 4;
            int data = mulaw & 0x0f;
            data |= 0x10;
            data <<= 1;
            data += 1;
            data <<= exponent + 2;
            // Removes the 0x84 (132) bias that the mu-law encoding adds before compressing.
            data -= 0x84;
            return (short)(sign == 0 ? data : -data);
        }

        public static short MuLawDecode(byte mulaw)
        {
            return muLawToPcmMap[mulaw];
        }

        /// <summary>
        /// Accessing data.Length throws on null input, and an empty array gives an empty result.
        /// </summary>
        public static short[] MuLawDecode(byte[] data)
        {
            int len = data.Length;
            short[] decoded = new short[len];
            for (int i = 0; i < len; i++)
            {
                decoded[i] = muLawToPcmMap[data[i]];
            }
            return decoded;
        }

        public static void MuLawDecode(byte[] data, out short[] decoded)
        {
            int len = data.Length;
            decoded = new short[len];
            for (int i = 0; i < len; i++)
            {
                decoded[i] = muLawToPcmMap[data[i]];
            }
        }

        /// <summary>
        /// Output is twice the input length, each sample written low byte first. Example: -32124
        /// (0x8284) is written as 0x84, then 0x82.
        /// </summary>
        public static void MuLawDecode(byte[] data, out byte[] decoded)
        {
            int len = data.Length;
            decoded = new byte[len*2];
            for (int i = 0; i < len; i++)
            {
                decoded[2 * i] = (byte)(muLawToPcmMap[data[i]] & 0xff);
                decoded[2 * i + 1] = (byte)(muLawToPcmMap[data[i]] >> 8);
            }
        }
    }
}
