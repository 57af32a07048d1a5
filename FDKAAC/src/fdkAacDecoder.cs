/*
 * Decodes an ADTS AAC byte stream to 16-bit PCM through the native fdk-aac decoder via P/Invoke.
 * Decode copies input into unmanaged memory, feeds it to the decoder in pieces, decodes as many
 * frames as it can and appends their samples to the audioData ring buffer, which callers drain
 * with ReadAudioData while Count reports what waits. Ancillary data found by each call is gathered
 * and raised through DataAvailable. The first frame with usable output after construction or
 * Reinitialise reads the stream info, which then sets the size of later frame buffers. Dispose
 * closes the native handle and frees the ancillary buffer registered in the constructor.
 */
using FDKAAC;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using NAudio;
using NAudio.Utils;

namespace FDKAAC
{
    public class fdkAacDecoder : IDisposable
    {
        /// <summary>
        /// Bytes of unmanaged memory registered with the decoder for ancillary data; it must stay
        /// allocated while the handle is open.
        /// </summary>
        private static readonly int AncillaryBufferSize = 1024 * 4;
        /// <summary>
        /// Upper bound, in 16-bit samples, for one decoded frame; used for the first frame, before
        /// the channel count and frame size are known.
        /// </summary>
        private static readonly int MaxDecodedFrameSize = 16384;

        /// <summary>
        /// Native decoder handle from aacDecoder_Open; passed to every native call and closed by
        /// Dispose.
        /// </summary>
        private IntPtr handle;
        private IntPtr ancillaryDataBuffer;
        private uint maxAncillaryBytesPerFrame;
        private IntPtr streamInfohandle;
        /// <summary>
        /// Null until the first frame is decoded; DecodedFrameLength reads it, so it is used only
        /// after initialisation.
        /// </summary>
        public CStreamInfo CStreamInfoObj { get; private set; }

        public event EventHandler<DataAvailableEventArgs> DataAvailable;

        /// <summary>
        /// Native return codes. The start and end markers bound each category, and IsDecodeError
        /// compares against the decode range.
        /// </summary>
        enum Error
        {
            AAC_DEC_OK = 0,
            AAC_DEC_OUT_OF_MEMORY = 0x0002,
            AAC_DEC_UNKNOWN = 0x0005,

            aac_dec_sync_error_start = 0x1000,
            AAC_DEC_TRANSPORT_SYNC_ERROR = 0x1001,
            AAC_DEC_NOT_ENOUGH_BITS = 0x1002,
            aac_dec_sync_error_end = 0x1fff,

            aac_dec_init_error_start = 0x2000,
            AAC_DEC_INVALID_HANDLE = 0x2001,
            AAC_DEC_UNSUPPORTED_AOT = 0x2002,
            AAC_DEC_UNSUPPORTED_FORMAT = 0x2003,
            AAC_DEC_UNSUPPORTED_ER_FORMAT = 0x2004,
            AAC_DEC_UNSUPPORTED_EPCONFIG = 0x2005,
            AAC_DEC_UNSUPPORTED_MULTILAYER = 0x2006,
            AAC_DEC_UNSUPPORTED_CHANNELCONFIG = 0x2007,
            AAC_DEC_UNSUPPORTED_SAMPLINGRATE = 0x2008,
            AAC_DEC_INVALID_SBR_CONFIG = 0x2009,
            AAC_DEC_SET_PARAM_FAIL = 0x200A,
            AAC_DEC_NEED_TO_RESTART = 0x200B,
            AAC_DEC_OUTPUT_BUFFER_TOO_SMALL = 0x200C,

            aac_dec_init_error_end = 0x2fff,

            aac_dec_decode_error_start = 0x4000,
            AAC_DEC_TRANSPORT_ERROR = 0x4001,
            AAC_DEC_PARSE_ERROR = 0x4002,
            AAC_DEC_UNSUPPORTED_EXTENSION_PAYLOAD = 0x4003,
            AAC_DEC_DECODE_FRAME_ERROR = 0x4004,
            AAC_DEC_CRC_ERROR = 0x4005,
            AAC_DEC_INVALID_CODE_BOOK = 0x4006,
            AAC_DEC_UNSUPPORTED_PREDICTION = 0x4007,
            AAC_DEC_UNSUPPORTED_CCE = 0x4008,
            AAC_DEC_UNSUPPORTED_LFE = 0x4009,
            AAC_DEC_UNSUPPORTED_GAIN_CONTROL_DATA = 0x400A,
            AAC_DEC_UNSUPPORTED_SBA = 0x400B,
            AAC_DEC_TNS_READ_ERROR = 0x400C,
            AAC_DEC_RVLC_ERROR = 0x400D,

