using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Tests
{
    /// <summary>
    /// Test signals and the tone check the codec tests share
    /// </summary>
    public static class Audio
    {
        /// <summary>
        /// Half-scale sine as 16-bit PCM, the format Frequency and Sample read.
        /// </summary>
        public static IWaveProvider Sine(int sampleRate, int channels, double seconds, double frequency = 440)
        {
            return new SignalGenerator(sampleRate, channels) { Type = SignalGeneratorType.Sin, Frequency = frequency, Gain = 0.5 }
                .Take(TimeSpan.FromSeconds(seconds)).ToWaveProvider16();
        }

        /// <summary>
        /// Frequency of the first channel of 16-bit PCM, from its zero crossings between the given seconds
        /// </summary>
        public static double Frequency(byte[] pcm, WaveFormat format, double fromSeconds, double toSeconds)
        {
            int first = (int)(fromSeconds * format.SampleRate), last = (int)(toSeconds * format.SampleRate);
            int crossings = 0;
            // Starts one past first so that each sample is compared with the one before it.
            for (int i = first + 1; i < last; i++)
            {
                if ((Sample(pcm, format, i - 1) < 0) != (Sample(pcm, format, i) < 0))
                    crossings++;
            }
            // A sine crosses zero twice a period: 880 crossings over 1 s give 440 Hz.
            return crossings / 2.0 / (toSeconds - fromSeconds);
        }

        public static short Sample(byte[] pcm, WaveFormat format, int index)
        {
            // Frames are interleaved, so the first two bytes of a frame are the first channel,
            // read in the machine's byte order.
            return BitConverter.ToInt16(pcm, index * format.BlockAlign);
        }
    }
}
