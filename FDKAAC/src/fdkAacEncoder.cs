/*
 * Drives the native fdk-aac encoder through P/Invoke. The constructor opens a handle and sets the
 * afterburner, transport format and metadata mode. The property setters push the audio object
 * type, channel mode, sample rate and bit rate, and flag that priming is needed. Prime makes the
 * library apply its parameters and reads back the frame and buffer limits. Encode uses those
 * limits to size its output and to ration queued ancillary data, copying PCM into unmanaged memory
 * through BufferDescription, calling aacEncEncode, copying the results back and freeing the
 * memory.
 */
using System;
using System.Runtime.InteropServices;

namespace FDKAAC
{
    public class fdkAacEncoder : IDisposable
    {
        /// <summary>
        /// Each import binds to libfdk-aac-2, and its parameter and return types must match the
        /// native signatures, because values are passed by position and layout, not by name.
        /// </summary>
        [DllImport("libfdk-aac-2", CharSet = CharSet.Unicode, ExactSpelling = false)]
        private static extern Error aacEncOpen(ref IntPtr hEncoder, Modules Modules, uint Channels);

        [DllImport("libfdk-aac-2", CharSet = CharSet.Unicode, ExactSpelling = false)]
        private static extern Error aacEncClose(ref IntPtr hEncoder);

        /// <summary>
        /// Full encode call: the native side reads the input description and input arguments
        /// through these references and fills the output arguments.
        /// </summary>
        [DllImport("libfdk-aac-2", CharSet = CharSet.Unicode, ExactSpelling = false)]
        private static extern Error aacEncEncode(IntPtr hEncoder,
            [In, Out]ref BufferDescription.BufferDescriptionStruct inBufferDescription,
            [In, Out]ref BufferDescription.BufferDescriptionStruct outBufferDescription,
            [In, Out]ref EncInArgs inArgs, [In, Out]ref EncOutArgs outArgs);

        /// <summary>
        /// This overload is called only with null in every argument, from Prime and from the
        /// ancillary sizing in Encode, so that the library applies pending parameters without
        /// encoding audio.
        /// </summary>
        [DllImport("libfdk-aac-2", CharSet = CharSet.Unicode, ExactSpelling = false)]
        private static extern Error aacEncEncode(IntPtr hEncoder,
            IntPtr inBufferDescription,
            IntPtr outBufferDescription,
            IntPtr inArgs, IntPtr outArgs);

        [DllImport("libfdk-aac-2", CharSet = CharSet.Unicode, ExactSpelling = false)]
        private static extern Error aacEncoder_SetParam(IntPtr hEncoder, AACENC_PARAM param, uint value);

        [DllImport("libfdk-aac-2", CharSet = CharSet.Unicode, ExactSpelling = false)]
        private static extern uint aacEncoder_GetParam(IntPtr hEncoder, AACENC_PARAM param);

        [DllImport("libfdk-aac-2", CharSet = CharSet.Unicode, ExactSpelling = false)]
        private static extern Error aacEncInfo(IntPtr hEncoder, ref InfoStruct pInfo);

        public event EventHandler<DataAvailableEventArgs> DataAvailable;

        /// <summary>
        /// Return codes of the native calls, marshalled as plain ints, so each number must equal
        /// the library's own code; the name from ToString becomes the message of each thrown
        /// Exception.
        /// </summary>
        private enum Error
        {
            AACENC_OK = 0x0000,
            AACENC_INVALID_HANDLE = 0x0020,
            AACENC_MEMORY_ERROR = 0x0021,
            AACENC_UNSUPPORTED_PARAMETER = 0x0022,
            AACENC_INVALID_CONFIG = 0x0023,
            AACENC_INIT_ERROR = 0x0040,
            AACENC_INIT_AAC_ERROR = 0x0041,
            AACENC_INIT_SBR_ERROR = 0x0042,
            AACENC_INIT_TP_ERROR = 0x0043,
            AACENC_INIT_META_ERROR = 0x0044,
            AACENC_INIT_MPS_ERROR = 0x0045,
            AACENC_ENCODE_ERROR = 0x0060,
            AACENC_ENCODE_EOF = 0x0080,
        };

