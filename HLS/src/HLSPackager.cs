/*
 * Packages a 16-bit PCM wave source into HLS audio renditions. Each call to EncodeBytes, made
 * either by an internal 100 ms timer or by the caller, reads a chunk from the source and copies it
 * into every enabled encoder's buffered provider. Once a segment's worth of bytes has gathered,
 * Package has each encoder cut a segment and writes each encoder's playlist to every enabled
 * output. Encoders and outputs live in id-keyed dictionaries guarded by one lock, and outputs
 * subscribe to each encoder's SegmentChanged event. Marking state and an SCTE-35 message shorten
 * segments to line up with a cue period and pass its duration and position to the encoders. Init
 * must run before Play or EncodeBytes, because both read the source format.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.Linq;
using CalsaNiaPrototypes;
using System.Collections.Concurrent;
using FDKAAC;
using log4net;
using HLS.SCTE35;
using CCSTimer;
using System.Xml.Linq;
using L = log4net.LogManager;
using Newtonsoft.Json;

namespace HLS
{
    public class HLSPackager: IPackager
    {
        public static log4net.ILog Logger { get; set; }

        /// <summary>
        /// Set only by Init, after any float-to-16-bit conversion; stays null until then.
        /// </summary>
        private IWaveProvider sourceStream;
        /// <summary>
        /// Chunk length per timer tick; at 176400 bytes/s (44.1 kHz stereo 16-bit) one tick reads
        /// 100 * 176400 / 1000 = 17640 bytes.
        /// </summary>
        public static readonly int MSPerEncode = 100;
        private CCSTimer.QueueTimer encodeTimer;

        public bool Enabled { get; set; } = false;

        public string Name { get; private set; }

        [JsonIgnore]
        public bool InternallyTriggered { get; set; } = false;

        /// <summary>
        /// Sized to one full segment, so a single read in EncodeBytes, which never crosses a
        /// segment boundary, always fits.
        /// </summary>
        private byte[] readBuffer;
        /// <summary>
        /// Length of the current cue period in source bytes; zero means no timed marking is in
        /// progress.
        /// </summary>
        private int markingBytes = 0;
        /// <summary>
        /// Bytes of the cue period not yet packaged; Package lowers it by each finished segment and
        /// clears marking once it reaches zero or below.
        /// </summary>
        private int markingBytesRemaining = 0;
        /// <summary>
        /// Bytes fed into the segment being built; Package resets it to zero.
        /// </summary>
        private int segmentByteCount;
        /// <summary>
        /// Source bytes per full segment: AverageBytesPerSecond times segment seconds, e.g. 176400
        /// * 5 = 882000.
        /// </summary>
        private int inputBytesPerSegment;
        private SCTE35.Scte35 scte35Message;
        private Dictionary<int, HLSEncoder> encoders = new Dictionary<int, HLSEncoder>();
        private Dictionary<int, IHLSOutput> outputs = new Dictionary<int, IHLSOutput>();

        private string Title;

        /// <summary>
        /// Keeps a timestamped history of CUE and TITLE values; AddToHistory also caps it at 50
        /// entries.
        /// </summary>
        public TimeLimitedQueue<Tuple<DateTime, string, string>> MetadataHistory { get; set; } =
            new TimeLimitedQueue<Tuple<DateTime, string, string>>(7, (Tuple<DateTime, string, string> tuple) => tuple.Item1);

        private bool markSegments = false;

        public bool MarkSegments 
        {
            get { return markSegments; }
            // When the value changes while running, Package is called first, so the partial
            // segment built so far is cut using the old flag and the new state starts on a segment
            // boundary.
            set
            {
                if (value == markSegments)
                {
                    return;
                }
                if(Enabled)
                {
                    Package();
                }
                else
                {
                    // When stopped, turning marking on or off discards the stored SCTE-35 message,
                    // so the next cue builds a fresh one.
                    scte35Message = null;
                }
                markSegments = value;
            }
        }
        [JsonIgnore]
        public TimeSpan MediaSegmentDuration
        {
            get { return mediaSegmentDuration; }
            set
            {
                mediaSegmentDuration = value;
                
                Logger?.Info("[HLSPackager] -[" + Name + "] - set media segment duration " + mediaSegmentDuration);
                if(sourceStream != null)
                {
                    // Recalculates the segment size in bytes and reallocates the read buffer;
                    // before Init there is no source format, so only the encoders are updated.
                    inputBytesPerSegment = (int)(sourceStream.WaveFormat.AverageBytesPerSecond * mediaSegmentDuration.TotalSeconds);
                    readBuffer = new byte[inputBytesPerSegment];
                }
                foreach (var encoder in encoders.Values.ToList())
                {
                    encoder.MediaSegmentDuration = mediaSegmentDuration;    
                }
            }
        }
        public int MediaSegmentCount
        {
            get
            {
                return mediaSegmentCount;
            }
            set
            {
                mediaSegmentCount = value;
                
                Logger?.Info("[HLSPackager] -[" + Name + "] - set media segment count " + mediaSegmentCount);
                foreach (var encoder in encoders.Values.ToList())
                {
                    encoder.SegmentCount = mediaSegmentCount;
                }
            }
        }
        public int Id { get; set; } = -1;

        public  HLSEncoder[] Encoders
        {
            get
            {
                return encoders.Values.ToArray();
            }
        }
        public IHLSOutput[] Outputs
        {
            get
            {
                return this.outputs.Values.ToArray();
            }
        }

        private TimeSpan mediaSegmentDuration = TimeSpan.FromSeconds(5);

        private uint spliceEventID = 1;

        // make sure we don't get interleaved access
        private readonly object _encodeMutex = new object();

        private int mediaSegmentCount = 10;
        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public HLSPackager(string Name)
        {
            this.Name = Name;
            Logger?.Info("[HLSPackager] -[" + Name + "] - created " + mediaSegmentDuration);
        }

        public void GenerateSCTE35(double duration)
        {
            // The section header is built once and reused; later cues only replace the splice
            // command.
            if (scte35Message == null)
            {
                scte35Message = new Scte35();
                // Type 5 is the SCTE-35 splice insert command, which matches the
                // SpliceCommandInsert assigned below.
                scte35Message.SpliceInfoSection.SpliceCommandType = 5;
                // We're not creating a real scte we just use the reserved 0xFFF imediate
                //https://www.scte.org/WorkingDocs/SCTEGroups/Forms/Registry/I16r1r7_SCTE35_Registed.htm#:~:text=0x0FFF%20(4095)%20Reserved%20for%20proprietary%20use
                scte35Message.SpliceInfoSection.Tier = 4095;
                scte35Message.SpliceInfoSection.SectionLength = 37;
                scte35Message.SpliceInfoSection.PTSAdjustment = 0;
            }
            // Break duration is in 90 kHz clock ticks, so a 30 s cue gives 2700000; the event id
            // rises with each cue, and its low byte is also used as AvailNum.
            scte35Message.SpliceInfoSection.SpliceCommand 
                = new SpliceCommandInsert
                {
                    BreakDuration = new BreakDuration((ulong)(duration*90000),true),
                    SpliceEventID = spliceEventID,
                    OutOfNetworkIndicator = true,
                    ProgramSpliceFlag = true,
                    DurationFlag = true,
                    UniqueProgramID = 0,
                    AvailNum = (byte)spliceEventID,
                    AvailsExpected =0
                };
            spliceEventID++;

            // The command length must be set before Encode, because it is part of the encoded
            // section.
            scte35Message.SpliceInfoSection.SpliceCommandLength = (ushort)scte35Message.SpliceInfoSection.SpliceCommand.ToByteArray().Length;
            byte[] infoSection = scte35Message.SpliceInfoSection.Encode();

            // The CRC covers the encoded section without its last 4 bytes, which are the CRC field
            // itself.
            byte[] output = new byte[infoSection.Length-4];
            Buffer.BlockCopy(infoSection, 0, output, 0, infoSection.Length-4);
            scte35Message.SpliceInfoSection.Crc32 = SCTE35.CrcMpeg.CalculateChecksumComcast(output);
        }

        /// <summary>
        /// Encoder names embed the packager name (see AddEncoding), so a text replace carries the
        /// new name into each of them. The packager is stopped around the change and restarted only
        /// if it was running, and the master playlist is then written under the new name.
        /// </summary>
        public void Rename(string Name)
        {
            Logger?.Info("[HLSPackager] -[" + Name + "] - renaming packager to " + Name + " child encoders will also be renamed");
            bool EnabledState = Enabled;
            if (Enabled)
            {
                Stop();
            }
            foreach (var encoder in encoders.Values)
            {
                encoder.Name = encoder.Name.Replace(this.Name, Name);                
            }
            this.Name = Name;
            if (EnabledState)
            {
                Play();
            }
            RefreshMasterPlaylist();
        }

        /// <summary>
        /// Cuts the current segment in every enabled encoder and republishes each encoder's
        /// playlist to every enabled output. When marking is in progress, each encoder gets the cue
        /// length and the offset into the cue in seconds. With a 10 s cue (1764000 bytes at 176400
        /// bytes/s) and 882000 bytes remaining, the encoders get a duration of 10 and a position of
        /// 5; otherwise both are -1.
        /// </summary>
        private void Package()
        {
            lock (_encodeMutex)
            {
                double positionSecs = 0d;
                if (markingBytes > 0)
                {
                    positionSecs = (double)(markingBytes - markingBytesRemaining) / sourceStream.WaveFormat.AverageBytesPerSecond;
                }

                foreach (var encoder in encoders.Values.ToList())
                {
                    if (encoder.Enabled)
                    {
                        if (markingBytes > 0)
                            encoder.Package(markSegments,
                                (double)markingBytes / sourceStream.WaveFormat.AverageBytesPerSecond,
                                positionSecs, scte35Message);
                        else
                            encoder.Package(markSegments, -1.0, -1.0, scte35Message);

                        foreach (var output in outputs.Values.ToList())
                        {
                            if (output.Enabled)
                            {
                                output.WritePlaylist(encoder.Name + ".m3u8", encoder.GetPlaylist());
                            }
                        }
                    }
                }

                // Counts down the cue by the bytes just packaged. The field is cleared directly
                // rather than through MarkSegments, because the setter would call Package again.
                if (markingBytes > 0)
                {
                    markingBytesRemaining = markingBytesRemaining - segmentByteCount;
                    if (markingBytesRemaining <= 0)
                    {
                        markingBytes = 0;
                        markingBytesRemaining = 0;
                        markSegments = false;
                    }
                }
                segmentByteCount = 0;
            }
        }
        
        /// <summary>
        /// Returns -1 for an undefined profile and throws if an encoder with the same profile and
        /// bitrate already exists. The name has the form "{packager}_{codec}_{bitrate}", e.g.
        /// "radio_MP3_128". Playlist file names come from it, and Rename depends on the packager
        /// name being a part of it.
        /// </summary>
        public int AddEncoding(CodecProfile profile, int Bitrate)
        {
            if(profile == CodecProfile.undefined)
            {
                return -1;                
            }

            string codec;
            if(profile == CodecProfile.MP3)
            {
                codec = "MP3";
            }
            else
            {
                codec = CodecProfileLookup.ProfileToFDKMode(profile).ToString();
            }

            string name = string.Format("{0}_{1}_{2}", Name, codec, Bitrate);
            Logger?.Info("[HLSPackager] -[" + Name + "] -  adding encoder " + name);
            if (encoders.Values.Any(encoder => encoder.Profile == profile && encoder.Bitrate == Bitrate))
            {
                throw new Exception("Encoder already exists");
            }
            
            HLSEncoder NewEncoder = new HLSEncoder(name, profile, Bitrate);
            NewEncoder.MediaSegmentDuration = mediaSegmentDuration;
            NewEncoder.Id = GetNextEncoderId();
            NewEncoder.SegmentCount = mediaSegmentCount;
            lock (_encodeMutex)
            {
                // If Init has not run yet, the encoder has no source; EncodeBytes gives it one on
                // its first pass.
                if(sourceStream !=null)
                {
                    NewEncoder.Init(new BufferedWaveProvider(sourceStream.WaveFormat) { DiscardOnBufferOverflow = true, ReadFully = false });
                }
                encoders.Add(NewEncoder.Id, NewEncoder);
                foreach (var output in outputs.Values)
                {
                    // Every existing output is subscribed to the new encoder's segment events,
                    // just as AddOutput subscribes a new output to all existing encoders.
                    NewEncoder.SegmentChanged += output.SegmentChangedEventHandler;
                }
            }
            RefreshMasterPlaylist();
            return NewEncoder.Id;
        }

        /// <summary>
        /// Ids are the highest key plus one: keys {1, 3} give 4. An id below the maximum is never
        /// reused, but deleting the highest one frees it again.
        /// </summary>
        private int GetNextEncoderId()
        {
            if (encoders.Count() > 0) 
            { 
                return encoders.Keys.Max()+1; 
            }
            return 1;
        }

        private int GetNextOutputId()
        {
            if (outputs.Count() > 0)
            {
                return outputs.Keys.Max() + 1;
            }
            return 1;
        }

        /// <summary>
        /// Unknown ids are ignored. The encoder is removed under the lock so EncodeBytes and
        /// Package cannot use it while it is being disposed, and its media playlist is removed from
        /// every output.
        /// </summary>
        public void DeleteEncoding(int encoderId)
        {
            lock (_encodeMutex)
            {
                if (encoders.ContainsKey(encoderId))
                {
                    var encoder = encoders[encoderId];
                    Logger?.Info("[HLSPackager] -[" + Name + "] - removing encoder " + encoder.Name);
                    encoders.Remove(encoderId);
                    encoder.Dispose();

                    foreach (var output in outputs.Values.ToList())
                    {
                        output.RemovePlaylist(encoder.Name + ".m3u8");
                    }
                }
            }
            RefreshMasterPlaylist();
        }

        public void AddOutput(IHLSOutput Output)
        {
            lock (_encodeMutex)
            {
                Logger?.Info("[HLSPackager] -[" + Name + "] - adding output " + Output.Name);
                Output.Id = GetNextOutputId();
                outputs.Add(Output.Id, Output);

                foreach (var encoder in encoders.Values.ToList())
                {
                    encoder.SegmentChanged += Output.SegmentChangedEventHandler;
                }
            }
            RefreshMasterPlaylist();


        }

        public void DeleteOutput(int OutputId)
        {
            lock (_encodeMutex)
            {
                // The dictionary indexer throws KeyNotFoundException for an unknown id.
                var output = outputs[OutputId];
                Logger?.Info("[HLSPackager] -[" + Name + "] - removing output " + output.Name);
                outputs.Remove(OutputId);

                foreach (var encoder in encoders.Values.ToList())
                {
                    // Unsubscribing stops encoders from raising segment events on the removed
                    // output.
                    encoder.SegmentChanged -= output.SegmentChangedEventHandler;
                }
            }
            RefreshMasterPlaylist();
        }

        public void Play()
        {
            // When externally triggered, only the flag is set; the caller must then drive
            // EncodeBytes.
            Enabled = true;
            Logger?.Info("[HLSPackager] -[" + Name + "] - starting packager " + (InternallyTriggered?"self timed":"externally triggered"));
            if(InternallyTriggered)
            {
                encodeTimer = new CCSTimer.QueueTimer();
                // Each tick reads 100 ms of audio from the source; sourceStream must already be
                // set by Init.
                encodeTimer.TimerTick += () => EncodeBytes(MSPerEncode * sourceStream.WaveFormat.AverageBytesPerSecond / 1000);
                encodeTimer.Start((uint)MSPerEncode, (uint)MSPerEncode);
            }
        }
        
        public void Stop()
        {
            Enabled = false;
            Logger?.Info("[HLSPackager] -[" + Name + "] - stoping packager");
            if (encodeTimer != null)
            {
                encodeTimer.Stop();
                encodeTimer = null;
            }
            // Raised on every Stop, including the one inside Rename and Dispose.
            PlaybackStopped?.Invoke(this, new StoppedEventArgs());

        }
        
        private void RefreshMasterPlaylist()
        {
            Logger?.Info("HLS Packager:" + Name + " - refreshing master playlist");
            // The master playlist is rebuilt from the header plus the MasterDetails entry of each
            // enabled encoder, then written as "{Name}.m3u8" to each enabled output.
            string masterPlaylist = "#EXTM3U\r\n#EXT-X-VERSION:3\r\n";

            foreach (var encoder in encoders.Values.ToList())
            {
                if (encoder.Enabled)
                {
                    masterPlaylist += encoder.MasterDetails;
                }
            }

            foreach (var output in outputs.Values.ToList())
            {
                if (output.Enabled)
                {
                    output.WritePlaylist(Name + ".m3u8", masterPlaylist);
                }
            }
        }

        public void Init(IWaveProvider waveProvider)
        {
            WaveFormat format = waveProvider.WaveFormat;
            // Float input is converted to 16-bit PCM, so the checks below and all encoders see the
            // converted format.
            if (format.Encoding == WaveFormatEncoding.IeeeFloat)
            {
                waveProvider = waveProvider.ToSampleProvider().ToWaveProvider16();
                format = waveProvider.WaveFormat;
            }

            // Accepts only 16-bit PCM with at most 7 channels and one of the listed sample rates;
            // anything else is logged and throws FormatException.
            if(format.BitsPerSample!=16 
                 || format.Channels > 7 
                 || format.Encoding!=WaveFormatEncoding.Pcm
                 || (format.SampleRate != 8000 &&
                     format.SampleRate != 11025 &&
                     format.SampleRate != 12000 &&
                     format.SampleRate != 16000 &&
                     format.SampleRate != 22050 &&
                     format.SampleRate != 24000 &&
                     format.SampleRate != 32000 &&
                     format.SampleRate != 44100 &&
                     format.SampleRate != 48000 &&
                     format.SampleRate != 64000 &&
                     format.SampleRate != 88200 &&
                     format.SampleRate != 96000
                 ) 
            )
            {
                Logger?.Error("[HLSPackager] -[" + Name +"] - Source Wave format not supported");
                throw new FormatException("Wave Format of source not supported");
            }

            sourceStream = waveProvider;
            inputBytesPerSegment = (int)(sourceStream.WaveFormat.AverageBytesPerSecond * mediaSegmentDuration.TotalSeconds);
            readBuffer = new byte[inputBytesPerSegment];

            // Every existing encoder gets a fresh buffer in the source format, which drops any
            // audio buffered before.
            foreach (var encoder in encoders.Values.ToList())
            {
                encoder.Init(new BufferedWaveProvider(waveProvider.WaveFormat) { DiscardOnBufferOverflow = true, ReadFully = false });
            }

        }
        /// <summary>
        /// Uses local time; an end time in the past gives a non-positive period, which
        /// MarkSegmentsForPeriod ignores.
        /// </summary>
        public void MarkSegmentsTillTime(DateTime end)
        {
            MarkSegmentsForPeriod(end - DateTime.Now);
        }
        public void MarkSegmentsForPeriod(int periodMs)
        {
            MarkSegmentsForPeriod(TimeSpan.FromMilliseconds(periodMs));
        }
        /// <summary>
        /// Setting MarkSegments first cuts any partial segment while running, so the cue period
        /// counts from a segment boundary. Byte length: 30 s at 176400 bytes/s gives 5292000. Needs
        /// Init to have run.
        /// </summary>
        public void MarkSegmentsForPeriod(TimeSpan period)
        {
            if(period <= TimeSpan.Zero)
                return;
            
            Logger?.Info("HLS Packager:" + Name + " - Begin marking segments for " + period.TotalSeconds.ToString("f2"));

            MarkSegments = true;
            markingBytes = (int)(period.TotalSeconds * sourceStream.WaveFormat.AverageBytesPerSecond);
            markingBytesRemaining = markingBytes;
            GenerateSCTE35(period.TotalSeconds);
        }
        /// <summary>
        /// Reads the requested bytes in pieces that each stop at the current segment's end, feeds
        /// each piece to every enabled encoder under the lock, and packages when the segment is
        /// full. During a cue, a segment is capped by the remaining cue bytes. With 5 s segments
        /// and a 7 s cue, the first segment is 882000 bytes and the next only 352800 (2 s), so a
        /// segment boundary falls at the cue's end.
        /// </summary>
        public void EncodeBytes(int ByteCount)
        {
            while (ByteCount > 0)
            {
                int segmentSizeBytes = Math.Min(inputBytesPerSegment, markingBytesRemaining>0? markingBytesRemaining : inputBytesPerSegment);
                int bytesToRead = Math.Min(ByteCount, segmentSizeBytes - segmentByteCount);

                var actualRead = sourceStream.Read(readBuffer, 0, bytesToRead);
                ByteCount -= actualRead;
                segmentByteCount += actualRead;

                // A short read is logged but still used; a zero read ends the loop so an empty
                // source does not spin forever.
                if(actualRead != bytesToRead)
                {
                    Logger?.Error("[HLSPackager] -[" + Name + "] - Input buffer underfilled");
                    if (actualRead == 0)
                        break;
                }

                lock (_encodeMutex)
                {
                    foreach (var encoder in encoders.Values.ToList())
                    {
                        // Encoders added before Init get their source buffer here on first use.
                        if(encoder.SourceProvider == null)
                        {
                            encoder.Init(new BufferedWaveProvider(sourceStream.WaveFormat) { DiscardOnBufferOverflow = true, ReadFully = false });
                        }
                        if (encoder.Enabled)
                        {
                            ((BufferedWaveProvider)encoder.SourceProvider).AddSamples(readBuffer, 0, actualRead);
                            encoder.EncodeBytes(actualRead);
                        }
                    }
                }
                if (segmentByteCount >= segmentSizeBytes)
                {
                    Package();
                }
            }
        }
        
        /// <summary>
        /// Stops the timer and disposes each encoder; outputs are left as they are.
        /// </summary>
        public void Dispose()
        {
            Logger?.Info("[HLSPackager] -[" + Name + "] -  Disposing");
            Stop();
            foreach (var encoder in encoders.Values.ToList())
            {
                encoder.Dispose();
            }
        }

        /// <summary>
        /// CUE takes "TRUE..." to mark with no time limit until turned off, "0" or non-numeric text
        /// to stop marking, or a number of seconds to mark for that period. Negative numbers fall
        /// into MarkSegmentsForPeriod, which ignores them. The number is parsed with the current
        /// culture. Only CUE and TITLE are recorded; other keys are ignored.
        /// </summary>
        public void SetMetadata(string key, string value)
        {
            switch (key.ToUpperInvariant())
            {
                case "CUE":
                    if (value.ToUpperInvariant().StartsWith("TRUE"))
                    {
                        MarkSegments = true;
                    }
                    else
                    {
                        if ((value == "0") || !double.TryParse(value, out double seconds))
                        {
                            MarkSegments = false;
                        }
                        else
                        {
                            MarkSegmentsForPeriod(TimeSpan.FromSeconds(seconds));
                        }
                    }
                    AddToHistory(key, value);
                    break;
                case "TITLE":
                    Title = value;
                    AddToHistory(key, value);
                    break;
                default:
                    break;
            }
        }

        private void AddToHistory(string key, string value)
        {
            MetadataHistory.Enqueue(Tuple.Create(DateTime.Now, key, value));
            while (MetadataHistory.Count > 50) MetadataHistory.Dequeue();
        }

        /// <summary>
        /// CUE returns the flag as "True" or "False"; unknown keys return an empty string.
        /// </summary>
        public string GetMetadata(string key)
        {
            switch(key.ToUpperInvariant())
            {
                case "CUE":
                    return MarkSegments.ToString();
                case "TITLE":
                    return Title;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Applies the entries one by one in enumeration order, so a later CUE entry overrides an
        /// earlier one's effect.
        /// </summary>
        public void SetMetadata(Dictionary<string, string> metadata)
        {
            foreach(KeyValuePair<string, string> kv in metadata)
            {
                SetMetadata(kv.Key, kv.Value);
            }
        }
    }
}
