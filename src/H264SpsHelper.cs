/*
 * Scans an Annex B frame for the first sequence parameter set after a 00 00 01 start code, strips
 * emulation-prevention bytes from everything after that NAL header, and walks the SPS fields with
 * a reader of fixed-width and Exp-Golomb codes, most significant bit first. Only the fields needed
 * for the size are kept; the rest are read and discarded so the bit position stays right. A
 * truncated SPS makes the reader run past its array, and that is reported as a 0 by 0 size.
 */
namespace CydaTra
{
    using System.Collections.Generic;
    using ConfigObjects;

    /// <summary>
    /// Reads the picture size from the sequence parameter set of an Annex B H.264 frame.
    /// </summary>
    public static class H264SpsHelper
    {
        private const int SpsNalType = 7;

        /// <summary>
        /// The profile_idc values whose SPS carries chroma format, bit depths and scaling matrices
        /// before log2_max_frame_num.
        /// </summary>
        private static readonly HashSet<int> HighProfiles = new HashSet<int> { 100, 110, 122, 244, 44, 83, 86, 118, 128, 138, 139, 134, 135 };

        /// <summary>
        /// Width and height after cropping; both 0 when the frame holds no readable SPS.
        /// </summary>
        public static Resolution Read(byte[] frame)
        {
            var result = new Resolution();
            if (frame == null)
                return result;

            for (var i = 0; i + 3 < frame.Length; i++)
            {
                // The low five bits of the NAL header are the unit type; a four-byte start code
                // also matches, one byte later.
                if (frame[i] != 0 || frame[i + 1] != 0 || frame[i + 2] != 1 || (frame[i + 3] & 0x1F) != SpsNalType)
                    continue;
                try
                {
                    ReadSps(new BitReader(RemoveEmulationPrevention(frame, i + 4)), result);
                }
                catch (System.IndexOutOfRangeException)
                {
                    result.Width = result.Height = 0;
                }
                // Only the first SPS is tried, whether or not it parsed.
                break;
            }
            return result;
        }

        private static byte[] RemoveEmulationPrevention(byte[] frame, int start)
        {
            var rbsp = new List<byte>(frame.Length - start);
            var zeros = 0;
            for (var i = start; i < frame.Length; i++)
            {
                // Drops the 03 of each 00 00 03, e.g. 00 00 03 01 becomes 00 00 01; the zero count
                // restarts after it.
                if (zeros >= 2 && frame[i] == 3)
                {
                    zeros = 0;
                    continue;
                }
                zeros = frame[i] == 0 ? zeros + 1 : 0;
                rbsp.Add(frame[i]);
            }
            return rbsp.ToArray();
        }

        private static void ReadSps(BitReader r, Resolution result)
        {
            var profileIdc = r.Bits(8);
            r.Bits(16); // constraint flags, level_idc
            r.Ue(); // seq_parameter_set_id

            var chromaFormatIdc = 1;
            var separateColourPlane = 0;
            if (HighProfiles.Contains(profileIdc))
            {
                chromaFormatIdc = r.Ue();
                if (chromaFormatIdc == 3)
                    separateColourPlane = r.Bits(1);
                r.Ue(); // bit_depth_luma_minus8
                r.Ue(); // bit_depth_chroma_minus8
                r.Bits(1); // qpprime_y_zero_transform_bypass_flag
                if (r.Bits(1) == 1) // seq_scaling_matrix_present_flag
                {
                    // Eight lists, or twelve for 4:4:4; the first six hold 16 coefficients, the
                    // others 64.
                    for (var i = 0; i < (chromaFormatIdc != 3 ? 8 : 12); i++)
                    {
                        if (r.Bits(1) == 1)
                            SkipScalingList(r, i < 6 ? 16 : 64);
                    }
                }
            }

            r.Ue(); // log2_max_frame_num_minus4
            var picOrderCntType = r.Ue();
            if (picOrderCntType == 0)
            {
                r.Ue(); // log2_max_pic_order_cnt_lsb_minus4
            }
            else if (picOrderCntType == 1)
            {
                r.Bits(1); // delta_pic_order_always_zero_flag
                r.Se(); // offset_for_non_ref_pic
                r.Se(); // offset_for_top_to_bottom_field
                var cycle = r.Ue();
                for (var i = 0; i < cycle; i++)
                    r.Se();
            }
            r.Ue(); // max_num_ref_frames
            r.Bits(1); // gaps_in_frame_num_value_allowed_flag
            // For 1080p: width 119 + 1 = 120 macroblocks gives 1920, height 67 + 1 = 68 gives
            // 1088, and a bottom crop of 4 times the 4:2:0 unit of 2 leaves 1080.
            var widthInMbs = r.Ue() + 1;
            var heightInMapUnits = r.Ue() + 1;
            var frameMbsOnly = r.Bits(1);
            if (frameMbsOnly == 0)
                r.Bits(1); // mb_adaptive_frame_field_flag
            r.Bits(1); // direct_8x8_inference_flag

            var width = widthInMbs * 16;
            // Without frame_mbs_only each map unit is a field pair, so the height doubles.
            var height = (2 - frameMbsOnly) * heightInMapUnits * 16;
            if (r.Bits(1) == 1) // frame_cropping_flag
            {
                var chromaArrayType = separateColourPlane == 1 ? 0 : chromaFormatIdc;
                var cropUnitX = chromaArrayType == 0 || chromaArrayType == 3 ? 1 : 2;
                var cropUnitY = (chromaArrayType == 1 ? 2 : 1) * (2 - frameMbsOnly);
                // Left then right, and top then bottom, are read in stream order since C#
                // evaluates the left operand first.
                width -= (r.Ue() + r.Ue()) * cropUnitX;
                height -= (r.Ue() + r.Ue()) * cropUnitY;
            }
            result.Width = width;
            result.Height = height;
        }

        private static void SkipScalingList(BitReader r, int size)
        {
            var lastScale = 8;
            var nextScale = 8;
            for (var j = 0; j < size; j++)
            {
                // Delta values are read only until a scale reaches 0; the rest of the list then
                // takes no bits.
                if (nextScale != 0)
                    nextScale = (lastScale + r.Se() + 256) % 256;
                lastScale = nextScale == 0 ? lastScale : nextScale;
            }
        }

        private class BitReader
        {
            private readonly byte[] _data;
            private int _bit;

            public BitReader(byte[] data)
            {
                _data = data;
            }

            public int Bits(int count)
            {
                var value = 0;
                for (var i = 0; i < count; i++, _bit++)
                    value = (value << 1) | ((_data[_bit >> 3] >> (7 - (_bit & 7))) & 1);
                return value;
            }

            public int Ue()
            {
                var leadingZeros = 0;
                while (Bits(1) == 0)
                    leadingZeros++;
                // Bits 00111 give two leading zeros, then 11 = 3, so the value is 3 + 3 = 6.
                return (1 << leadingZeros) - 1 + Bits(leadingZeros);
            }

            public int Se()
            {
                var k = Ue();
                // Maps 1, 2, 3, 4 to 1, -1, 2, -2.
                return (k & 1) == 1 ? (k + 1) / 2 : -(k / 2);
            }
        }
    }
}
