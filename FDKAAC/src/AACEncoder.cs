/*
 * Encodes 16-bit PCM from an NAudio wave provider to AAC through a wrapped native encoder, either
 * on demand or on a 20 ms timer. Init checks the source format, sets channels and sample rate,
 * primes the encoder and sizes the shared input and output buffers; Play starts the optional
 * timer. Each encode path reads leftover PCM from spareAudio first, then fresh bytes from the
 * source, encodes whole frames and keeps what it cannot encode in spareAudio for the next call.
 * The encode methods return the same reused output array, valid up to encodedSize, so its contents
 * change on the next call.
 */
using System;
using System.Linq;
using NAudio.Utils;
using NAudio.Wave;
using Threading = System.Threading;

namespace FDKAAC
{
    public class AacEncoder : IAudioEncoder
    {
        /// <summary>
        /// Wrapped native encoder; mode and bit rate are set in the constructor, channels and
        /// sample rate in Init.
        /// </summary>
        private fdkAacEncoder encoder;
        /// <summary>
        /// Created by Play only when internallyTriggered is true; replaced on each Play and
        /// disposed by Stop and Dispose.
        /// </summary>
        private Threading.Timer timer;
        private bool internallyTriggered;
        /// <summary>
        /// PCM bytes read but not yet encoded, carried to the next encode call, with 8192 bytes of
        /// capacity. It is also the lock object that keeps timer ticks from overlapping.
        /// </summary>
        private CircularBuffer spareAudio;

        /// <summary>
        /// Shared scratch arrays that start empty and are only ever grown through
        /// BufferHelpers.Ensure; the output array is what the encode methods return and what
        /// DataAvailable carries.
        /// </summary>
        private byte[] _frameOutputBuffer = new byte[0];
        private byte[] _frameInputBuffer = new byte[0];

        public IWaveProvider SourceStream { get; private set; }
        /// <summary>
        /// Only the first confSize bytes of the encoder's configuration buffer are meaningful, so
        /// the rest is cut off.
        /// </summary>
        public byte[] AudioSpecificConfig => encoder.Info.confBuf.Take((int)encoder.Info.confSize).ToArray();

        /// <summary>
        /// internallyTriggered chooses whether Play starts a timer that encodes and raises
        /// DataAvailable by itself, or whether the caller drives the Encode methods.
        /// </summary>
        public AacEncoder(AACModes mode, int BitRate, bool internallyTriggered)
        {
            encoder = new fdkAacEncoder(fdkAacEncoder.Modules.All, 0, 0);
            encoder.Mode = mode;
            encoder.BitRate = BitRate;
            this.internallyTriggered = internallyTriggered;
            spareAudio = new CircularBuffer(8192);
        }

        public TransportMux TransportMux { get => encoder.TransportMux; set => encoder.TransportMux = value; }

        #region IAudioEncoder

        public AACModes Mode => encoder.Mode;
        public int BitRate => encoder.BitRate;
        /// <summary>
        /// Volume is fixed at 1.0; setting any other value throws.
        /// </summary>
        public float Volume { get => 1.0f; set { if (value != 1.0f) throw new InvalidOperationException("AacEncoder does not support setting the device volume"); } }
        public PlaybackState PlaybackState { get; private set; }
        public int FrameSize => encoder.FrameSize;
        public event EventHandler<StoppedEventArgs> PlaybackStopped;
        public event EventHandler<DataAvailableEventArgs> DataAvailable;

        public void Dispose()
        {
            encoder.Dispose();

            timer?.Dispose();
        }

