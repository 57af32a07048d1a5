using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using NAudio.Wave;
using FDKAAC;
using CCSTimer;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using CalsaNiaPrototypes;
using LameDLLWrap;
using log4net;

namespace RTMP
{
    //DESIGN
    /*
    RTMPPackager - 
    An implementaion of IPackager that takes in audio frames and outputs them to one or multiple RTMP Sockets.
    Handles the management of the RTMP Sockets which it holds as RTMPConnections.
    
    The packager holds the encoder, It is provided raw PCM data.
    The packager sends out frames based on configured codec packet size.
    */
    public class RTMPPackager : IPackager, IEncoder
    {
        /// <summary>
        /// Bytes per tick are MSPerEncode * AverageBytesPerSecond / 1000. For example, 50 ms of 48
        /// kHz 16-bit stereo (192000 B/s) is 9600 bytes.
        /// </summary>
        public static readonly int MSPerEncode = 50;
        public static ILog Logger { get; set; }

        private Dictionary<int, RTMPSocket> rtmpSockets = new Dictionary<int, RTMPSocket>();
        public RTMPSocket[] RTMPSockets => rtmpSockets.Values.ToArray();

        [JsonIgnore]
        public int Id { get; set; } = -1;

        #region Configuration
        [JsonConverter(typeof(StringEnumConverter))]
        CodecProfile profile = CodecProfile.undefined;
        public CodecProfile Profile { get => profile; set { if (profile != value) { profile = value; ConfigureEncoder(); } } }  //can't be protected, used by the AACConverter..

        int bitrate = (-1);
        public int Bitrate { get => bitrate; set { if (bitrate != value) { bitrate = value; ConfigureEncoder(); } } }

        public string Name { get; set; }

        [JsonIgnore]
        public bool InternallyTriggered { get; set; }

        public bool Enabled { get; private set; }        
        #endregion

        public long ReadCount;

        //audio properties
        private double _frameTime;
        private double _frameRemainder;
        private int _byteRemainder; //bytes a call consumed beyond its ByteCount, counted against the next call

        IAudioEncoder Encoder; //the encoder in the current packager configuration
        IWaveProvider sourceStream; //source stream is kept so a newly configured encoder can be initialised with it
        QueueTimer encodeTimer;
        DateTime? markReturnTime; //after this date segment marking should actively return.
        Timer endTimer; //segment marking timer
        private Dictionary<string, object> codecMetaData;

        #region Metadata Support
        public void SetMetadata(string key, string value)
        {
            try
            {
                bool updated = false;
                foreach (RTMPSocket socket in rtmpSockets.Values)
                {
                    lock (socket.Metadata) //stop multithread collection modify
                    {
                        string curValue;
                        // A value counts as updated only when it is absent or different. The
                        // metadata is sent to each socket either way.
                        if (!socket.Metadata.TryGetValue(key, out curValue) || value != curValue)
                        {
                            updated = true;
                            socket.Metadata[key] = value;
                        }
                    }
                    socket.SendMetadata(false);
                }
                if (updated)
                    MetadataHistory.Enqueue(new Tuple<DateTime, string, string>(DateTime.Now, key, value));
            }
            catch (Exception ex)
            {
                Logger?.Warn($"Packager:{Name} - Failed to send metadata with exception:{ex.ToString()}");
            }
        }
        public void SetMetadata(Dictionary<string, string> keyValuePairs)
        {
            try
            {
                // A true value marks a key that differed on at least one socket, and only those
                // keys go into MetadataHistory.
                Dictionary<string, bool> keyIgnore = keyValuePairs.ToDictionary(kv => kv.Key, kv => false);

                foreach (RTMPSocket socket in rtmpSockets.Values)
                {
                    lock (socket.Metadata) //stop multithread collection modify
                    {
                        foreach (var kv in keyValuePairs)
                        {
                            string curValue;
                            if (!socket.Metadata.TryGetValue(kv.Key, out curValue) || kv.Value != curValue)
                            {
                                keyIgnore[kv.Key] = true; //Update the value if any socket had a different value
                                socket.Metadata[kv.Key] = kv.Value;
                            }
                        }
                    }
                    socket.SendMetadata(false);
                }
                foreach (var p in keyIgnore.Where(p => p.Value))
                {
                    //add only updated metadata
                    MetadataHistory.Enqueue(new Tuple<DateTime, string, string>(DateTime.Now, p.Key, keyValuePairs[p.Key]));
                }
                while(MetadataHistory.Count>50) MetadataHistory.Dequeue(); //keep max of 50 updates
            }
            catch (Exception ex)
            {
                Logger?.Warn($"Packager:{Name} - Failed to send metadata table with exception:{ex.ToString()}");
            }
        }