        /// <summary>
        /// Filled by aacEncInfo, so field order and sizes must match the native info struct;
        /// confBuf is an inline 64-byte array, not a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct InfoStruct
        {
            public uint maxOutBufBytes;
            public uint maxAncBytes;
            public uint inBufFillLevel;
            public int inputChannels;
            public int frameLength;
            public uint nDelay;
            public uint nDelayCore;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] confBuf;
            public uint confSize;
        };

        /// <summary>
        /// Passed as the module mask to aacEncOpen; flag values can be combined with |.
        /// </summary>
        public enum Modules : uint
        {
            All = 0x0000,
            SBR = 0x0002,
            PS = 0x0004,
            MPS = 0x0008,
            Metadata = 0x0010
        }

        /// <summary>
        /// Keys for aacEncoder_SetParam and aacEncoder_GetParam; the numbers are the library's own
        /// parameter identifiers.
        /// </summary>
        private enum AACENC_PARAM
        {
            AACENC_AOT = 0x0100,
            AACENC_BITRATE = 0x0101,
            AACENC_BITRATEMODE = 0x0102,
            AACENC_SAMPLERATE = 0x0103,
            AACENC_SBR_MODE = 0x0104,
            AACENC_GRANULE_LENGTH = 0x0105,
            AACENC_CHANNELMODE = 0x0106,
            AACENC_CHANNELORDER = 0x0107,
            AACENC_SBR_RATIO = 0x0108,
            AACENC_AFTERBURNER = 0x0200,
            AACENC_BANDWIDTH = 0x0203,
            AACENC_PEAK_BITRATE = 0x0207,
            AACENC_TRANSMUX = 0x0300,
            AACENC_HEADER_PERIOD = 0x0301,
            AACENC_SIGNALING_MODE = 0x0302,
            AACENC_TPSUBFRAMES = 0x0303,
            AACENC_AUDIOMUXVER = 0x0304,
            AACENC_PROTECTION = 0x0306,
            AACENC_ANCILLARY_BITRATE = 0x0500,
            AACENC_METADATA_MODE = 0x0600,
            AACENC_CONTROL_STATE = 0xFF00,
            AACENC_NONE = 0xFFFF,
        }

        /// <summary>
        /// Implicit numbering gives 0 through 4, so reordering the members changes what the library
        /// sees; a zero-filled array reads as IN_AUDIO_DATA.
        /// </summary>
        private enum AACENC_BufferIdentifier
        {
            IN_AUDIO_DATA = 0,
            IN_ANCILLRY_DATA,
            IN_METADATA_SETUP,
            OUT_BITSTREAM_DATA,
            OUT_AU_SIZES
        };

        /// <summary>
        /// Mirrors managed buffers into unmanaged memory for the native descriptor. Callers fill
        /// the public arrays, call GetBufferDescription before encoding and
        /// UpdateFromBufferDescription after it, then call Dispose to free every block.
        /// </summary>
        private class BufferDescription : IDisposable
        {
            private IntPtr[] bufferHandles;

            /// <summary>
            /// This many ints are copied from each of BufferIdentifiers, BufferSizes and
            /// BufferElements, so those arrays need at least this length.
            /// </summary>
            public int BufferCount;
            public byte[][] Buffers;
            public AACENC_BufferIdentifier[] BufferIdentifiers;
            public int[] BufferSizes;
            /// <summary>
            /// Bytes per element of each buffer: 2 for 16-bit PCM, 1 for byte streams.
            /// </summary>
            public int[] BufferElements;

            private IntPtr bufferHandlesHandle;
            private IntPtr identifiersHandle;
            private IntPtr bufferSizesHandle;
            private IntPtr bufferElementsHandle;

            /// <summary>
            /// Native descriptor layout: a count followed by pointers to the buffer table and the
            /// three parallel int arrays.
            /// </summary>
            public struct BufferDescriptionStruct
            {
                [MarshalAs(UnmanagedType.I4)]
                public int BufferCount;
                public IntPtr Buffers;
                public IntPtr BufferIdentifiers;
                public IntPtr BufferSizes;
                public IntPtr BufferElements;
            }