        /// <summary>
        /// Must run before any encode call, since every encode path reads SourceStream's format.
        /// </summary>
        public void Init(IWaveProvider waveProvider)
        {
            // Accepted input is 16-bit PCM with at most 7 channels, exactly 2 channels in AACHE2
            // mode, and one of the twelve listed sample rates; anything else throws
            // FormatException.
            var sourceFormat = waveProvider.WaveFormat;

            // Check that we'll be able to handle the source format
            if (sourceFormat.BitsPerSample != 16 || sourceFormat.Channels > 7 ||
                sourceFormat.Encoding != WaveFormatEncoding.Pcm ||
                (sourceFormat.Channels != 2 && encoder.Mode == AACModes.AACHE2) ||
                (sourceFormat.SampleRate != 8000
                && sourceFormat.SampleRate != 11025
                && sourceFormat.SampleRate != 12000
                && sourceFormat.SampleRate != 16000
                && sourceFormat.SampleRate != 22050
                && sourceFormat.SampleRate != 24000
                && sourceFormat.SampleRate != 32000
                && sourceFormat.SampleRate != 44100
                && sourceFormat.SampleRate != 48000
                && sourceFormat.SampleRate != 64000
                && sourceFormat.SampleRate != 88200
                && sourceFormat.SampleRate != 96000))
                throw new FormatException("Wave Format of source not supported");

            encoder.Channels = waveProvider.WaveFormat.Channels;
            encoder.SampleRate = waveProvider.WaveFormat.SampleRate;
            SourceStream = waveProvider;

            // Prime runs after Channels and SampleRate are assigned, and FrameSize is read only
            // after it for the buffer sizes below.
            encoder.Prime();

            // One frame plus the frame's share of the bit rate: FrameSize 4096, 128 kbit/s
            // (BitRate / 8 = 16000 bytes/s) and 48 kHz stereo 16-bit input (192000 bytes/s) give
            // 4096 + 4096 * 16000 / 192000 = 4437 bytes.
            _frameOutputBuffer = BufferHelpers.Ensure(_frameOutputBuffer, (int)(FrameSize + (double)(FrameSize * (BitRate / 8)) / SourceStream.WaveFormat.AverageBytesPerSecond));
            _frameInputBuffer = BufferHelpers.Ensure(_frameInputBuffer, FrameSize);
        }

        public void Pause()
        {
            Stop();
        }

        public void Play()
        {
            encoder.Prime();


            // Any earlier timer is disposed first, so repeated Play calls never leave two timers
            // running.
            timer?.Dispose();
            if (internallyTriggered)
                timer = new Threading.Timer(_ =>
                {
                    lock (spareAudio) // one tick at a time: the ticks share the buffers
                    {
                        int encodedSize = 0;
                        // Each 20 ms tick asks for 20 ms of samples, e.g. 48000 * 20 / 1000 = 960
                        // per channel. The event receives the shared output array, so handlers
                        // must use or copy its first encodedSize bytes before the next tick
                        // overwrites it.
                        byte[] encoded = EncodeSamples((int)(SourceStream.WaveFormat.SampleRate * 20 / 1000d), ref encodedSize);
                        DataAvailable?.Invoke(this, new DataAvailableEventArgs(encoded, encodedSize));
                    }
                }, null, 0, 20);

            PlaybackState = PlaybackState.Playing;
        }
        public void EncodeData(byte[] data, int offset, int length)
        {
            // Passes the bytes straight to the encoder's WriteAncillaryData; no PCM is read here.
            encoder.WriteAncillaryData(data, offset, length);
        }
        public byte[] EncodeTime(TimeSpan time, ref int encodedSize)
        {
            // Converts the time to a byte count and truncates: 0.02 s at 192000 bytes/s gives 3840
            // bytes.
            int byteCount = (int)(time.TotalSeconds * SourceStream.WaveFormat.AverageBytesPerSecond);
            int unusedConsumed = 0;
            return EncodeBytes(byteCount, ref encodedSize, ref unusedConsumed, false);
        }

        /// <summary>
        /// Encodes a given number of samples from the source wave provier
        /// </summary>
        /// <param name="SampleCount">The number of samples to encode</param>
        /// <param name="encodedSize">The size in bytes of the encoded data</param>
        public byte[] EncodeSamples(int SampleCount, ref int encodedSize)
        {
            // SampleCount is per channel: 960 samples of 16-bit stereo give 2 * 2 * 960 = 3840
            // bytes.
            int ByteCount = SourceStream.WaveFormat.BitsPerSample / 8 * SourceStream.WaveFormat.Channels * SampleCount;

            int unusedConsumed = 0;

            return EncodeBytes(ByteCount, ref encodedSize, ref unusedConsumed, false);
        }