            aac_dec_decode_error_end = 0x4FFF,

            aac_dec_anc_data_error_start = 0x8000,
            AAC_DEC_ANC_DATA_ERROR = 0x8001,
            AAC_DEC_TOO_SMALL_ANC_BUFFER = 0x8002,
            AAC_DEC_TOO_MANY_ANC_ELEMENTS = 0x8003,

            aac_dec_anc_data_error_end = 0x8fff
        }

        enum AACDEC_PARAM
        {
            AAC_PCM_DUAL_CHANNEL_OUTPUT_MODE = 0x0002,
            AAC_PCM_OUTPUT_CHANNEL_MAPPING = 0x0003,
            AAC_PCM_LIMITER_ENABLE = 0x0004,
            AAC_PCM_LIMITER_ATTACK_TIME = 0x0005,
            AAC_PCM_LIMITER_RELEAS_TIME = 0x0006,
            AAC_PCM_MIN_OUTPUT_CHANNELS = 0x0011,
            AAC_PCM_MAX_OUTPUT_CHANNELS = 0x0012,
            AAC_METADATA_PROFILE = 0x0020,
            AAC_METADATA_EXPIRY_TIME = 0x0021,
            AAC_CONCEAL_METHOD = 0x0100,
            AAC_DRC_BOOST_FACTOR = 0x0200,
            AAC_DRC_ATTENUATION_FACTOR = 0x0201,
            AAC_DRC_REFERENCE_LEVEL = 0x0202,
            AAC_DRC_HEAVY_COMPRESSION = 0x0203,
            AAC_DRC_DEFAULT_PRESENTATION_MODE = 0x0204,
            AAC_DRC_ENC_TARGET_LEVEL = 0x0205,
            AAC_UNIDRC_SET_EFFECT = 0x0206,
            AAC_UNIDRC_ALBUM_MODE = 0x0207,
            AAC_QMF_LOWPOWER = 0x0300,
            AAC_TPDEC_CLEAR_BUFFER = 0x0603,
        }

        /// <summary>
        /// Bit flags for aacDecoder_DecodeFrame; both calls in Decode pass 0.
        /// </summary>
        enum DEC_FLAGS : uint
        {
            AACDEC_CONCEAL = 1,
            AACDEC_FLUSH = 2,
            AACDEC_INTR = 4,
            AACDEC_CLRHIST = 8
        }

        /// <summary>
        /// Every import binds to libfdk-aac-2.dll, which must be loadable at run time.
        /// </summary>
        [DllImport(@"libfdk-aac-2.dll")]
        private static extern IntPtr aacDecoder_Open(Common.TRANSPORT_TYPE transportType, uint numTransportLayers);

        [DllImport(@"libfdk-aac-2.dll")]
        private static extern Error aacDecoder_AncDataInit(IntPtr hDecoder, IntPtr buffer, int size);

        [DllImport(@"libfdk-aac-2.dll")]
        private static extern Error aacDecoder_AncDataGet(IntPtr hDecoder, int index, ref IntPtr bufferPointer, ref int size);

        [DllImport(@"libfdk-aac-2.dll")]
        private static extern void aacDecoder_Close(IntPtr hDecoder);

        /// <summary>
        /// The input goes in as a pointer to a buffer pointer plus its size; bytesleftOver comes
        /// back as the number of bytes the decoder did not take in.
        /// </summary>
        [DllImport(@"libfdk-aac-2.dll")]
        private static extern Error aacDecoder_Fill(IntPtr hDecoder, ref IntPtr inputbuffer, ref int inputBufferSize, ref int bytesleftOver);

        [DllImport(@"libfdk-aac-2.dll")]
        private static extern Error aacDecoder_DecodeFrame(IntPtr hDecoder, IntPtr outputBuffer, int outBufferSize, int Flags);

        [DllImport(@"libfdk-aac-2.dll")]
        private static extern IntPtr aacDecoder_GetStreamInfo(IntPtr hDecoder);

        [DllImport(@"libfdk-aac-2.dll")]
        private static extern Error aacDecoder_SetParam(IntPtr hDecoder, AACDEC_PARAM param, uint value);

        [DllImport(@"libfdk-aac-2.dll")]
        private static extern Error aacDecoder_GetParam(IntPtr hDecoder, AACDEC_PARAM param);

        [DllImport(@"libfdk-aac-2.dll")]
        private static extern Error aacEncInfo(IntPtr hEncoder, ref CStreamInfo.CStreamInfoStruct pInfo);

