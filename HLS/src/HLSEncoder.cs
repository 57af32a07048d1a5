/*
 * Turns PCM audio from a bound wave provider into a rolling set of HLS audio segments and the text
 * of their media playlist. After construction, Init binds the provider and sizes two swap buffers.
 * EncodeBytes then appends encoded frames to the active buffer, and Package closes the current
 * segment, stamps it with an ID3 timestamp and optional SCTE-35 cue data, and raises
 * SegmentChanged. Segments stay in CurrentSegments, which GetPlaylist renders, then in OldSegments
 * until they are reported as Removed. Changing Profile or Bitrate rebuilds the MP3 or AAC encoder.
 */
using CalsaNiaPrototypes;
using FDKAAC;
using HLS.SCTE35;
using LameDLLWrap;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Wave;

using System.Diagnostics;

namespace HLS {
    public class HLSEncoder : IEncoder, IDisposable{
        private bool disposed = false;
        public static ILog Logger { get; set; }


        public IWaveProvider SourceProvider {
            get { return waveProvider; }
        }

        public int Id { get; set; } = -1;
        public string Name { get; internal set; }
        public TimeSpan MediaSegmentDuration { get; internal set; }

        [JsonIgnore]
        public int CurrentSegmentIndex { get; private set; }

        [JsonIgnore]
        public Queue<HLSSegment> CurrentSegments = new Queue<HLSSegment>();

        /// <summary>
        /// Holds segments that have left the playlist but are not yet reported as Removed, so
        /// listeners keep them for another SegmentCount packages. With SegmentCount 10, segment 1
        /// leaves the playlist at the 11th Package and is removed at the 21st.
        /// </summary>
        [JsonIgnore]
        public Queue<HLSSegment> OldSegments = new Queue<HLSSegment>();

        public bool Enabled { get; internal set; } = true;

        [JsonIgnore]
        public int SegmentCount { get; set; } = 10;

        [JsonConverter(typeof(StringEnumConverter))]
        private CodecProfile profile = CodecProfile.undefined;

        private int bitrate = -1;

        public CodecProfile Profile {
            get {
                return profile;
            }
            set {
                if (profile != value) {
                    profile = value;
                    ConfigureEncoder();
                }
            }
        }

        public int Bitrate {
            get {
                return bitrate;
            }
            set {
                if (bitrate != value) {
                    bitrate = value;
                    ConfigureEncoder();
                }
            }
        }

        TimeSpan Runtime = TimeSpan.Zero;

        public event EventHandler<SegmentChangedEventArgs> SegmentChanged;

        public HLSEncoder(string Name, CodecProfile profile, int Bitrate) {
            HLSPackager.Logger?.Info($"[HLSEncoder] - {Name} - Created");
            MediaSegmentDuration = TimeSpan.FromSeconds(5.0);
            this.Name = Name;
            this.profile = profile;
            this.bitrate = Bitrate;
            ConfigureEncoder();
            Enabled = true;
        }

        /// <summary>
        /// Returns early until a defined profile and a positive bitrate are both known. Otherwise
        /// it clears Enabled and replaces the encoder: MP3 for the MP3 profile, ADTS-framed AAC for
        /// every other profile. It initialises the new encoder only if a provider is already bound.
        /// The constructor sets Enabled back after its own call, but a change through Profile or
        /// Bitrate leaves it false here.
        /// </summary>
        public void ConfigureEncoder() {
            if (profile == CodecProfile.undefined || bitrate <= 0) return;
            Enabled = false;
            Encoder?.Dispose();
            if (Profile == CodecProfile.MP3) {
                Encoder = new Mp3Encoder(Bitrate, false);
            } else {
                Encoder = new AacEncoder(CodecProfileLookup.ProfileToFDKMode(profile), bitrate, false) {
                    TransportMux = TransportMux.ADTS
                };
            }
            if (SourceProvider != null) Encoder.Init(SourceProvider);
        }

        IWaveProvider waveProvider;

        /// <summary>
        /// Sizes both buffers to two segment durations of source PCM bytes, so 5 s at 176400
        /// bytes/s gives 1,764,000 bytes each. Encoder must already exist, so profile and bitrate
        /// need to be valid before this call.
        /// </summary>
        public void Init(IWaveProvider waveProvider) {
            this.waveProvider = waveProvider;

            int middleByteLength = (int)(2 * MediaSegmentDuration.TotalSeconds * waveProvider.WaveFormat.AverageBytesPerSecond);
            middleBuffer = new byte[middleByteLength];
            middleBufferBackup = new byte[middleByteLength];
            Start = DateTime.Now;
            Runtime = TimeSpan.Zero;
            Encoder.Init(SourceProvider);
        }

        private IAudioEncoder Encoder { get; set; }