            public BufferDescriptionStruct GetBufferDescription()
            {
                // Memory is allocated and filled only on the first call; later calls return the
                // same pointers, so edits to the managed arrays after that point are not copied
                // out.
                if (bufferHandlesHandle == IntPtr.Zero)
                {
                    // Ensure marshalling has occurred

                    // The bufferHandles IntPtr array
                    bufferHandlesHandle = Marshal.AllocHGlobal(IntPtr.Size * Buffers.Length);
                    bufferHandles = new IntPtr[Buffers.Length];
                    for (int x = 0; x < Buffers.Length;x++)
                    {
                        // Marshal the Buffer out
                        bufferHandles[x] = Marshal.AllocHGlobal(Buffers[x].Length);
                        Marshal.Copy(Buffers[x], 0, bufferHandles[x], Buffers[x].Length);
                    }
                    // The pointer table is written after every buffer block exists, so it holds
                    // their final addresses.
                    Marshal.Copy(bufferHandles, 0, bufferHandlesHandle, bufferHandles.Length);

                    // The buffer identifiers int array
                    identifiersHandle = Marshal.AllocHGlobal(4 * BufferCount);
                    // Enums are converted to int because Marshal.Copy has no enum-array overload;
                    // each entry takes 4 bytes, matching the 4 * BufferCount allocation.
                    Marshal.Copy(Array.ConvertAll(BufferIdentifiers, value=>(int)value), 0, identifiersHandle, BufferCount);
                    
                    // The buffer sizes int array
                    bufferSizesHandle = Marshal.AllocHGlobal(4 * BufferCount);
                    Marshal.Copy(BufferSizes, 0, bufferSizesHandle, BufferCount);

                    // The buffer elements int array
                    bufferElementsHandle = Marshal.AllocHGlobal(4 * BufferCount);
                    Marshal.Copy(BufferElements, 0, bufferElementsHandle, BufferCount);
                }

                // Return the struct
                return new BufferDescriptionStruct
                {
                    BufferCount = BufferCount,
                    BufferIdentifiers = identifiersHandle,
                    BufferSizes = bufferSizesHandle,
                    BufferElements = bufferElementsHandle,
                    Buffers = bufferHandlesHandle
                };
            }

            /// <summary>
            /// Copies the library's results back after encoding: element sizes and identifiers
            /// return to the managed arrays, and each buffer block is read into its managed array
            /// using BufferSizes[x] as the byte count. For the output buffer that is the full
            /// maxOutputBuffBytes, of which only the first OutBytes are encoded data.
            /// </summary>
            public void UpdateFromBufferDescription()
            {                
                Marshal.Copy(bufferElementsHandle,BufferElements,0,BufferCount);
                int[] values = new int[BufferCount];
                Marshal.Copy(identifiersHandle, values, 0, BufferCount);
                BufferIdentifiers = Array.ConvertAll(values, value => (AACENC_BufferIdentifier)value);
                Marshal.Copy(BufferSizes, 0, bufferSizesHandle, BufferSizes.Length);                
                for (int x = 0; x < Buffers.Length; x++)
                {
                    // Marshal the Buffer back in
                    Marshal.Copy(bufferHandles[x], Buffers[x], 0, BufferSizes[x]);
                }
            }

            /// <summary>
            /// Frees every unmanaged block made by GetBufferDescription; the managed arrays stay
            /// usable afterwards.
            /// </summary>
            public void Dispose()
            {
                foreach (IntPtr buffer in bufferHandles)
                {
                    Marshal.FreeHGlobal(buffer);
                }
                Marshal.FreeHGlobal(bufferHandlesHandle);
                Marshal.FreeHGlobal(identifiersHandle);
                Marshal.FreeHGlobal(bufferSizesHandle);
                Marshal.FreeHGlobal(bufferElementsHandle);

            }            
        }

        /// <summary>
        /// Native encoder instance: set by aacEncOpen in the constructor, passed to every later
        /// native call, and closed by Dispose.
        /// </summary>
        private IntPtr handle = new IntPtr();

