/*
 * A command-line driver in which Main chooses one demo from the first argument and the argument
 * count, and each demo opens a WAV file with NAudio and feeds it to one library. The AAC and MP3
 * demos drain their encoder through WriteFrames into a file. The Lua demo builds one receive
 * channel from a colon-separated spec, attaches it and the script to an engine, and runs until
 * Enter. The RTMP and HLS demos configure log4net, give the packager its logger, attach an output
 * and then drive the audio through it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using CalsaNiaPrototypes;
using FDKAAC;
using HLS;
using LameDLLWrap;
using log4net;
using log4net.Config;
using LuaEngine;
using NAudio.Wave;
using RTMP;

namespace Examples
{
    /// <summary>
    /// One short example per library, chosen by the first argument
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the switch sees "", and any name paired with the wrong argument
            // count fails its when guard; both reach the usage text and exit code 1.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "aac" when args.Length == 3:
                    Aac(args[1], args[2]);
                    return 0;
                case "mp3" when args.Length == 3:
                    Mp3(args[1], args[2]);
                    return 0;
                case "lua" when args.Length == 5:
                    // Enum.Parse throws ArgumentException when the fourth argument names no
                    // AvailableCallbacks member.
                    Lua(args[1], args[2], Enum.Parse<AvailableCallbacks>(args[3]), args[4]);
                    return 0;
                case "rtmp" when args.Length == 6 || args.Length == 7:
                    // A seventh argument is optional and defaults to "aac"; Rtmp treats any value
                    // other than "mp3" as AAC-LC.
                    Rtmp(args[1], args[2], int.Parse(args[3]), args[4], args[5], args.Length == 7 ? args[6] : "aac");
                    return 0;
                case "hls" when args.Length == 3 || args.Length == 4:
                    // A null cueSeconds tells Hls to add no CUE metadata.
                    Hls(args[1], args[2], args.Length == 4 ? args[3] : null);
                    return 0;
                default:
                    Console.Error.WriteLine("usage: aac <in.wav> <out.aac> | mp3 <in.wav> <out.mp3>\n" +
                        "  | hls <in.wav> <outDir> [cueSeconds]\n" +
                        "  | rtmp <in.wav> <host> <port> <app> <stream> [aac|mp3]\n" +
                        "  | lua <script.lua> <function> <callback> tcpserver:PORT|tcpclient:HOST:PORT|watch:DIR|timer:MS|axia|zetta:HOST:PORT[:ID,...]");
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
                // ADTS framing gives every AAC frame its own header, so the decode loop below can
                // cut the file at arbitrary byte offsets.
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
                // The file is fed to the decoder in fixed 1024-byte slices, whatever the frame
                // boundaries are. A 2500-byte file goes in as 1024, 1024 and 452 bytes, and after
                // each slice all the PCM the decoder has ready is drained.
                for (int offset = 0; offset < aac.Length; offset += chunk.Length)
                {
                    int count = Math.Min(chunk.Length, aac.Length - offset);
                    Buffer.BlockCopy(aac, offset, chunk, 0, count);
                    decoder.Decode(chunk, 0, count);
                    var decoded = new byte[decoder.Count];
                    decoder.Read(decoded, 0, decoded.Length);
                    pcm.Write(decoded, 0, decoded.Length);
                }
                // The PCM is held in memory until now because decoder.WaveFormat is read only
                // after all the decoding has run.
                using (var writer = new WaveFileWriter(outAac + ".wav", decoder.WaveFormat))
                {
                    // MemoryStream.WriteTo copies the whole buffer whatever the stream's position
                    // is, so the PCM needs no rewind.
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
                // Flush returns the encoder's remaining bytes and sets size to how many of them
                // are valid.
                int size = 0;
                output.Write(encoder.Flush(ref size), 0, size);
                encoder.Dispose();
            }
            Console.WriteLine($"wrote {outMp3}");
        }

        /// <summary>
        /// Runs a script on the data of one channel, printing what the engine reports, until Enter
        /// </summary>
        private static void Lua(string scriptFile, string function, AvailableCallbacks callback, string channelSpec)
        {
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            Engine.Logger = LogManager.GetLogger(typeof(Program));

            // The spec "zetta:host:5000:3,7" splits into spec[1]="host", spec[2]="5000" and site
            // ids 3 and 7, each with an empty name. Without a fourth field, zetta gets an empty
            // site list.
            string[] spec = channelSpec.Split(':');
            IDataChannelReceive channel = spec[0] switch
            {
                "tcpserver" => new TcpRxServerDataChannel { Name = channelSpec, Port = int.Parse(spec[1]) },
                "tcpclient" => new TcpRxClientDataChannel { Name = channelSpec, IPAddress = Dns.GetHostAddresses(spec[1])[0], Port = int.Parse(spec[2]) },
                "watch" => new FileWatcherDataChannel(spec[1], "*") { Name = channelSpec, isEnabled = true },
                "timer" => new EventTimerDataChannel { Name = channelSpec, Interval = int.Parse(spec[1]) },
                "axia" => new AxiaRxDataChannel(),
                "zetta" => new ZettaClientDataChannel { Name = channelSpec, IPAddress = spec[1], Port = int.Parse(spec[2]),
                    myzettasites = spec.Length > 3 ? spec[3].Split(',').Select(id => new zettaSite("", int.Parse(id))).ToList() : new List<zettaSite>() },
                _ => throw new ArgumentException("unknown channel " + channelSpec)
            };

            var engine = new Engine();
            // The handlers are attached before any channel or script starts, so that output from
            // the start-up script is printed too.
            engine.LuaDebugMessage += (s, message) => Console.WriteLine($"Log: {message}");
            engine.EmailEvent += (s, e) => Console.WriteLine($"Email to {e.ToAddress}: {e.Subject} - {e.MessageBody}");
            engine.DataReceivedLogEvent += (s, e) => Console.WriteLine($"Live log: {e.DataChannelName} from {e.Source}: {e.DataReceivedString}");

            string script = File.ReadAllText(scriptFile);
            engine.AddReceiver(channel);
            engine.AddScript(new ScriptState { FunctionName = function, Script = script, Enabled = true, Callback = callback });
            // A script that defines onstart or onstop besides the chosen function has each of
            // those hooks registered as a separate, enabled entry.
            foreach (string hook in new[] { "onstart", "onstop" })
            {
                if (hook != function && script.Contains("function " + hook))
                    engine.AddScript(new ScriptState { FunctionName = hook, Script = "", Enabled = true, DataReceiverId = 0 }); // bound to no channel
            }
            // The channel is connected before the start-up scripts run.
            channel.Connect();
            engine.RunStartUpScript();

            Console.WriteLine($"running {function} on {channelSpec}; press Enter to stop");
            Console.ReadLine();
            engine.Dispose();
        }

        /// <summary>
        /// Publishes a WAV file in real time to an RTMP server, with a title metadata
        /// </summary>
        private static void Rtmp(string inWav, string host, int port, string app, string stream, string codec)
        {
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            RTMPPackager.Logger = LogManager.GetLogger(typeof(Program));

            using (var reader = new WaveFileReader(inWav))
            {
                var packager = new RTMPPackager("example") { InternallyTriggered = true };
                packager.Profile = codec == "mp3" ? CodecProfile.MP3 : CodecProfile.AACLC;
                packager.Bitrate = 128000;
                packager.Init(reader);
                var socket = new RTMPSocket { Id = 1, Name = "example", Host = host, Port = port, PublishPath = app, StreamName = stream };
                packager.AddOutput(socket);
                packager.Play();

                // This waits at most 100 × 100 ms = 10 s for publishing and carries on either way;
                // the state printed below shows which case happened.
                for (int i = 0; i < 100 && socket.State != RTMPSocket.ClientState.STATE_PUBLISHING; i++)
                    Thread.Sleep(100);
                packager.SetMetadata("title", Path.GetFileNameWithoutExtension(inWav));
                Console.WriteLine($"publishing {inWav} to rtmp://{host}:{port}/{app}/{stream}: {socket.State}");

                // Sleeps for the audio not yet read. For a 60 s file read up to 2 s, that is 58 s,
                // which lets the real-time packager reach the end before Stop.
                Thread.Sleep(reader.TotalTime - reader.CurrentTime);
                packager.Stop();
                // Allows up to 60 × 100 ms = 6 s for the socket to reach STATE_STOPPED before the
                // reader is disposed.
                for (int i = 0; i < 60 && socket.State != RTMPSocket.ClientState.STATE_STOPPED; i++)
                    Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Packages a WAV file into HLS (AAC-LC 64k and MP3 128k) in a directory, marking an ad break of cueSeconds after the first segment
        /// </summary>
        private static void Hls(string inWav, string outDir, string cueSeconds)
        {
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            HLSPackager.Logger = LogManager.GetLogger(typeof(Program));

            using (var reader = new WaveFileReader(inWav))
            {
                var packager = new HLSPackager("example");
                // Gives enough segments to hold the whole file. A 95 s file with 10 s segments
                // gets 9 + 1 = 10.
                packager.MediaSegmentCount = (int)(reader.TotalTime.TotalSeconds / packager.MediaSegmentDuration.TotalSeconds) + 1;
                packager.Init(reader);
                packager.AddEncoding(CodecProfile.AACLC, 64000);
                packager.AddEncoding(CodecProfile.MP3, 128000);
                var output = new HLSFileOutput(outDir) { Name = "files" };
                output.Init();
                packager.AddOutput(output);

                // The number of PCM bytes in one segment. Ten seconds of 44.1 kHz 16-bit stereo is
                // 10 × 176400 = 1764000 bytes.
                int segmentBytes = (int)(packager.MediaSegmentDuration.TotalSeconds * reader.WaveFormat.AverageBytesPerSecond);
                // One segment is encoded before the CUE is set, so the ad break falls after the
                // first segment and not at the start.
                packager.EncodeBytes(segmentBytes);
                if (cueSeconds != null)
                    packager.SetMetadata("CUE", cueSeconds);
                // Each call is sized as one segment, and the loop runs until the reader's position
                // reaches its length.
                while (reader.Position < reader.Length)
                    packager.EncodeBytes(segmentBytes);
            }
            // the file output writes asynchronously: wait until the files have stopped growing
            for (long size = -1; size != DirectorySize(outDir); Thread.Sleep(500))
                size = DirectorySize(outDir);
            Console.WriteLine($"wrote {outDir}/example.m3u8");
        }

        private static long DirectorySize(string directory)
        {
            // Only files directly in the directory are counted, not those in subdirectories.
            return new DirectoryInfo(directory).GetFiles().Sum(file => file.Length);
        }

        private static void WriteFrames(IAudioEncoder encoder, Stream output)
        {
            int size = 0, consumed = 0;
            do
            {
                // The encoder sets size to the bytes of frame that are valid and consumed to the
                // input it took. Only the bytes of frame up to size are written.
                byte[] frame = encoder.EncodeFrame(ref size, ref consumed);
                // The loop goes on while either count is nonzero, so a call that consumes input
                // but returns no bytes yet does not end it.
                output.Write(frame, 0, size);
            } while (size > 0 || consumed > 0);
        }
    }
}