        [JsonIgnore]
        public string MasterDetails {
            get {
                if (Profile == CodecProfile.undefined) {
                    return "ERROR";
                }

                String profileCode;
                // Profiles ordered below MP3 are treated as AAC: the encoder is cast to
                // AacEncoder, and its mode is mapped to the object type number used in the
                // mp4a.40.N codec string.
                if (Profile < CodecProfile.MP3) {
                    profileCode = ((int)Common.AACAOTMap[((AacEncoder)Encoder).Mode]).ToString();
                } else {
                    profileCode = "34";
                }

                return $"#EXT-X-STREAM-INF:BANDWIDTH={Encoder?.BitRate},CODECS=\"mp4a.40.{profileCode}\"\r\n" +
                $"{Name}.m3u8\r\n";
            }
        }


        DateTime Start;
        /// <summary>
        /// middleBuffer receives encoded output while middleBufferBackup waits, and Package swaps
        /// them. middleBufferPosition counts the encoded bytes in the current segment.
        /// </summary>
        byte[] middleBuffer;
        byte[] middleBufferBackup;
        int middleBufferPosition = 0;
        int segmentInputBytes = 0;


        /// <summary>
        /// EncodeFrame is given no input here, so ByteCount only bounds the loop by subtracting
        /// what each call reports consuming. The loop also stops when a call neither consumes nor
        /// produces anything, or when it throws, in which case the error is logged and the rest of
        /// ByteCount is abandoned.
        /// </summary>
        public void EncodeBytes(int ByteCount) {
            if (disposed)
                return;
            int encodedSize = 0;
            int consumed = 0;
            byte[] encodedBuffer;
            while (ByteCount > 0) {
                try {
                    encodedBuffer = Encoder.EncodeFrame(ref encodedSize, ref consumed, false);
                    ByteCount -= consumed;
                    segmentInputBytes += consumed;
                    if (encodedSize == 0 && consumed == 0) {
                        break;
                    } else {
                        Buffer.BlockCopy(encodedBuffer, 0, middleBuffer, middleBufferPosition, encodedSize);
                        middleBufferPosition += encodedSize;
                    }
                } catch (Exception e) {
                    Logger?.Error($"[HLSEncoder] - {Name} - Exception occurred during encoding {e}");
                    break;
                }
            }
        }

        internal void Package(bool markSegments, double duration = -1, double elapsed = -1, Scte35 scte35Message = null) {
            // If waveprovider is null, we assume that the initialization has failed
            // and we quit packaging this segment
            if (waveProvider == null) {
                HLSPackager.Logger?.Debug($"[HLSEncoder] - {Name} - Package function exited: waveProvider is null.");
                return;
            }
            if (disposed)
                return;
            HLSSegment ret = new HLSSegment();
            ret.AudioPayload = middleBuffer;
            ret.PayloadSize = middleBufferPosition;
            middleBufferPosition = 0;
            // Encoding continues into the other array. The array now held by the segment becomes
            // the encode target again after the next Package, so its contents stay unchanged only
            // until encoding resumes after that call.
            middleBuffer = middleBufferBackup;
            middleBufferBackup = ret.AudioPayload;

            // Here 80000 bytes at bitrate 128000 give 640000 / 128000 = 5.0 s.
            ret.SegmentLength = (double)(ret.PayloadSize * 8) / bitrate;
            segmentInputBytes = 0;
            ret.ID3Tag = new ID3v2Tag();
            TimeSpan timestamp = Runtime + TimeSpan.FromSeconds(ret.SegmentLength);
            // When the timestamp passes the ID3 frame maximum, it wraps. The excess carries into
            // the new runtime, and Start moves forward by the same span.
            if (timestamp > HLSPRIVID3Frame.MaxTimestamp) {
                Start += HLSPRIVID3Frame.MaxTimestamp;
                timestamp -= HLSPRIVID3Frame.MaxTimestamp;
            }
            Runtime = timestamp;
            // The splice time is the runtime on a 90 kHz clock: 10 s gives 10000 ms × 90 = 900000.
            // The command is cast as a splice insert.
            if (scte35Message != null) {
                ((SpliceCommandInsert)scte35Message.SpliceInfoSection.SpliceCommand).SpliceTime = new SpliceTime {
                    TimeSpecifiedFlag = true,
                    PTSTime = ((ulong)Runtime.TotalMilliseconds * 90)
                };
                // The length field is recomputed from the command bytes after the splice time is
                // set, so it matches the changed command.
                scte35Message.SpliceInfoSection.SpliceCommandLength = (ushort)scte35Message.SpliceInfoSection.SpliceCommand.ToByteArray().Length;
            }
            ret.ID3Tag.Frames.Add(new HLSPRIVID3Frame { TimeStamp = timestamp });
            ret.SegmentIndex = ++CurrentSegmentIndex;
            HLSPackager.Logger?.Debug($"[HLSEncoder] - {Name} - Created segment {ret.SegmentIndex} Length {ret.SegmentLength}");
            AddCueManifestStrings(ret, markSegments, duration, elapsed, scte35Message);
            CurrentSegments.Enqueue(ret);
            SegmentChanged?.Invoke(this, new SegmentChangedEventArgs() { ChangeType = ChangeType.Added, Segment = ret });
            if (CurrentSegments.Count > SegmentCount) {
                ret = CurrentSegments.Dequeue();
                OldSegments.Enqueue(ret);
                if (OldSegments.Count > SegmentCount) {
                    SegmentChanged?.Invoke(this, new SegmentChangedEventArgs() { ChangeType = ChangeType.Removed, Segment = OldSegments.Dequeue() });
                }
            }
        }

