/*
 * The WAVEFORMATEX structure of a sound stream: the media pipeline takes it, written out in hex,
 * as the stream's codec private data.
 */
using System;
using System.Text;

namespace CydaTra.Sound
{
    public class WaveFormatEx
    {
        public short FormatTag;
        public short Channels;
        public int SamplesPerSec;
        public int AvgBytesPerSec;
        public short BlockAlign;
        public short BitsPerSample;
        public short Size;
        public byte[] Ext;

        /// <summary>
        /// Throws when the values disagree with each other.
        /// </summary>
        public void ValidateWaveFormat()
        {
            if (Channels <= 0 || SamplesPerSec <= 0 || BitsPerSample <= 0)
                throw new ArgumentException("Channels, SamplesPerSec and BitsPerSample must be positive");
            if (BlockAlign != Channels * BitsPerSample / 8)
                throw new ArgumentException("BlockAlign must be Channels * BitsPerSample / 8");
            if (AvgBytesPerSec != SamplesPerSec * BlockAlign)
                throw new ArgumentException("AvgBytesPerSec must be SamplesPerSec * BlockAlign");
            if (Size != (Ext == null ? 0 : Ext.Length))
                throw new ArgumentException("Size must be the length of Ext");
        }

        /// <summary>
        /// The structure's little-endian bytes, then Ext, as hex digits.
        /// </summary>
        public string ToHexString()
        {
            var hex = new StringBuilder();
            foreach (var part in new[] { BitConverter.GetBytes(FormatTag), BitConverter.GetBytes(Channels),
                                         BitConverter.GetBytes(SamplesPerSec), BitConverter.GetBytes(AvgBytesPerSec),
                                         BitConverter.GetBytes(BlockAlign), BitConverter.GetBytes(BitsPerSample),
                                         BitConverter.GetBytes(Size), Ext ?? new byte[0] })
            {
                if (!BitConverter.IsLittleEndian && part != Ext)
                    Array.Reverse(part);
                foreach (var b in part)
                    hex.Append(b.ToString("X2"));
            }
            return hex.ToString();
        }

        /// <summary>
        /// How long a buffer of that many bytes plays, in 100-ns units.
        /// </summary>
        public long AudioDurationFromBufferSize(uint audioDataSize)
        {
            if (AvgBytesPerSec == 0)
                return 0;
            return (long)audioDataSize * TimeSpan.TicksPerSecond / AvgBytesPerSec;
        }
    }
}