        /// <summary>
        /// True at construction and after Reinitialise; while true, the next decode uses the
        /// maximum frame buffer and reloads the stream info.
        /// </summary>
        bool requiresInitialisation = true;

        /// <summary>
        /// Ancillary bytes wait here (32 KiB) until the DataAvailable event drains them; decoded
        /// PCM waits in audioData (2 MiB) until ReadAudioData takes it.
        /// </summary>
        CircularBuffer ancillaryData = new CircularBuffer(32768);
        CircularBuffer audioData = new CircularBuffer(1024 * 1024 * 2);

        public fdkAacDecoder()
        {

            // Opened for ADTS transport with one transport layer, so input must be ADTS framed.
            handle = aacDecoder_Open(Common.TRANSPORT_TYPE.TT_MP4_ADTS, 1);

            // Set up the buffer for holding the ancillary data
            ancillaryDataBuffer = Marshal.AllocHGlobal(AncillaryBufferSize);
            // On failure the handle is closed and the buffer freed before the error name is
            // thrown.
            var retVal = aacDecoder_AncDataInit(handle, ancillaryDataBuffer, AncillaryBufferSize);
            if (retVal != Error.AAC_DEC_OK)
            {
                Dispose();
                throw new Exception(retVal.ToString());
            }
        }

        /// <summary>
        /// Reads ancillary data from the ancillary data buffer
        /// </summary>
        /// <param name="buffer">The buffer to copy the ancillary data into</param>
        /// <param name="offset">The offset in the buffer to start copying into</param>
        /// <param name="length">The length to read and copy from the ancillary buffer</param>
        public int ReadAncillaryData(byte[] buffer, int offset, int length)
        {
            // Returns how many bytes were copied, which can be fewer than length.
            return ancillaryData.Read(buffer, offset, length);
        }

        /// <summary>
        /// Reads audio data from the decoded audio buffer
        /// </summary>
        /// <param name="buffer">The buffer to copy the audio data into</param>
        /// <param name="offset">The offset in the buffer to start copying into</param>
        /// <param name="length">The length to read and copy from the audio buffer</param>
        public int ReadAudioData(byte[] buffer, int offset, int length)
        {
            return audioData.Read(buffer, offset, length);
        }

        /// <summary>
        /// Requests reinitalisation of the decoder - this should be called on a configuration change
        /// </summary>
        public void Reinitialise()
        {
            // Takes effect on the next Decode: its first frame goes through the maximum-size path
            // and the stream info is read again.
            requiresInitialisation = true;
        }

        /// <summary>
        /// Copies count bytes into a temporary unmanaged block, hands them to aacDecoder_Fill and
        /// frees the block straight after. Returns the bytes the decoder left unconsumed, 0 when it
        /// took them all; any code other than OK throws.
        /// </summary>
        private int fill(byte[] data, int offset, int count)
        {
            int bytes_valid = count;
            var inBuffer = Marshal.AllocHGlobal(count);
            Marshal.Copy(data, offset, inBuffer, count);
            var retVal = aacDecoder_Fill(handle, ref inBuffer, ref count, ref bytes_valid);
            Marshal.FreeHGlobal(inBuffer);
            if (retVal != Error.AAC_DEC_OK)
                throw new Exception(retVal.ToString());
            return bytes_valid;
        }

        private Error decode_frame(Int16[] decodedBuffer, int bufferLength, DEC_FLAGS flags)
        {
            // Two bytes per 16-bit sample. All bufferLength samples are copied back whatever the
            // result, and the code is returned for the caller to judge.
            var outBuffer = Marshal.AllocHGlobal(2 * bufferLength);
            Error retVal = aacDecoder_DecodeFrame(handle, outBuffer, bufferLength, (int)flags);
            Marshal.Copy(outBuffer, decodedBuffer, 0, bufferLength);
            Marshal.FreeHGlobal(outBuffer);
            return retVal;
        }