        /// <summary>
        /// The media sequence is the oldest listed segment's index, and it is left blank when the
        /// queue is empty. The target duration is the whole seconds of MediaSegmentDuration plus
        /// one, so 5 s gives 6.
        /// </summary>
        internal string GetPlaylist() {
            string playlist = "#EXTM3U\r\n" +
                         "#EXT-X-VERSION:3\r\n" +
                         $"#EXT-X-MEDIA-SEQUENCE:{CurrentSegments.FirstOrDefault()?.SegmentIndex}\r\n" +
                         "#EXT-X-TARGETDURATION:" + ((int)this.MediaSegmentDuration.TotalSeconds + 1).ToString() + "\r\n";
            foreach (HLSSegment segment in CurrentSegments) {
                string segmentBody = $"#EXTINF:{segment.SegmentLength},\r\n";
                foreach (string line in segment.AdditionalManifestStrings) {
                    segmentBody += line + "\r\n";
                }
                segmentBody += GetSegmentName(segment) + "\r\n";
                playlist += segmentBody;
            }
            return playlist;
        }

        public string GetSegmentName(HLSSegment segment) {
            // For example, name hi with index 42 and an AAC profile gives hi000000042.aac. An
            // undefined profile gets no extension.
            string extension = Profile == CodecProfile.MP3 ? ".mp3" : Profile > CodecProfile.undefined ? ".aac" : "";
            return Name + segment.SegmentIndex.ToString("000000000") + extension;
        }

        /// <summary>
        /// Tracks ad breaks through markingSegments. The first marked segment gets EXT-X-CUE-OUT,
        /// with its duration when that is positive. Later marked segments get EXT-X-CUE-OUT-CONT,
        /// with elapsed time and duration when both are given. The first unmarked segment after a
        /// break gets EXT-X-CUE-IN. So marks true, true, false yield CUE-OUT, CUE-OUT-CONT, CUE-IN.
        /// </summary>
        private void AddCueManifestStrings(HLSSegment segment, bool markSegments, double duration = -1, double elapsed = -1, Scte35 scte35Message = null) {
            if (markSegments) {
                string mark = "#EXT-X-CUE-OUT";
                if (!markingSegments) {
                    if (duration > 0) {
                        // The OATCLS line and the cue share one entry joined by CRLF, so
                        // GetPlaylist writes them as two lines.
                        mark = (scte35Message == null ? "" : $"#EXT-OATCLS-SCTE35:{scte35Message.SpliceInfoSection.EncodeToBase64()}\r\n") + mark;
                        mark += $": Duration={duration.ToString("F2")}";
                    }
                } else {
                    mark += "-CONT";
                    if (duration > -1 && elapsed > -1) {
                        mark += $": ElapsedTime={elapsed.ToString("F2")},Duration={duration.ToString("F2")}" + (scte35Message == null ? "" : $",SCTE35={scte35Message.SpliceInfoSection.EncodeToBase64()}");
                    }
                }
                segment.AdditionalManifestStrings.Add(mark);
            } else if (markingSegments) {
                segment.AdditionalManifestStrings.Add("#EXT-X-CUE-IN");
            }
            HLSPackager.Logger?.Debug($"[HLSEncoder] - {Name} - Segment {segment.SegmentIndex} set cue string: {segment.AdditionalManifestStrings.LastOrDefault()}");
            markingSegments = markSegments;
        }

        private bool markingSegments = false;

        /// <summary>
        /// Sets disposed first so EncodeBytes and Package return immediately afterwards. It then
        /// reports every held segment as Removed, detaches all handlers and releases the encoder.
        /// </summary>
        public void Dispose() {
            disposed = true;
            HLSPackager.Logger?.Info($"[HLSEncoder] - {Name} - Disposing");
            if (SegmentChanged != null) {
                foreach (var segment in OldSegments.Union(CurrentSegments)) {
                    SegmentChanged?.Invoke(this, new SegmentChangedEventArgs() { ChangeType = ChangeType.Removed, Segment = segment });
                }
                SegmentChanged = null;
            }
            Encoder.Dispose();
        }
    }
}
