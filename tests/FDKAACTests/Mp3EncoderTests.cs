/*
 * Tests the LameDLLWrap MP3 encoder on a 2 s sine. The encoder must consume all of the input, and
 * every output chunk must parse as whole MP3 frames at the requested rate and bitrate. Frames are
 * counted through EncodeFrame and the final Flush. A second test checks that Init rejects a rate,
 * a bit depth and a channel count that MP3 cannot carry.
 */
using System;
using System.IO;
using LameDLLWrap;
using NAudio.Wave;
using Xunit;

namespace Tests.FDKAACTests
{
    public class Mp3EncoderTests
    {
        [Theory]
        [InlineData(44100, 2, 128000, 1152)]
        [InlineData(22050, 1, 64000, 576)]
        public void EncodesWholeFramesAtTheAskedBitrateAndRate(int sampleRate, int channels, int bitrate, int frameSamples)
        {
            var encoder = new Mp3Encoder(bitrate, false);
            encoder.Init(Audio.Sine(sampleRate, channels, 2.0));
            // FrameSize is one frame of input in bytes: 1152 samples * 2 channels * 2 bytes = 4608
            // at 44100 Hz stereo, and 576 * 1 * 2 = 1152 at 22050 Hz mono.
            Assert.Equal(frameSamples * channels * 2, encoder.FrameSize);

            int size = 0, consumed = 0, frames = 0, pcmBytes = 0;
            do
            {
                frames += CountFrames(encoder.EncodeFrame(ref size, ref consumed), size, sampleRate, bitrate);
                pcmBytes += consumed;
            } while (size > 0 || consumed > 0);
            frames += CountFrames(encoder.Flush(ref size), size, sampleRate, bitrate);
            encoder.Dispose();

            int samples = 2 * sampleRate;
            // The summed consumed values must cover the whole source, for example 88200 samples *
            // 2 channels * 2 bytes = 352800 bytes for 44100 Hz stereo.
            Assert.Equal(samples * channels * 2, pcmBytes);
            // The lower bound is the source length rounded up to whole frames: 88200 / 1152 rounds
            // up to 77. Up to two extra frames are allowed for what Flush adds.
            Assert.InRange(frames, (samples + frameSamples - 1) / frameSamples, (samples + frameSamples - 1) / frameSamples + 2);
        }

        [Theory]
        [InlineData(96000, 16, 2)]
        [InlineData(44100, 24, 2)]
        [InlineData(44100, 16, 3)]
        public void InitRejectsFormatsMp3CannotCarry(int sampleRate, int bits, int channels)
        {
            var encoder = new Mp3Encoder(128000, false);
            // Each case (96 kHz, 24-bit, 3 channels) must make Init throw FormatException.
            Assert.Throws<FormatException>(() => encoder.Init(new BufferedWaveProvider(new WaveFormat(sampleRate, bits, channels))));
        }

        /// <summary>
        /// Counts the MP3 frames in encoded output, which must hold whole frames only
        /// </summary>
        private static int CountFrames(byte[] data, int size, int sampleRate, int bitrate)
        {
            var stream = new MemoryStream(data, 0, size);
            int frames = 0;
            Mp3Frame frame;
            while ((frame = Mp3Frame.LoadFromStream(stream)) != null)
            {
                // FileOffset must equal the position where the frame began, so no bytes were
                // skipped before the frame to find its sync.
                Assert.Equal(stream.Position - frame.FrameLength, frame.FileOffset);
                Assert.Equal(sampleRate, frame.SampleRate);
                Assert.Equal(bitrate, frame.BitRate);
                frames++;
            }
            // The stream must end exactly at size, so the output never ends in a partial frame.
            Assert.Equal(size, stream.Position);
            return frames;
        }
    }
}