        /// <summary>
        /// Both are set by Prime from aacEncInfo. A per-frame ancillary limit of 0 stops Encode
        /// from attaching ancillary data, and maxOutputBuffBytes sizes each output buffer.
        /// </summary>
        private uint maxAncillaryBytesPerFrame;
        private uint maxOutputBuffBytes;

        private AACModes _mode;
        private int _channels;
        private int _sampleRate;
        private int _bitrate;

        /// <summary>
        /// InSamples counts 16-bit samples over all channels; AncillaryBytes is the length of the
        /// ancillary buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct EncInArgs
        {
            [MarshalAs(UnmanagedType.I4)]
            public int InSamples;

            [MarshalAs(UnmanagedType.I4)]
            public int AncillaryBytes;
        }

        /// <summary>
        /// Encode reads OutBytes as the encoded length and InSamples as the number of samples the
        /// library consumed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct EncOutArgs
        {
            [MarshalAs(UnmanagedType.I4)]
            public int OutBytes;
            public int InSamples;
            public int AncillaryBytes;
            public int BitReservoir;
        }

        public InfoStruct Info { get; private set; }

        /// <summary>
        /// Bytes of interleaved 16-bit PCM per encoder frame, or -1 until Prime has run.
        /// </summary>
        public int FrameSize { get; private set; } = -1;

        /// <summary>
        /// Set by the setters whenever a library parameter changes; while it is true, Encode calls
        /// Prime before encoding.
        /// </summary>
        private bool requiresPriming = true;

        /// <summary>
        /// Holds ancillary bytes queued by WriteAncillaryData until Encode drains them, with room
        /// for 1024 * 1024 bytes.
        /// </summary>
        private NAudio.Utils.CircularBuffer ancillaryData = new NAudio.Utils.CircularBuffer(1024 * 1024);

        /// <summary>
        /// Opens the encoder and throws with the error name if any setup step fails. Both channel
        /// counts are packed into one value: aacChannels 2 and sbrChannels 1 give 2 | (1 &lt;&lt;
        /// 8) = 258.
        /// </summary>
        public fdkAacEncoder(Modules modules = Modules.All, int aacChannels = 0, int sbrChannels = 0)
        {
            handle = new IntPtr();
            var result = aacEncOpen(ref handle, modules, (uint)(aacChannels | (sbrChannels << 8)));
            if (result != Error.AACENC_OK)
            {
                throw new Exception(result.ToString());
            }

            result = aacEncoder_SetParam(handle, AACENC_PARAM.AACENC_AFTERBURNER, 0x01);
            if (result != Error.AACENC_OK)
            {
                throw new Exception(result.ToString());
            }

            // Field initializers run before the constructor body, so _transportMux is already ADTS
            // here.
            result = aacEncoder_SetParam(handle, AACENC_PARAM.AACENC_TRANSMUX, (uint)_transportMux);
            if (result != Error.AACENC_OK)
            {
                throw new Exception(result.ToString());
            }

            result = aacEncoder_SetParam(handle, AACENC_PARAM.AACENC_METADATA_MODE, 0x00);
            if (result != Error.AACENC_OK)
            {
                throw new Exception(result.ToString());
            }
        }

        /// <summary>
        /// Queued bytes are not tied to a particular frame; later Encode calls take them in order,
        /// up to the per-frame limit.
        /// </summary>
        public void WriteAncillaryData(byte[] buffer, int offset, int length)
        {
            ancillaryData.Write(buffer, offset, length);
        }
                      
