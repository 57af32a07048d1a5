/*
 * Round-trip tests for the FDKAAC encoder and decoder. Each test encodes a 440 Hz sine, decodes
 * the result and checks that the decoded tone measures 440 Hz. The tests cover several profiles
 * and both transports, the bit layout of the AudioSpecificConfig, and ancillary data passed
 * through EncodeBytes while the input reaches the decoder in uneven chunks. Raw output is given a
 * made-up ADTS header before decoding.
 */
using System;
using System.IO;
using CalsaNiaPrototypes;
using FDKAAC;
using Xunit;

namespace Tests.FDKAACTests
{
    public class AacTests
    {
        [Theory]
        [InlineData(CodecProfile.AACLC, 44100, 2, 128000, TransportMux.ADTS)]
        [InlineData(CodecProfile.AACHEv1, 48000, 2, 64000, TransportMux.ADTS)]
        [InlineData(CodecProfile.AACHEv2, 44100, 2, 32000, TransportMux.ADTS)]
        [InlineData(CodecProfile.AACLC, 48000, 1, 96000, TransportMux.RAW)]
        [InlineData(CodecProfile.AACHEv1, 44100, 2, 48000, TransportMux.RAW)]
        public void EncodedSineDecodesToTheSameTone(CodecProfile profile, int sampleRate, int channels, int bitrate, TransportMux mux)
        {
            // With RAW transport the frames carry no header, so each frame is wrapped in an ADTS
            // header by Adts, built from the encoder's AudioSpecificConfig.
            var encoder = new AacEncoder(CodecProfileLookup.ProfileToFDKMode(profile), bitrate, false) { TransportMux = mux };
            encoder.Init(Audio.Sine(sampleRate, channels, 2.0));
            var decoder = new AacDecoder();

            int size = 0, consumed = 0, frames = 0;
            // EncodeFrame reports the output length in size and the input bytes taken in consumed.
            // A pass with size 0 (the encoder is still buffering) jumps to the loop condition. The
            // loop ends only when a pass neither outputs nor consumes anything.
            do
            {
                byte[] frame = encoder.EncodeFrame(ref size, ref consumed);
                if (size == 0)
                    continue;
                frames++;
                byte[] adts = mux == TransportMux.ADTS ? frame.AsSpan(0, size).ToArray() : Adts(encoder.AudioSpecificConfig, frame, size);
                // The ADTS syncword is the first 12 bits, all ones. For example, bytes FF F1 give
                // 0xFF0 | 0xF = 0xFFF.
                Assert.Equal(0xFFF, (adts[0] << 4) | (adts[1] >> 4));
                decoder.Decode(adts, 0, adts.Length);
            } while (size > 0 || consumed > 0);
            encoder.Dispose();

            // Two seconds of audio at 1024 or more samples per AAC frame still gives far more than
            // 10 frames, so this only rules out an encoder that produced next to nothing.
            Assert.True(frames > 10);
            var pcm = new byte[decoder.Count];
            decoder.Read(pcm, 0, pcm.Length);
            Assert.Equal(sampleRate, decoder.WaveFormat.SampleRate);
            Assert.Equal(channels, decoder.WaveFormat.Channels);
            // The measurement window of 0.5 to 1.5 s leaves out the encoder's start-up delay and
            // the tail. The result must be within 3 Hz of the 440 Hz source.
            Assert.InRange(Audio.Frequency(pcm, decoder.WaveFormat, 0.5, 1.5), 437, 443);
            decoder.Dispose();
        }

        [Fact]
        public void AudioSpecificConfigNamesTheObjectTypeRateAndChannels()
        {
            var encoder = new AacEncoder(AACModes.AACLC, 128000, false) { TransportMux = TransportMux.RAW };
            encoder.Init(Audio.Sine(44100, 2, 0.1));
            // The first 16 bits of an AudioSpecificConfig hold a 5-bit object type, a 4-bit
            // sampling-frequency index and a 4-bit channel configuration. For AAC LC at 44100 Hz
            // in stereo the bytes are 0x12 0x10: 0x1210 >> 11 = 2, (0x1210 >> 7) & 15 = 4, and
            // (0x1210 >> 3) & 15 = 2.
            int config = encoder.AudioSpecificConfig[0] << 8 | encoder.AudioSpecificConfig[1];
            Assert.Equal((int)FDKAAC.Common.AACAOTMap[AACModes.AACLC], config >> 11);
            Assert.Equal(FDKAAC.Common.AACSampleRateMap[44100], (config >> 7) & 15);
            Assert.Equal(2, (config >> 3) & 15);
            encoder.Dispose();
        }