        /// <summary>
        /// Gets the current value of a metadata entry. Will return the value on the first socket if more than one exists.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetMetadata(string key)
        {
            // Throws when no socket is attached.
            KeyValuePair<int,RTMPSocket> firstSocket = rtmpSockets.First();
            lock (firstSocket.Value.Metadata)
                return rtmpSockets.Values.First().Metadata.TryGetValue(key,out var val)?val:null;
        }
        #endregion

        #region Segment Markers
        public TimeLimitedQueue<Tuple<DateTime, string, string>> MetadataHistory { get; set; } = new TimeLimitedQueue<Tuple<DateTime, string, string>>(7, tuple => tuple.Item1);
        #endregion

        public RTMPPackager(string Name)
        {
            this.Name = Name;
        }

        #region Codec Profile switching
        /// <summary>
        /// Uses the configured State to create and configure an encoder.
        /// </summary>
        public void ConfigureEncoder()
        {
            // Nothing is built until both a profile and a positive bitrate are set. The defaults
            // are undefined and -1.
            if (Profile == CodecProfile.undefined || bitrate < 1) return;

            var wasPlaying = Enabled;
            // Stop calls back into ConfigureEncoder. With Enabled already false, that inner call
            // does not restart playback, so the recursion ends there.
            Enabled = false;//prevent recursion into configure

            if (wasPlaying) Stop(); //no dynamics in encoding supported yet..

            if (Profile == CodecProfile.MP3)
                Encoder = new Mp3Encoder(Bitrate, true);
            else
                Encoder = new AacEncoder(CodecProfileLookup.ProfileToFDKMode(profile), bitrate, true) { TransportMux = FDKAAC.TransportMux.RAW };

            if (sourceStream != null)
                Encoder.Init(sourceStream);

            if (wasPlaying)
                Play();
        }
        #endregion

        #region Interface Methods
        public void Rename(string Name)
        {
            this.Name = Name;
        }
        public void Play()
        {
            // Milliseconds per encoded frame, with FrameSize in bytes. For example, 4096 bytes at
            // 176400 bytes/s gives 4096 / 176.4 = 23.22 ms.
            _frameTime = Encoder.FrameSize / (sourceStream.WaveFormat.AverageBytesPerSecond / 1000.0);
            Enabled = true;
            Logger?.Info($"Packager:{Name} - starting packager {(InternallyTriggered ? "self timed" : "externally triggered")}");

            if (InternallyTriggered)
            {
                encodeTimer = new QueueTimer();
                encodeTimer.TimerTick += () =>
                {
                    ReadCount += MSPerEncode * sourceStream.WaveFormat.AverageBytesPerSecond / 1000;
                    EncodeBytes(MSPerEncode * sourceStream.WaveFormat.AverageBytesPerSecond / 1000);
                };
                encodeTimer.Start((uint)MSPerEncode, (uint)MSPerEncode);
            }
            
            codecMetaData = new Dictionary<string, object>();
            codecMetaData.Add("duration", 0);
            // Profiles ordered below MP3 are treated as AAC, here and in AudioControlByte. 10 and
            // 2 are the FLV codec ids for AAC and MP3.
            codecMetaData.Add("audiocodecid", Profile < CodecProfile.MP3 ? 10 : 2); //AAC
            // Kilobits per second.
            codecMetaData.Add("audiodatarate", Encoder.BitRate/1000);
            codecMetaData.Add("audiosamplerate", sourceStream.WaveFormat.SampleRate);
            codecMetaData.Add("audiosamplesize", sourceStream.WaveFormat.BitsPerSample);
            codecMetaData.Add("stereo", sourceStream.WaveFormat.Channels == 2);
            codecMetaData.Add("Encoder", "CalsaNia");
            // Sockets connect only when playback starts. AddOutput connects later additions at
            // once, with the same codec metadata.
            foreach (var socket in rtmpSockets.Values)
            {
                socket.CodecMetaData = codecMetaData;
                socket.Connect();
            }
        }
        public void Stop()
        {
            Enabled = false;
            // Sockets are told not to reconnect.
            foreach (var rtmpSocket in rtmpSockets.Values) rtmpSocket.Disconnect(false);
            Logger?.Info($"Packager:{Name} - stopping packager");

            if (encodeTimer != null)
            {
                encodeTimer.Stop();
                encodeTimer = null;
            }
            // Rebuilds the encoder, so the next Play starts from fresh encoder state.
            this.ConfigureEncoder();
        }
        #endregion