        /// <summary>
        /// Makes the library apply the parameters set so far, then caches its limits. Example:
        /// frameLength 1024 with 2 input channels gives FrameSize = 1024 * 2 * 2 = 4096 bytes.
        /// </summary>
        public void Prime()
        {
            aacEncEncode(handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            InfoStruct info = new InfoStruct();
            aacEncInfo(handle, ref info);
            Info = info;

            maxAncillaryBytesPerFrame = Info.maxAncBytes;
            maxOutputBuffBytes = Info.maxOutBufBytes;
            FrameSize = Info.frameLength * Info.inputChannels * 2;
        }

        /// <summary>
        /// Encodes one block of interleaved 16-bit PCM and returns a buffer of maxOutputBuffBytes,
        /// of which only the first encodedBytes are valid. samplesConsumed is the library's own
        /// count of the samples it took. A failing native encode frees the unmanaged memory and
        /// then throws.
        /// </summary>
        public byte[] Encode(byte[] data, int offset, int length, ref int encodedBytes, ref int samplesConsumed)
        {
            if (requiresPriming)
            {
                Prime();
            }
            // The slice is copied so that BufferDescription can marshal a whole array starting at
            // index 0.
            byte[] inSampleBuffer = new byte[length];
            System.Buffer.BlockCopy(data, offset, inSampleBuffer, 0, length);

            // Samples over all channels: 4096 bytes of 16-bit PCM give 2048.
            EncInArgs inArgs = new EncInArgs
            {
                InSamples = length / 2,
                AncillaryBytes = 0
            };

            BufferDescription inBufferDescription;
            // Ancillary data is attached only when the library allows some per frame and bytes are
            // queued.
            if ((maxAncillaryBytesPerFrame > 0) && (ancillaryData.Count > 0))
            {
                // Refreshes the encoder info so that inBufFillLevel includes samples already held
                // inside the encoder.
                aacEncEncode(handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                InfoStruct info = new InfoStruct();
                aacEncInfo(handle, ref info);
                // Counts the frames this call can complete. Example: 4096 stereo bytes give 4096 /
                // (2 * 2) = 1024; adding a fill level of 512 gives 1536, and dividing by
                // frameLength 1024 gives 1 frame, so at most maxAncillaryBytesPerFrame bytes are
                // taken. With 0 frames, nothing is read from the queue.
                var frames = ((length / (info.inputChannels * 2)) + (int)info.inBufFillLevel) / info.frameLength;
                var ancillarySize = Math.Min(ancillaryData.Count, (int)maxAncillaryBytesPerFrame * frames);

                var ancillaryBuffer = new byte[ancillarySize];
                ancillaryData.Read(ancillaryBuffer, 0, ancillarySize);
                inArgs.AncillaryBytes = ancillarySize;
                inBufferDescription = new BufferDescription
                {
                    BufferCount = 2,
                    Buffers = new byte[][] { inSampleBuffer, ancillaryBuffer },

                    BufferSizes = new int[] { length, ancillarySize },
                    BufferElements = new int[] { 2, 1 },

                    BufferIdentifiers = new AACENC_BufferIdentifier[]
                    {
                        AACENC_BufferIdentifier.IN_AUDIO_DATA,
                        AACENC_BufferIdentifier.IN_ANCILLRY_DATA
                    }
                };
            }
            else
            {
                // Only audio is sent; the one-element identifier array defaults to 0, which is
                // IN_AUDIO_DATA.
                inBufferDescription = new BufferDescription
                {
                    BufferCount = 1,
                    Buffers = new byte[][] { inSampleBuffer },

                    BufferSizes = new int[] { length },
                    BufferElements = new int[] { 2 },

                    BufferIdentifiers = new AACENC_BufferIdentifier[1]

                };
            }

            var inDescription = inBufferDescription.GetBufferDescription();

            var outArgs = new EncOutArgs();

            // Sized to the maximum that aacEncInfo reported at the last Prime.
            var outSampleBuffer = new byte[(int)maxOutputBuffBytes];
            var outBufferDescription = new BufferDescription
            {
                BufferCount = 1,
                Buffers = new byte[][] { outSampleBuffer },

                BufferSizes = new int[] { (int)maxOutputBuffBytes },
                BufferElements = new int[] { 1 },

                BufferIdentifiers = new AACENC_BufferIdentifier[]
                    {
                        AACENC_BufferIdentifier.OUT_BITSTREAM_DATA
                    }
            };
            var outDescription = outBufferDescription.GetBufferDescription();


            // Both descriptions must be built before this call, because their structs hold the
            // unmanaged pointers the library reads from and writes to.
            Error result = aacEncEncode(handle, ref inDescription, ref outDescription, ref inArgs, ref outArgs);
            if (result != Error.AACENC_OK)
            {
                inBufferDescription.Dispose();
                outBufferDescription.Dispose();
                throw new Exception(result.ToString());
            }
            // This copy brings the encoded bytes from unmanaged memory into outSampleBuffer;
            // without it the returned array would stay all zeros.
            inBufferDescription.UpdateFromBufferDescription();
            outBufferDescription.UpdateFromBufferDescription();

            encodedBytes = outArgs.OutBytes;
            samplesConsumed = outArgs.InSamples;
            // The unmanaged blocks are freed on both the success and error paths; the returned
            // array is managed and is not affected.
            inBufferDescription.Dispose();
            outBufferDescription.Dispose();
            
            return outSampleBuffer;
        }

        /// <summary>
        /// Closes the native handle through aacEncClose and throws with the error name if the
        /// library reports a failure.
        /// </summary>
        public void Dispose()
        {
            Error result = aacEncClose(ref handle);
            if (result != Error.AACENC_OK)
            {
                throw new Exception(result.ToString());
            }
        }

        /// <summary>
        /// Maps the mode through Common.AACAOTMap to the audio object type. Setting the current
        /// value does nothing. A rejected value throws and leaves _mode unchanged, and a change
        /// flags priming so the next Encode refreshes the frame and buffer limits.
        /// </summary>
        public AACModes Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                if (_mode != value)
                {                    
                    var result = aacEncoder_SetParam(handle, AACENC_PARAM.AACENC_AOT, 
                        (uint)Common.AACAOTMap[value]
                        );
                    if (result != Error.AACENC_OK)
                    {
                        throw new Exception(result.ToString());
                    }
                    _mode = value;
                    requiresPriming = true;
                }                
            }
        }

