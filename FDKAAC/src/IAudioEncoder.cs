/*
 * Defines the AAC modes and an encoder contract that takes NAudio PCM through Init, exposes
 * playback-style state and events, and encodes by time span, sample count, frame or byte count,
 * returning the encoded bytes and reporting their size through ref parameters.
 */
using NAudio.Wave;
using System;

namespace FDKAAC
{
    public enum AACModes
    {
        AACLC,
        AACLD,
        AACELD,
        AACHE,
        AACHE2
    }

    public interface IAudioEncoder
    {
        event EventHandler<StoppedEventArgs> PlaybackStopped;
        event EventHandler<DataAvailableEventArgs> DataAvailable;
        PlaybackState PlaybackState { get; }
        int BitRate { get; }

        void Init(IWaveProvider waveProvider);
        void Play();

        int FrameSize { get; }

        byte[] EncodeTime(TimeSpan time, ref int encodedSize);
        byte[] EncodeSamples(int SampleCount, ref int encodedSize);
        byte[] EncodeFrame(ref int encodedSize, ref int bytesConsumed, bool primeSegment = false);
        byte[] EncodeBytes(int ByteCount, ref int encodedSize, ref int bytesConsumed, bool primeSegments = false);
        void Stop();
        void Dispose();
    }
}