        /// <summary>
        /// Decodes data in a buffer
        /// </summary>
        /// <param name="data">The buffer containing the data to decode</param>
        /// <param name="offset">The offset in the buffer to start decoding from</param>
        /// <param name="length">The length of the data to decode from the buffer</param>
        public void Decode(byte[] data, int offset, int length)
        {
            // Moves the input to the start of the array so the fill offsets below count from 0;
            // this overwrites the caller's array.
            if (offset > 0)
                Buffer.BlockCopy(data, offset, data, 0, length);

            // With length 3000, if the decoder takes 2000 bytes, bytes_valid is 1000 and the next
            // fill starts at index 3000 - 1000 = 2000.
            var bytes_valid = fill(data, 0, length);
            while (bytes_valid > 0)
            {
                int left = bytes_valid;
                bytes_valid = fill(data, length - bytes_valid, bytes_valid);
                if (bytes_valid == left)
                    break; // the decoder's input buffer is full: decode it, then fill the rest
            }

            Int16[] decodedFrame = new Int16[0];

            // Once the stream info is known, the buffer holds exactly one frame: stereo with 1024
            // samples per channel gives 2048 samples.
            if (!requiresInitialisation)
                decodedFrame = new Int16[DecodedFrameLength(MaxDecodedFrameSize)];

            Error retVal = Error.AAC_DEC_OK;
            int audioReceived = 0;
            // Frames are decoded until a code outside OK and the decode-error range comes back,
            // such as AAC_DEC_NOT_ENOUGH_BITS; frames that return decode-range errors still have
            // their samples written.
            while (IsOutputValid(retVal))
            {
                // Decode a frame to a temporary buffer and ensure the buffer is 
                // the right size for the current stream.

                if (requiresInitialisation)
                {
                    // The first frame is decoded into a maximum-size buffer because its real size
                    // is not known until the stream info is read.
                    decodedFrame = new Int16[MaxDecodedFrameSize];
                    retVal = decode_frame(decodedFrame, decodedFrame.Length, 0);
                    if (!IsOutputValid(retVal))
                        break; // no whole frame yet: initialise on the next one
                    // Stream info is read only after a decode with usable output.
                    streamInfohandle = aacDecoder_GetStreamInfo(handle);
                    CStreamInfoObj = new CStreamInfo(streamInfohandle);
                    requiresInitialisation = false;

                    // Only the frame's real length is written, e.g. 2048 of the 16384 samples for
                    // stereo 1024-sample frames; the buffer is then cut to that length for later
                    // frames.
                    int frameSamples = DecodedFrameLength(decodedFrame.Length);
                    byte[] temp = new byte[frameSamples * 2];

                    // BlockCopy counts bytes, so temp.Length, two per sample, is the byte count.
                    Buffer.BlockCopy(decodedFrame, 0, temp, 0, temp.Length);
                    audioReceived += temp.Length;
                    audioData.Write(temp, 0, temp.Length);

                    decodedFrame = new Int16[frameSamples];
                }
                else
                {
                    retVal = decode_frame(decodedFrame, decodedFrame.Length, 0);
                    if (IsOutputValid(retVal))
                    {
                        // Get a buffer containing the current decoder frame
                        byte[] temp = new byte[decodedFrame.Length * 2];
                        Buffer.BlockCopy(decodedFrame, 0, temp, 0, temp.Length);
                        audioReceived += temp.Length;

                        // Write the decoded frame to the audio data buffer
                        audioData.Write(temp, 0, temp.Length);
                    }
                }
            }

            // Query the ancillary data from the decoder for this frame.
            retVal = Error.AAC_DEC_OK;
            IntPtr ancBuffer = Marshal.AllocHGlobal(IntPtr.Size);
            IntPtr ancData = ancBuffer; // aacDecoder_AncDataGet points it into the decoder's own buffer
            int sizeRead = 0;
            // Up to eight ancillary elements are queried by index; elements of size 0 are skipped.
            for (int a = 0; a < 8; a++)
            {
                int thisSize = 0;
                retVal = aacDecoder_AncDataGet(handle, a, ref ancData, ref thisSize);
                // The sizes are totalled so the event is raised only when this call yielded some
                // ancillary data.
                sizeRead += thisSize;
                if (thisSize > 0)
                {
                    byte[] temp = new byte[thisSize];
                    // Copy the data into a byte array

                    Marshal.Copy(ancData, temp, 0, thisSize);

                    // Write the bytes to the ancillary buffer

                    ancillaryData.Write(temp, 0, thisSize);
                }
            }
            Marshal.FreeHGlobal(ancBuffer);

            if (sizeRead > 0)
            {
                // The whole ancillary buffer, including anything left from earlier calls, is
                // drained into a new array, so handlers may keep it.
                byte[] temp = new byte[ancillaryData.Count];

                ancillaryData.Read(temp, 0, ancillaryData.Count);

                DataAvailable?.Invoke(this, new DataAvailableEventArgs(temp, temp.Length));
            }

            // Bytes the fill step could not pass in are decoded by a recursive call, which first
            // moves them to the front of data; each call handles the next portion until the
            // decoder has taken all the input.
            if (bytes_valid > 0)
                Decode(data, length - bytes_valid, bytes_valid);
        }

        /// <summary>
        /// The handle is closed before its registered ancillary buffer is freed.
        /// </summary>
        public void Dispose()
        {
            aacDecoder_Close(handle);
            Marshal.FreeHGlobal(ancillaryDataBuffer);
        }