        /// <summary>
        /// Encodes a given number of bytes from the source wave provier
        /// </summary>
        /// <param name="ByteCount">The number of bytes to encode</param>
        /// <param name="encodedSize">The size in bytes of the encoded data</param>
        /// <param name="bytesConsumed">The number of bytes consumed</param>
        public byte[] EncodeBytes(int ByteCount, ref int encodedSize, ref int bytesConsumed, bool primeSegment = false)
        {
            // Byte offset into _frameInputBuffer of the data already handed to the encoder.
            int consumed = 0;

            encodedSize = 0;

            // Read the data from spares and source

            _frameInputBuffer = BufferHelpers.Ensure(_frameInputBuffer, ByteCount + spareAudio.Count);
            // Leftover bytes go to the front, so they are encoded before new audio.
            int read = spareAudio.Read(_frameInputBuffer, 0, spareAudio.Count);
            // The source is asked to fill the rest of the whole input buffer, so ByteCount only
            // sets its minimum size; the buffer can be larger if it grew on an earlier call.
            int sourceRead = SourceStream.Read(_frameInputBuffer, read, _frameInputBuffer.Length - read);
            // ByteCount now counts spare plus source bytes. The output estimate uses 8L so the
            // multiplication runs in long arithmetic: 3840 bytes at 16000 bytes/s against 192000
            // bytes/s adds 320 bytes to FrameSize.
            ByteCount = sourceRead + read;

            // Ensure there is enough space in the buffer for the output.
            _frameOutputBuffer = BufferHelpers.Ensure(_frameOutputBuffer, (int)(FrameSize + (double)(ByteCount * (BitRate / 8L)) / SourceStream.WaveFormat.AverageBytesPerSecond));

            // Encode the data, storing the spare for the next pass

            while (ByteCount - consumed > encoder.FrameSize)
            {
                // Frames are encoded only while strictly more than one frame of bytes remains, so
                // a remainder of FrameSize bytes or fewer goes to spareAudio.
                int thisEncodedSize = 0;
                int thisConsumed = 0;
                var thisEncodedData = encoder.Encode(_frameInputBuffer, consumed, encoder.FrameSize, ref thisEncodedSize, ref thisConsumed);
                // Each frame's output is appended at encodedSize, building one contiguous result.
                Buffer.BlockCopy(thisEncodedData, 0, _frameOutputBuffer, encodedSize, thisEncodedSize);
                encodedSize += thisEncodedSize;
                // The encoder's consumed count is doubled to advance a byte offset, matching the
                // 2-byte samples Init requires.
                consumed += thisConsumed * 2;
            }
            spareAudio.Write(_frameInputBuffer, consumed, ByteCount - consumed);

            // Reports only the bytes newly taken from the source, not the reused spare bytes.
            bytesConsumed = sourceRead;

            return _frameOutputBuffer;
        }

        /// <summary>
        /// Encodes exactly one frame of FrameSize bytes, or nothing if spare plus source bytes fall
        /// short. A negative FrameSize is treated as unprimed, so the encoder is primed and the
        /// buffers are sized here.
        /// </summary>
        public byte[] EncodeFrame(ref int encodedSize, ref int bytesConsumed, bool primeSegment = false)
        {

            encodedSize = 0;

            if (encoder.FrameSize < 0)
            {
                encoder.Prime();
                _frameOutputBuffer = BufferHelpers.Ensure(_frameOutputBuffer, (int)(FrameSize + (double)(FrameSize * (BitRate / 8)) / SourceStream.WaveFormat.AverageBytesPerSecond));
                _frameInputBuffer = BufferHelpers.Ensure(_frameInputBuffer, FrameSize);
            }
            // Read the data from spares and source
            int read = spareAudio.Read(_frameInputBuffer, 0, spareAudio.Count);
            // Reads only enough source bytes to complete one frame after the spare bytes.
            int sourceRead = SourceStream.Read(_frameInputBuffer, read, FrameSize - read);

            // Short of a frame, every byte read goes back into spareAudio and encodedSize stays 0,
            // so a later call can complete the frame.
            if (sourceRead + read < FrameSize)
            {
                spareAudio.Write(_frameInputBuffer, 0, sourceRead + read);
                bytesConsumed = sourceRead;
                encodedSize = 0;
                return _frameOutputBuffer;
            }


            // Encode the data, storing the spare for the next pass

            int thisEncodedSize = 0;
            int thisConsumed = 0;
            var thisEncodedData = encoder.Encode(_frameInputBuffer, 0, FrameSize, ref thisEncodedSize, ref thisConsumed);
            Buffer.BlockCopy(thisEncodedData, 0, _frameOutputBuffer, 0, thisEncodedSize);
            encodedSize += thisEncodedSize;
            // Subtracts the spare bytes so only source bytes are reported: FrameSize 4096, 1000
            // spare bytes and Encode consuming 2048 samples give 4096 - 1000 = 3096.
            bytesConsumed = (thisConsumed * 2) - read;

            return _frameOutputBuffer;
        }
        /// <summary>
        /// Disposes the timer and raises PlaybackStopped with no exception; Pause does exactly
        /// this, so there is no separate resumable state.
        /// </summary>
        public void Stop()
        {
            timer?.Dispose();
            PlaybackState = PlaybackState.Stopped;
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(null));
        }

        #endregion
    }
}