        #region Additional public methods
        /// <summary>
        /// The Encoder must already exist, so Profile and Bitrate are set before Init. Float input
        /// is converted to 16-bit first. Anything else outside 16-bit PCM, one or two channels and
        /// the listed rates throws FormatException.
        /// </summary>
        public void Init(IWaveProvider waveProvider)
        {
            var format = waveProvider.WaveFormat;
            //AAC and MP3 require 16 bit format
            if (format.Encoding == WaveFormatEncoding.IeeeFloat)
            {
                waveProvider = waveProvider.ToSampleProvider().ToWaveProvider16();
                format = waveProvider.WaveFormat;
            }
            if (format.BitsPerSample != 16 || 
                format.Channels>2 || 
                format.Encoding!=WaveFormatEncoding.Pcm || 
                (format.SampleRate!=8000 &&
                format.SampleRate!= 11025&&
                format.SampleRate!= 12000&&
                format.SampleRate!= 16000&&
                format.SampleRate!= 22050&&
                format.SampleRate!= 24000&&
                format.SampleRate!= 32000&&
                format.SampleRate!= 44100&&
                format.SampleRate!= 48000&&
                format.SampleRate!= 64000&&
                format.SampleRate!= 88200&&
                format.SampleRate!= 96000))
            {
                Logger?.Error($"Packager:{Name} - Source Wave format not supported");
                throw new FormatException("Wave Format of source not supported");

            }

            sourceStream = waveProvider;
            Encoder.Init(sourceStream);
        }
        #endregion

        #region Output management
        public void AddOutput(RTMPSocket Output)
        {
            Logger?.Info($"Packager:{Name} - adding socket {Output.Name}");
            if (Enabled)
            {
                Output.CodecMetaData = codecMetaData;
                Output.Connect();
            }
            lock (rtmpSockets)
                rtmpSockets.Add(Output.Id, Output);
        }

        public void DeleteOutput(int Id)
        {
            if (rtmpSockets.TryGetValue(Id, out var rtmpSocket))
            {
                Logger?.Info($"Packager:{Name} - removing output {rtmpSocket.Name}");
                lock (rtmpSockets)
                    rtmpSockets.Remove(Id);
            }
            else
            {
                Logger?.Error($"Packager:{Name} - can't remove output {Id} doesn't exist");
            }
        }

        #endregion

