/*
 * Encodes 16-bit PCM read from an NAudio IWaveProvider into constant-bitrate MP3 at the same
 * sample rate, using libmp3lame. Init must run first: it checks the format, opens the LAME handle
 * and sets FrameSize to the number of PCM bytes in one LAME frame. Each encode call first takes
 * the leftover PCM in spareAudio, then reads from the source, encodes only whole frames and keeps
 * the rest for later. LAME's output collects in _pendingOutput, and TakeWholeFrames hands back
 * only complete MP3 frames. With internallyTriggered, Play starts a 20 ms timer that encodes and
 * raises DataAvailable, and spareAudio also serves as the lock shared by that tick and Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using FDKAAC;
using NAudio.Utils;
using NAudio.Wave;
using Threading = System.Threading;

namespace LameDLLWrap
{
    /// <summary>
    /// MP3 encoder over libmp3lame, the MP3 twin of AacEncoder
    /// </summary>
    public class Mp3Encoder : IAudioEncoder
    {
        [DllImport("libmp3lame")]
        private static extern IntPtr lame_init();

        [DllImport("libmp3lame")]
        private static extern int lame_set_num_channels(IntPtr gfp, int channels);

        [DllImport("libmp3lame")]
        private static extern int lame_set_in_samplerate(IntPtr gfp, int sampleRate);

        [DllImport("libmp3lame")]
        private static extern int lame_set_out_samplerate(IntPtr gfp, int sampleRate);

        [DllImport("libmp3lame")]
        private static extern int lame_set_brate(IntPtr gfp, int kbps);

        [DllImport("libmp3lame")]
        private static extern int lame_set_bWriteVbrTag(IntPtr gfp, int writeTag);

        [DllImport("libmp3lame")]
        private static extern int lame_init_params(IntPtr gfp);

        [DllImport("libmp3lame")]
        private static extern int lame_get_framesize(IntPtr gfp);

        /// <summary>
        /// Takes separate left and right arrays, with samples counted per channel.
        /// </summary>
        [DllImport("libmp3lame")]
        private static extern int lame_encode_buffer(IntPtr gfp, short[] left, short[] right, int samples, byte[] mp3buf, int size);

        /// <summary>
        /// Takes one array of interleaved left/right pairs, with samples counted per channel.
        /// </summary>
        [DllImport("libmp3lame")]
        private static extern int lame_encode_buffer_interleaved(IntPtr gfp, short[] pcm, int samples, byte[] mp3buf, int size);

        [DllImport("libmp3lame")]
        private static extern int lame_encode_flush(IntPtr gfp, byte[] mp3buf, int size);

        [DllImport("libmp3lame")]
        private static extern int lame_close(IntPtr gfp);

        /// <summary>
        /// IntPtr.Zero means no encoder is open. Dispose and the timer tick both check it under the
        /// spareAudio lock.
        /// </summary>
        private IntPtr handle;
        private Threading.Timer timer;
        private bool internallyTriggered;
        /// <summary>
        /// Holds PCM bytes that fell short of a whole frame, and is used as the lock object. A
        /// remainder is always less than FrameSize, at most 4608 bytes, so it fits in 8192.
        /// </summary>
        private CircularBuffer spareAudio;

        // encoded bytes that do not yet make a whole MP3 frame
        private byte[] _pendingOutput = new byte[0];
        /// <summary>
        /// Only the first _pendingCount bytes of _pendingOutput are valid; the array can be longer.
        /// </summary>
        private int _pendingCount;
        /// <summary>
        /// Each encode call returns this array and overwrites it, so a caller must copy out
        /// encodedSize bytes before the next call.
        /// </summary>
        private byte[] _frameOutputBuffer = new byte[0];
        private byte[] _frameInputBuffer = new byte[0];

        public IWaveProvider SourceStream { get; private set; }

        /// <summary>
        /// BitRate is in bits per second. Init divides it by 1000 for LAME, so 128000 becomes 128
        /// kbps.
        /// </summary>
        public Mp3Encoder(int BitRate, bool internallyTriggered)
        {
            this.BitRate = BitRate;
            this.internallyTriggered = internallyTriggered;
            spareAudio = new CircularBuffer(8192);
        }

        #region IAudioEncoder

        public int BitRate { get; private set; }
        public PlaybackState PlaybackState { get; private set; }
        /// <summary>
        /// Stays -1 until Init has run.
        /// </summary>
        public int FrameSize { get; private set; } = -1;
        public event EventHandler<StoppedEventArgs> PlaybackStopped;
        public event EventHandler<DataAvailableEventArgs> DataAvailable;

        /// <summary>
        /// Disposing the timer does not wait for a tick that is already running. Taking the lock
        /// does wait, and clearing the handle makes any later tick return at once.
        /// </summary>
        public void Dispose()
        {
            timer?.Dispose();
            lock (spareAudio)
            {
                if (handle != IntPtr.Zero)
                {
                    lame_close(handle);
                    handle = IntPtr.Zero;
                }
            }
        }

        public void Init(IWaveProvider waveProvider)
        {
            var sourceFormat = waveProvider.WaveFormat;

            // Check that we'll be able to handle the source format
            if (sourceFormat.BitsPerSample != 16 || sourceFormat.Channels < 1 || sourceFormat.Channels > 2 ||
                sourceFormat.Encoding != WaveFormatEncoding.Pcm ||
                !new[] { 8000, 11025, 12000, 16000, 22050, 24000, 32000, 44100, 48000 }.Contains(sourceFormat.SampleRate))
                throw new FormatException("Wave Format of source not supported");

            if (handle != IntPtr.Zero)
                lame_close(handle);

            handle = lame_init();
            lame_set_num_channels(handle, sourceFormat.Channels);
            lame_set_in_samplerate(handle, sourceFormat.SampleRate);
            lame_set_out_samplerate(handle, sourceFormat.SampleRate);
            lame_set_brate(handle, BitRate / 1000);
            // No VBR/Info tag frame is written, so every frame in the output is audio.
            lame_set_bWriteVbrTag(handle, 0);
            if (lame_init_params(handle) < 0)
                throw new FormatException("LAME rejected the encoder settings");

            SourceStream = waveProvider;
            // lame_get_framesize gives samples per channel per frame. For example, 1152 samples
            // for stereo 44100 Hz gives 1152 × 2 channels × 2 bytes = 4608 bytes.
            FrameSize = lame_get_framesize(handle) * sourceFormat.Channels * 2;
            _pendingCount = 0;
            spareAudio.Reset();

            // EncodeFrame reads into this buffer without resizing it, so it must hold at least one
            // frame.
            _frameInputBuffer = BufferHelpers.Ensure(_frameInputBuffer, FrameSize);
        }

        /// <summary>
        /// A timer left over from an earlier Play is disposed, so only one ever runs. Without
        /// internallyTriggered, no timer is made and the caller drives encoding.
        /// </summary>
        public void Play()
        {
            timer?.Dispose();
            if (internallyTriggered)
                timer = new Threading.Timer(_ =>
                {
                    lock (spareAudio) // one tick at a time, and none once the encoder is closed
                    {
                        if (handle == IntPtr.Zero)
                            return;
                        int encodedSize = 0;
                        // Each tick asks for 20 ms of sample frames: at 48000 Hz, 48000 × 20 /
                        // 1000 = 960 samples, each BlockAlign bytes long.
                        byte[] encoded = EncodeSamples((int)(SourceStream.WaveFormat.SampleRate * 20 / 1000d), ref encodedSize);
                        DataAvailable?.Invoke(this, new DataAvailableEventArgs(encoded, encodedSize));
                    }
                }, null, 0, 20);

            PlaybackState = PlaybackState.Playing;
        }

        public byte[] EncodeTime(TimeSpan time, ref int encodedSize)
        {
            // The byte count is truncated, then rounded down to whole BlockAlign blocks so no
            // sample frame is split. For example, 0.0101 s at 44100 Hz mono (88200 bytes/s) gives
            // 890 bytes, which stays 890 with BlockAlign 2.
            int byteCount = (int)(time.TotalSeconds * SourceStream.WaveFormat.AverageBytesPerSecond);
            byteCount -= byteCount % SourceStream.WaveFormat.BlockAlign;
            int unusedConsumed = 0;
            return EncodeBytes(byteCount, ref encodedSize, ref unusedConsumed, false);
        }

        /// <summary>
        /// Encodes a given number of samples from the source wave provider
        /// </summary>
        /// <param name="SampleCount">The number of samples to encode</param>
        /// <param name="encodedSize">The size in bytes of the encoded data</param>
        public byte[] EncodeSamples(int SampleCount, ref int encodedSize)
        {
            // SampleCount counts sample frames across all channels, because BlockAlign already
            // includes the channel count.
            int ByteCount = SourceStream.WaveFormat.BlockAlign * SampleCount;
            int unusedConsumed = 0;
            return EncodeBytes(ByteCount, ref encodedSize, ref unusedConsumed, false);
        }

        /// <summary>
        /// Encodes a given number of bytes from the source wave provider, returning whole MP3 frames
        /// </summary>
        /// <param name="ByteCount">The number of bytes to encode</param>
        /// <param name="encodedSize">The size in bytes of the encoded data</param>
        /// <param name="bytesConsumed">The number of bytes read from the source</param>
        public byte[] EncodeBytes(int ByteCount, ref int encodedSize, ref int bytesConsumed, bool primeSegments = false)
        {
            // Read the data from spares and source
            _frameInputBuffer = BufferHelpers.Ensure(_frameInputBuffer, ByteCount + spareAudio.Count);
            // Leftover PCM goes first, so samples keep their order from one call to the next.
            int read = spareAudio.Read(_frameInputBuffer, 0, spareAudio.Count);
            // The source can return fewer than ByteCount bytes, and returns 0 once it is
            // exhausted.
            int sourceRead = SourceStream.Read(_frameInputBuffer, read, ByteCount);
            int available = read + sourceRead;

            // Encode the whole LAME frames, storing the spare for the next pass
            int consumed = 0;
            // For example, with FrameSize 4608, 1000 spare bytes and 7056 new bytes give 8056. One
            // frame is encoded and 3448 bytes are kept.
            while (available - consumed >= FrameSize)
            {
                Encode(_frameInputBuffer, consumed, FrameSize);
                consumed += FrameSize;
            }
            spareAudio.Write(_frameInputBuffer, consumed, available - consumed);

            // Counts only the bytes newly read from the source, not the leftovers that were
            // reused.
            bytesConsumed = sourceRead;
            return TakeWholeFrames(ref encodedSize);
        }

        /// <summary>
        /// Encodes at most one LAME frame per call.
        /// </summary>
        public byte[] EncodeFrame(ref int encodedSize, ref int bytesConsumed, bool primeSegment = false)
        {
            encodedSize = 0;

            // Read the data from spares and source
            int read = spareAudio.Read(_frameInputBuffer, 0, spareAudio.Count);
            // Reads only enough to top up the leftovers to exactly one frame.
            int sourceRead = SourceStream.Read(_frameInputBuffer, read, FrameSize - read);

            // When there is less than a frame, everything read goes back into spareAudio. The
            // output buffer is returned with encodedSize 0.
            if (sourceRead + read < FrameSize)
            {
                spareAudio.Write(_frameInputBuffer, 0, sourceRead + read);
                bytesConsumed = sourceRead;
                return _frameOutputBuffer;
            }

            Encode(_frameInputBuffer, 0, FrameSize);
            bytesConsumed = sourceRead;
            return TakeWholeFrames(ref encodedSize);
        }

        /// <summary>
        /// The LAME handle stays open, so Play can start again after Stop.
        /// </summary>
        public void Stop()
        {
            timer?.Dispose();
            PlaybackState = PlaybackState.Stopped;
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(null));
        }

        #endregion

        /// <summary>
        /// Encodes the frames LAME still holds and returns them
        /// </summary>
        public byte[] Flush(ref int encodedSize)
        {
            // 7200 bytes is the buffer size LAME needs for its final frames.
            var mp3Buffer = new byte[7200];
            AddPending(mp3Buffer, lame_encode_flush(handle, mp3Buffer, mp3Buffer.Length));
            return TakeWholeFrames(ref encodedSize);
        }

        private void Encode(byte[] pcm, int offset, int length)
        {
            int channels = SourceStream.WaveFormat.Channels;
            // Counts samples per channel: 4608 bytes of stereo gives 1152.
            int samples = length / (2 * channels);
            var input = new short[length / 2];
            // Copies the raw bytes, so the 16-bit samples are read in the machine's byte order.
            Buffer.BlockCopy(pcm, offset, input, 0, length);

            // worst case given by LAME: 1.25 * samples + 7200
            var mp3Buffer = new byte[(int)(1.25 * samples) + 7200];
            // With one channel configured, the same array fills both the left and right arguments.
            int result = channels == 2
                ? lame_encode_buffer_interleaved(handle, input, samples, mp3Buffer, mp3Buffer.Length)
                : lame_encode_buffer(handle, input, input, samples, mp3Buffer, mp3Buffer.Length);
            if (result < 0)
            {
                throw new Exception("LAME encode error " + result);
            }
            AddPending(mp3Buffer, result);
        }

        /// <summary>
        /// The pending array grows to exactly the size needed and never shrinks.
        /// </summary>
        private void AddPending(byte[] data, int count)
        {
            if (_pendingOutput.Length < _pendingCount + count)
                Array.Resize(ref _pendingOutput, _pendingCount + count);
            Buffer.BlockCopy(data, 0, _pendingOutput, _pendingCount, count);
            _pendingCount += count;
        }

        /// <summary>
        /// Moves the complete MP3 frames from the pending output to the output buffer
        /// </summary>
        private byte[] TakeWholeFrames(ref int encodedSize)
        {
            encodedSize = 0;
            using (var stream = new MemoryStream(_pendingOutput, 0, _pendingCount))
            {
                Mp3Frame frame;
                // A frame header takes 4 bytes. LoadFromStream scans forward to the next header,
                // and FileOffset is where that header starts.
                while (stream.Length - stream.Position >= 4 && (frame = Mp3Frame.LoadFromStream(stream, false)) != null)
                {
                    // A frame that runs past the pending bytes is incomplete, so it stays pending
                    // for the next call.
                    if (frame.FileOffset + frame.FrameLength > _pendingCount)
                        break;
                    // Everything up to the end of the last complete frame is handed out, including
                    // any bytes before that frame's header.
                    encodedSize = (int)(frame.FileOffset + frame.FrameLength);
                    stream.Position = encodedSize;
                }
            }

            _frameOutputBuffer = BufferHelpers.Ensure(_frameOutputBuffer, encodedSize);
            Buffer.BlockCopy(_pendingOutput, 0, _frameOutputBuffer, 0, encodedSize);
            _pendingCount -= encodedSize;
            // Moves the incomplete tail to the front of the pending array.
            Buffer.BlockCopy(_pendingOutput, encodedSize, _pendingOutput, 0, _pendingCount);
            return _frameOutputBuffer;
        }
    }
}