        /// <summary>
        /// Bytes of decoded PCM waiting in audioData.
        /// </summary>
        public int Count => audioData.Count;

        /// <summary>
        /// Managed copy of the decoder's stream info: CStreamInfoStruct mirrors the native layout
        /// for marshalling, and its two pointer fields are expanded into arrays.
        /// </summary>
        public class CStreamInfo
        {
            public int sampleRate;
            public int frameSize;
            public int numChannels;
            public Common.AUDIO_CHANNEL_TYPE[] pChannelType;
            public byte[] pChannelIndices;
            public int aacSampleRate;
            public int profile;
            public Common.AUDIO_OBJECT_TYPE aot;
            public int channelConfig;
            public int bitRate;
            public int aacSamplesPerFrame;
            public int aacNumChannels;
            public Common.AUDIO_OBJECT_TYPE extAot;
            public int extSamplingRate;
            public uint outputDelay;
            public uint flags;
            public byte epConfig;
            public int numLostAccessUnits;
            public long numTotalBytes;
            public long numBadBytes;
            public long numTotalAccessUnits;
            public long numBadAccessUnits;
            public byte drcProgRefLev;
            public byte drcPresMode;
            public int outputLoudness;
            /// <summary>
            /// Field order and types must match the native structure, since PtrToStructure reads it
            /// by layout.
            /// </summary>
            public struct CStreamInfoStruct
            {
                public int sampleRate;
                public int frameSize;
                public int numChannels;
                public IntPtr pChannelType;
                public IntPtr pChannelIndices;
                public int aacSampleRate;
                public int profile;
                public Common.AUDIO_OBJECT_TYPE aot;
                public int channelConfig;
                public int bitRate;
                public int aacSamplesPerFrame;
                public int aacNumChannels;
                public Common.AUDIO_OBJECT_TYPE extAot;
                public int extSamplingRate;
                public uint outputDelay;
                public uint flags;
                public byte epConfig;
                public int numLostAccessUnits;
                public long numTotalBytes;
                public long numBadBytes;
                public long numTotalAccessUnits;
                public long numBadAccessUnits;
                public byte drcProgRefLev;
                public byte drcPresMode;
                public int outputLoudness;
            }

            public CStreamInfo(IntPtr ptr)
            {
                CStreamInfoStruct infoStruct = Marshal.PtrToStructure<CStreamInfoStruct>(ptr);
                UpdateFromStruct(infoStruct);
            }

            /// <summary>
            /// Copies each non-pointer field by name through reflection, so every such struct field
            /// needs a public field of the same name and type in CStreamInfo; a missing name makes
            /// GetField return null and the copy throw.
            /// </summary>
            private void UpdateFromStruct(CStreamInfoStruct infoStruct)
            {
                FieldInfo[] fi = typeof(CStreamInfoStruct).GetFields();
                foreach (var item in fi)
                {
                    if (item.FieldType != typeof(IntPtr))
                    {
                        typeof(CStreamInfo).GetField(item.Name).SetValue(this, item.GetValue(infoStruct));
                    }
                }
                // Runs after the loop because numChannels is set there. Channel types arrive as
                // ints and are cast to the enum.
                pChannelIndices = new byte[numChannels];
                int[] convert = new int[infoStruct.numChannels];
                // Both arrays take numChannels entries from the native pointers.
                Marshal.Copy(infoStruct.pChannelType, convert, 0, infoStruct.numChannels);
                pChannelType = Array.ConvertAll(convert, value => (Common.AUDIO_CHANNEL_TYPE)value);
                Marshal.Copy(infoStruct.pChannelIndices, pChannelIndices, 0, infoStruct.numChannels);
            }
        }

        /// <summary>
        /// Multiplies channels by frame size in long, then clamps the result to 0..maxLength: 2 x
        /// 1024 = 2048 passes through, while 8 x 4096 = 32768 becomes 16384.
        /// </summary>
        private int DecodedFrameLength(int maxLength)
        {
            long samples = (long)CStreamInfoObj.numChannels * CStreamInfoObj.frameSize;
            return (int)Math.Max(0L, Math.Min(samples, maxLength));
        }

        private bool IsDecodeError(Error error)
        {
            return (error >= Error.aac_dec_decode_error_start && error <= Error.aac_dec_decode_error_end);
        }

        /// <summary>
        /// OK or any decode-range error counts as usable output; sync, init and ancillary errors
        /// end the decode loop.
        /// </summary>
        private bool IsOutputValid(Error error)
        {
            return error == Error.AAC_DEC_OK || IsDecodeError(error);
        }
    }
}