        #region Marking Methods
        /// <summary>
        /// Mark all segments on the sockets controlled by this packager from now until the specified time
        /// </summary>
        /// <param name="end"></param>
        public void MarkSegmentsTillTime(DateTime end)
        {
            // A time that has already passed gives a non-positive period, which marks nothing.
            MarkSegmentsForPeriod(end-DateTime.Now);
        }
        /// <summary>
        /// Mark all segments on the sockets controlled by this packager from now to a specified time from now
        /// </summary>
        /// <param name="periodMs"></param>
        public void MarkSegmentsForPeriod(int periodMs)
        {
            MarkSegmentsForPeriod(TimeSpan.FromMilliseconds(periodMs));
        }
        /// <summary>
        /// Mark all segments on the sockets controlled by this packager from now to a specified time from now
        /// </summary>
        public void MarkSegmentsForPeriod(TimeSpan period)
        {
            Logger?.Info($"Packager:{Name} - Begin marking segments for {period.TotalSeconds:f2}");

            if (period <= TimeSpan.Zero) return;

            markReturnTime = DateTime.Now + period;
            endTimer?.Dispose(); // the newer mark replaces a pending one
            // One-shot: the period of -1 ms disables repetition, and the callback disposes its own
            // timer.
            endTimer = new Timer(_ =>
            {
                endTimer?.Dispose();
                endTimer = null;

            }, null, period, TimeSpan.FromMilliseconds(-1));
        }
        #endregion

        #region Frame Encoding + Send
        public void EncodeBytes(int ByteCount)
        {
            int encodedSize = 0;
            int consumed = 0;
            ByteCount -= _byteRemainder;
            while (ByteCount > 0)
            {
                byte[] encodedFrame;
                try
                {
                    // A call may consume input without producing a frame (encodedSize 0), and the
                    // loop then keeps feeding it.
                    encodedFrame = Encoder.EncodeFrame(ref encodedSize, ref consumed, false);
                    ByteCount -= consumed;
                    if (encodedSize == 0 && consumed == 0) break; //nothing encoded, prevent loop deadlock
                }
                catch (Exception ex)
                {
                    Logger?.Error($"Exception occurred during encoding {{e}}", ex);
                    break;
                }
                if (encodedSize != 0)
                {
                    // Held so that AddOutput and DeleteOutput cannot change the dictionary during
                    // the send.
                    lock (rtmpSockets)
                    {
                        foreach (RTMPSocket rtmpSocket in rtmpSockets.Values)
                        {
                            // Each socket receives the AAC config once, before its first frame.
                            // For MP3 only the flag is set.
                            if (!rtmpSocket.AudioSpecificConfigSet)
                            {
                                if (Encoder.GetType() == typeof(AacEncoder))
                                    rtmpSocket.SetSpecificConfig(((AacEncoder)Encoder).AudioSpecificConfig);
                                rtmpSocket.AudioSpecificConfigSet = true;
                            }
                            try
                            {
                                // Timestamps go out in whole milliseconds, and the fraction
                                // carries to the next send so their sum tracks real time. At 23.22
                                // ms per frame this sends 23, 23, 23, 23, then 24.
                                var deltaTime = _frameTime + _frameRemainder;
                                _frameRemainder = deltaTime - Math.Truncate(deltaTime);
                                rtmpSocket.SendAudio(encodedFrame, encodedSize, RTMPSocket.AudioControlByte(sourceStream.WaveFormat, profile), (uint)deltaTime);
                            }
                            catch (Exception ex)
                            {
                                Logger?.Error($"Exception occured while sending {encodedSize} bytes on {rtmpSocket.ToString()}", ex);
                            }
                        }
                    }
                }
            }
            // Only an overshoot is carried. For example, a call asked for 9600 bytes and three
            // 4096-byte reads consume 12288; ByteCount ends at -2688, so the next call asks for
            // 2688 fewer. A shortfall left by a break is dropped.
            _byteRemainder = Math.Max(-ByteCount, 0);
        }
        #endregion

        #region IDispose
        /// <summary>
        /// Stops the packager and disposes of unmanaged resources
        /// </summary>
        public void Dispose()
        {
            Logger?.Info($"Packager:{Name} - Disposing");
            Stop();
        }
        #endregion
    }
}
