/*
 * Enum types and lookup tables for configuring libfdk-aac. Each enum member has an explicit
 * number, so it can stand for one of the library's integer constants. The two dictionaries turn an
 * encoder mode and a PCM sample rate into the values the library's settings take. The tables only
 * read from static data and keep no other state.
 */
using System.Collections.Generic;

namespace FDKAAC
{
    /// <summary>
    /// Types and lookups shared with libfdk-aac (values as in its FDK_audio.h)
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// The container or framing around the encoded stream. The numbers have gaps, so casting an
        /// arbitrary integer to this type can give a value with no named member.
        /// </summary>
        public enum TRANSPORT_TYPE
        {
            /// <summary>
            /// -1 is outside the valid range and marks a transport that was not chosen or not
            /// recognised.
            /// </summary>
            TT_UNKNOWN = -1,
            TT_MP4_RAW = 0,
            TT_MP4_ADIF = 1,
            TT_MP4_ADTS = 2,
            TT_MP4_LATM_MCP1 = 6,
            TT_MP4_LATM_MCP0 = 7,
            TT_MP4_LOAS = 10,
            TT_DRM = 12
        }

        public enum AUDIO_OBJECT_TYPE
        {
            /// <summary>
            /// -1 means no object type at all. AOT_NULL_OBJECT (0) is a separate, named value.
            /// </summary>
            AOT_NONE = -1,
            AOT_NULL_OBJECT = 0,
            AOT_AAC_MAIN = 1,
            AOT_AAC_LC = 2,
            AOT_AAC_SSR = 3,
            AOT_AAC_LTP = 4,
            AOT_SBR = 5,
            AOT_AAC_SCAL = 6,
            AOT_ER_AAC_LC = 17,
            AOT_ER_AAC_LTP = 19,
            AOT_ER_AAC_SCAL = 20,
            AOT_ER_BSAC = 22,
            AOT_ER_AAC_LD = 23,
            AOT_PS = 29,
            AOT_MPEGS = 30,
            AOT_ESCAPE = 31,
            AOT_MP3ONMP4_L1 = 32,
            AOT_MP3ONMP4_L2 = 33,
            AOT_MP3ONMP4_L3 = 34,
            AOT_AAC_SLS = 37,
            AOT_SLS = 38,
            AOT_ER_AAC_ELD = 39,
            AOT_USAC = 42,
            AOT_SAOC = 43,
            AOT_LD_MPEGS = 44,
            AOT_MP2_AAC_LC = 129,
            AOT_MP2_SBR = 132,
            AOT_DRM_AAC = 143,
            AOT_DRM_SBR = 144,
            AOT_DRM_MPEG_PS = 145,
            AOT_DRM_SURROUND = 146,
            AOT_DRM_USAC = 147
        }

        /// <summary>
        /// The low nibble gives the position (front, side, back, LFE), and bit 0x10 adds height.
        /// For example, ACT_FRONT_TOP 0x11 is ACT_FRONT 0x01 combined with ACT_TOP 0x10.
        /// </summary>
        public enum AUDIO_CHANNEL_TYPE
        {
            ACT_NONE = 0x00,
            ACT_FRONT = 0x01,
            ACT_SIDE = 0x02,
            ACT_BACK = 0x03,
            ACT_LFE = 0x04,
            ACT_TOP = 0x10,
            ACT_FRONT_TOP = 0x11,
            ACT_SIDE_TOP = 0x12,
            ACT_BACK_TOP = 0x13
        }

        /// <summary>
        /// Only five AACModes have an entry, so indexing with any other mode throws
        /// KeyNotFoundException. HE maps to SBR and HE v2 maps to PS, the tool each one adds on top
        /// of LC.
        /// </summary>
        public static readonly Dictionary<AACModes, AUDIO_OBJECT_TYPE> AACAOTMap = new Dictionary<AACModes, AUDIO_OBJECT_TYPE>
        {
            { AACModes.AACLC, AUDIO_OBJECT_TYPE.AOT_AAC_LC },
            { AACModes.AACLD, AUDIO_OBJECT_TYPE.AOT_ER_AAC_LD },
            { AACModes.AACELD, AUDIO_OBJECT_TYPE.AOT_ER_AAC_ELD },
            { AACModes.AACHE, AUDIO_OBJECT_TYPE.AOT_SBR },
            { AACModes.AACHE2, AUDIO_OBJECT_TYPE.AOT_PS }
        };

        /// <summary>
        /// Sample rate to MPEG-4 sampling frequency index
        /// </summary>
        public static readonly Dictionary<int, int> AACSampleRateMap = new Dictionary<int, int>
        {
            { 96000, 0 }, { 88200, 1 }, { 64000, 2 }, { 48000, 3 }, { 44100, 4 }, { 32000, 5 },
            { 24000, 6 }, { 22050, 7 }, { 16000, 8 }, { 12000, 9 }, { 11025, 10 }, { 8000, 11 }, { 7350, 12 }
        };
    }
}