        [Fact]
        public void EncodeBytesWithAncillaryDataDecodesFromPartialAndLargeChunks()
        {
            var encoder = new AacEncoder(AACModes.AACLC, 128000, false);
            encoder.Init(Audio.Sine(44100, 2, 2.0));
            // The 11 ASCII bytes are queued before any audio is encoded. The decoder's
            // AncillaryDataEvent must later hand back the same bytes, in order.
            encoder.EncodeData(System.Text.Encoding.ASCII.GetBytes("now playing"), 0, 11);
            var stream = new MemoryStream();
            int size = 0, consumed = 0;
            foreach (int seconds in new[] { 15, 15 }) // the second call finds only 0.5 s left in the source
            {
                // 15 * 44100 * 4 / 10 = 264600 bytes, which is 1.5 s of 16-bit stereo. Each call
                // overwrites size, so only that call's output length is written to the stream.
                byte[] encoded = encoder.EncodeBytes(seconds * 44100 * 4 / 10, ref size, ref consumed);
                stream.Write(encoded, 0, size);
            }
            encoder.Dispose();

            var decoder = new AacDecoder();
            var ancillary = new MemoryStream();
            decoder.AncillaryDataEvent += (s, e) => ancillary.Write(e.Data, 0, e.Data.Length);
            byte[] adts = stream.ToArray();
            // The 13-bit ADTS frame_length, header included, is made of the low 2 bits of byte 3,
            // all of byte 4 and the top 3 bits of byte 5.
            int first = (adts[3] & 3) << 11 | adts[4] << 3 | adts[5] >> 5; // the ADTS frame length
            decoder.Decode(adts[..10], 0, 10); // no whole frame yet
            // This chunk completes the first frame, whose header arrived in the previous call.
            decoder.Decode(adts[10..first], 0, first - 10);
            decoder.Decode(adts[first..], 0, adts.Length - first); // more than the decoder's input buffer holds
            Assert.Equal("now playing", System.Text.Encoding.ASCII.GetString(ancillary.ToArray()));
            // Count is in bytes; dividing by 4 bytes per stereo 16-bit sample frame and by 44100
            // gives seconds, which must be close to the 2 s source.
            Assert.InRange(decoder.Count / 4.0 / 44100, 1.9, 2.1);
            var pcm = new byte[decoder.Count];
            decoder.Read(pcm, 0, pcm.Length);
            Assert.InRange(Audio.Frequency(pcm, decoder.WaveFormat, 0.5, 1.5), 437, 443);
            decoder.Dispose();
        }

        /// <summary>
        /// Wraps a raw access unit in an ADTS header made from the core object type, rate and channels of its AudioSpecificConfig
        /// </summary>
        private static byte[] Adts(byte[] asc, byte[] frame, int size)
        {
            // In ADTS the profile field is the object type minus one, for example 1 for AAC LC
            // (type 2). The rate index spans the low 3 bits of byte 0 and the top bit of byte 1.
            // The channel configuration is in bits 3 to 6 of byte 1.
            int profile = (asc[0] >> 3) - 1, rate = ((asc[0] & 7) << 1) | (asc[1] >> 7), channels = (asc[1] >> 3) & 15;
            // frame_length counts the 7-byte header, because protection_absent is set in 0xF1 and
            // no CRC follows.
            int length = size + 7;
            // The last bits set the buffer fullness to all ones (0x7FF, split over 0x1F and 0xFC)
            // and declare one raw data block. For LC (profile 1), rate index 4 and 2 channels,
            // byte 2 is 0x40 | 0x10 | 0 = 0x50.
            var header = new byte[]
            {
                0xFF, 0xF1, (byte)((profile << 6) | (rate << 2) | (channels >> 2)), (byte)(((channels & 3) << 6) | (length >> 11)),
                (byte)((length >> 3) & 0xFF), (byte)(((length & 7) << 5) | 0x1F), 0xFC
            };
            var stream = new MemoryStream();
            stream.Write(header);
            stream.Write(frame, 0, size);
            return stream.ToArray();
        }
    }
}