        /// <summary>
        /// ADTS is the format the constructor sends to the library.
        /// </summary>
        private TransportMux _transportMux = TransportMux.ADTS;

        /// <summary>
        /// Unlike the other setters, this one stores the field before the native call and does not
        /// flag priming; switching to RAW also sets the signaling mode parameter to 1.
        /// </summary>
        public TransportMux TransportMux
        {
            get
            {
                return _transportMux;
            }
            set
            {
                if (_transportMux != value)
                {
                    _transportMux = value;
                    aacEncoder_SetParam(handle, AACENC_PARAM.AACENC_TRANSMUX, (uint)_transportMux);
                    if (_transportMux == TransportMux.RAW)
                    {
                        aacEncoder_SetParam(handle, AACENC_PARAM.AACENC_SIGNALING_MODE, 0x01);
                    }
                }
            }
        }

        /// <summary>
        /// The value is sent as the library's channel mode; a change flags priming, because
        /// FrameSize depends on the channel count.
        /// </summary>
        public int Channels
        {
            get
            {
                return _channels;
            }
            set
            {
                if (_channels != value)
                {
                    var result = aacEncoder_SetParam(handle, AACENC_PARAM.AACENC_CHANNELMODE, (uint)value);
                    if (result != Error.AACENC_OK)
                    {
                        throw new Exception(result.ToString());
                    }
                    _channels = value;
                    requiresPriming = true;
                }
            }
        }

        /// <summary>
        /// Skipped when the value is unchanged; the field is stored only after the library accepts
        /// the value, and a change flags priming.
        /// </summary>
        public int SampleRate
        {
            get
            {
                return _sampleRate;
            }
            set
            {
                if (_sampleRate != value)
                {
                    var result = aacEncoder_SetParam(handle, AACENC_PARAM.AACENC_SAMPLERATE, (uint)value);
                    if (result != Error.AACENC_OK)
                    {
                        throw new Exception(result.ToString());
                    }
                    _sampleRate = value;
                    requiresPriming = true;
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as SampleRate: no call when unchanged, stored only on success,
        /// and priming flagged on change.
        /// </summary>
        public int BitRate
        {
            get
            {
                return _bitrate;
            }
            set
            {
                if (_bitrate != value)
                {
                    var result = aacEncoder_SetParam(handle, AACENC_PARAM.AACENC_BITRATE, (uint)value);
                    if (result != Error.AACENC_OK)
                    {
                        throw new Exception(result.ToString());
                    }
                    _bitrate = value;
                    requiresPriming = true;
                }
            }
        }

    }
}
