/*
 * Wraps an fdkAacDecoder as an NAudio IWaveProvider: compressed bytes pushed in through Write or
 * Decode go to the inner decoder, and Read pulls decoded PCM back out. Ancillary data that the
 * inner decoder reports is raised again as AncillaryDataEvent, with this object as the sender.
 */
using System;
using NAudio.Wave;

namespace FDKAAC
{
    public class AacDecoder : IWaveProvider, IDisposable
    {
        public event EventHandler<DataAvailableEventArgs> AncillaryDataEvent;

        private fdkAacDecoder Decoder;

        public int Count
        {
            get
            {
                return Decoder.Count;
            }
        }

        public AacDecoder()
        {
            Decoder = new fdkAacDecoder();
            Decoder.DataAvailable += Decoder_DataAvailable;
        }

        private void Decoder_DataAvailable(object sender, DataAvailableEventArgs e)
        {
            AncillaryDataEvent?.Invoke(this, e);
        }

        public fdkAacDecoder.CStreamInfo GetStreamInfo()
        {
            return Decoder.CStreamInfoObj;
        }

        public void StreamSourceChange()
        {
            Decoder.Reinitialise();
        }

        public void Decode(byte[] buffer, int offset, int count)
        {
            Decoder.Decode(buffer, offset, count);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            Decode(buffer, offset, count);
        }
        /// <summary>
        /// Asks the inner decoder for up to count bytes, zero-fills whatever it could not supply
        /// and always reports count, so a consumer gets silence instead of a short read. Example:
        /// count 4096 with 1000 decoded bytes clears 3096 bytes starting at offset + 1000.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            var result = Decoder.ReadAudioData(buffer, offset, count);
            Array.Clear(buffer, offset + result, count - result);
            return count;
        }

        public WaveFormat WaveFormat
        {
            get
            {
                // Before stream info exists the format defaults to 48 kHz stereo, and both
                // branches report 16-bit samples.
                if (Decoder.CStreamInfoObj == null)
                {
                    return new WaveFormat(48000, 16, 2);
                }
                else
                {
                    return new WaveFormat(Decoder.CStreamInfoObj.sampleRate, 16, Decoder.CStreamInfoObj.numChannels);
                }
            }
        }

        public void Dispose()
        {
            Decoder?.Dispose();
        }
    }
}
