using System;
using System.IO;
using FDKAAC;
using LameDLLWrap;
using NAudio.Wave;

namespace Examples
{
    /// <summary>
    /// One short example per library, chosen by the first argument
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "aac" when args.Length == 3:
                    Aac(args[1], args[2]);
                    return 0;
                case "mp3" when args.Length == 3:
                    Mp3(args[1], args[2]);
                    return 0;
                default:
                    Console.Error.WriteLine("usage: aac <in.wav> <out.aac> | mp3 <in.wav> <out.mp3>");
                    return 1;
            }
        }

        /// <summary>
        /// Encodes a WAV file to ADTS AAC-LC, then decodes it back to out.aac.wav
        /// </summary>
        private static void Aac(string inWav, string outAac)
        {
            using (var reader = new WaveFileReader(inWav))
            using (var output = File.Create(outAac))
            {
                var encoder = new AacEncoder(AACModes.AACLC, 128000, false) { TransportMux = TransportMux.ADTS };
                encoder.Init(reader);
                WriteFrames(encoder, output);
                encoder.Dispose();
            }

            using (var decoder = new AacDecoder())
            {
                byte[] aac = File.ReadAllBytes(outAac);
                var chunk = new byte[1024];
                var pcm = new MemoryStream();
                for (int offset = 0; offset < aac.Length; offset += chunk.Length)
                {
                    int count = Math.Min(chunk.Length, aac.Length - offset);
                    Buffer.BlockCopy(aac, offset, chunk, 0, count);
                    decoder.Decode(chunk, 0, count);
                    var decoded = new byte[decoder.Count];
                    decoder.Read(decoded, 0, decoded.Length);
                    pcm.Write(decoded, 0, decoded.Length);
                }
                using (var writer = new WaveFileWriter(outAac + ".wav", decoder.WaveFormat))
                {
                    pcm.WriteTo(writer);
                }
            }
            Console.WriteLine($"wrote {outAac} and {outAac}.wav");
        }

        /// <summary>
        /// Encodes a WAV file to MP3
        /// </summary>
        private static void Mp3(string inWav, string outMp3)
        {
            using (var reader = new WaveFileReader(inWav))
            using (var output = File.Create(outMp3))
            {
                var encoder = new Mp3Encoder(128000, false);
                encoder.Init(reader);
                WriteFrames(encoder, output);
                int size = 0;
                output.Write(encoder.Flush(ref size), 0, size);
                encoder.Dispose();
            }
            Console.WriteLine($"wrote {outMp3}");
        }

        private static void WriteFrames(IAudioEncoder encoder, Stream output)
        {
            int size = 0, consumed = 0;
            do
            {
                byte[] frame = encoder.EncodeFrame(ref size, ref consumed);
                output.Write(frame, 0, size);
            } while (size > 0 || consumed > 0);
        }
    }
}
