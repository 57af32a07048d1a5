/*
 * Integration tests of HLSPackager. A 44.1 kHz sine is fed in 1 s chunks with 1 s segments, so
 * segment numbers follow the seconds fed. The tests check the master and variant playlists,
 * segment files and their removal, SCTE-35 cue tags and the splice section bytes, uploads over
 * FTP, SFTP, S3 and WebDAV to servers at fixed local ports, host-key rejection, packaging that
 * continues through an empty source or a down server, and the Init and AddEncoding rules. A shared
 * in-memory log appender lets a test read what the packager logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon.S3;
using CalsaNiaPrototypes;
using FDKAAC;
using HLS;
using HLS.SCTE35;
using log4net;
using log4net.Appender;
using log4net.Config;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;

namespace Tests.HLSTests
{
    public class HlsTests
    {
        private static readonly MemoryAppender Appender = new MemoryAppender();

        /// <summary>
        /// Runs once before any test. The packager logs into a private log4net repository whose
        /// MemoryAppender later tests read. The S3 endpoint variable is set before any S3 client is
        /// created.
        /// </summary>
        static HlsTests()
        {
            var repository = LogManager.CreateRepository("HlsTests");
            BasicConfigurator.Configure(repository, Appender);
            HLSPackager.Logger = LogManager.GetLogger("HlsTests", "tests");
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:4569"); // the s3rver of .ci/setup
        }

        private static HLSPackager Packager(string name, int segmentCount, params IHLSOutput[] outputs)
        {
            // The 60 s source is longer than any test feeds, so the source never runs dry. The
            // AAC-LC 64 kbps encoding is added first; the tests refer to it as encoding 1.
            var packager = new HLSPackager(name) { MediaSegmentDuration = TimeSpan.FromSeconds(1), MediaSegmentCount = segmentCount };
            packager.Init(Audio.Sine(44100, 2, 60));
            packager.AddEncoding(CodecProfile.AACLC, 64000);
            foreach (var output in outputs)
                packager.AddOutput(output);
            return packager;
        }

        private static void Feed(HLSPackager packager, int seconds, int pauseMs = 0)
        {
            for (int i = 0; i < seconds; i++)
            {
                // 44100 * 4 bytes is 1 s of 16-bit stereo, so each pass makes one 1 s segment.
                packager.EncodeBytes(44100 * 4);
                Thread.Sleep(pauseMs);
            }
        }

        private static void Eventually(Func<bool> condition, string what)
        {
            // Polls for up to 100 * 50 ms = 5 s, then asserts once more so that a failure carries
            // the given description.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition(), what);
        }

        [Fact]
        public void PackagesAacAndMp3IntoPlaylistsAndSegments()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            var packager = Packager("show", 3);
            packager.AddEncoding(CodecProfile.MP3, 128000);
            packager.AddOutput(new HLSFileOutput(dir));
            // Eight seconds gives segments 1 to 8. A playlist of 3 then lists 6, 7 and 8 and
            // starts its media sequence at 6.
            Feed(packager, 8);
            Thread.Sleep(300);

            string master = File.ReadAllText(Path.Combine(dir, "show.m3u8"));
            Assert.Contains("#EXT-X-STREAM-INF:BANDWIDTH=64000,CODECS=\"mp4a.40.2\"\r\nshow_AACLC_64000.m3u8", master);
            Assert.Contains("#EXT-X-STREAM-INF:BANDWIDTH=128000,CODECS=\"mp4a.40.34\"\r\nshow_MP3_128000.m3u8", master);

            foreach (var (variant, extension) in new[] { ("show_AACLC_64000", ".aac"), ("show_MP3_128000", ".mp3") })
            {
                string[] playlist = File.ReadAllLines(Path.Combine(dir, variant + ".m3u8"));
                Assert.Contains("#EXT-X-MEDIA-SEQUENCE:6", playlist);
                // l[8..^1] cuts "#EXTINF:" and the trailing comma, leaving the duration in
                // seconds.
                Assert.All(playlist.Where(l => l.StartsWith("#EXTINF:")), l => Assert.InRange(double.Parse(l[8..^1]), 0.9, 1.1));
                // A segment name is the variant name, a 9-digit zero-padded index and the
                // extension, for example show_AACLC_64000000000006.aac.
                Assert.Equal(new[] { 6, 7, 8 }.Select(i => $"{variant}{i:000000000}{extension}"), playlist.Where(l => !l.StartsWith("#")));
                // Segments 3 to 8 must still exist while 1 and 2 have been removed, so six files
                // stay on disk although the playlist lists three.
                Assert.Equal(new[] { 3, 4, 5, 6, 7, 8 }, Enumerable.Range(1, 8).Where(i => File.Exists(Path.Combine(dir, $"{variant}{i:000000000}{extension}"))));
            }

            var decoder = new AacDecoder();
            foreach (int i in new[] { 6, 7, 8 })
            {
                byte[] segment = File.ReadAllBytes(Path.Combine(dir, $"show_AACLC_64000{i:000000000}.aac"));
                // Segments are decoded in 1024-byte slices, so frames reach the decoder split
                // across calls.
                for (int offset = 0; offset < segment.Length; offset += 1024)
                    decoder.Decode(segment[offset..Math.Min(segment.Length, offset + 1024)], 0, Math.Min(1024, segment.Length - offset));
            }
            var pcm = new byte[decoder.Count];
            decoder.Read(pcm, 0, pcm.Length);
            // The three segments decode to about 3 s, and the window of 0.5 to 2.5 s stays inside
            // that.
            Assert.InRange(Audio.Frequency(pcm, decoder.WaveFormat, 0.5, 2.5), 437, 443);

            // The name is show_MP3_128000 followed by 000000007, which is segment 7.
            using (var mp3 = File.OpenRead(Path.Combine(dir, "show_MP3_128000000000007.mp3")))
            {
                Mp3Frame frame;
                int frames = 0;
                while ((frame = Mp3Frame.LoadFromStream(mp3)) != null)
                    frames += frame.SampleRate == 44100 && frame.BitRate == 128000 ? 1 : 0;
                // One second at 44100 Hz and 1152 samples per frame is about 38.3 frames, hence
                // the range of 37 to 40.
                Assert.InRange(frames, 37, 40);
            }

            // Encoding 2 is the MP3 encoding, added second. Its variant playlist and its master
            // entry must both be removed.
            packager.DeleteEncoding(2);
            Thread.Sleep(300);
            Assert.False(File.Exists(Path.Combine(dir, "show_MP3_128000.m3u8")));
            Assert.DoesNotContain("MP3", File.ReadAllText(Path.Combine(dir, "show.m3u8")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void CueMetadataMarksSegmentsWithScte35()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // A playlist of 20 keeps all ten segments, so every mark can be read back.
            var packager = Packager("cue", 20, new HLSFileOutput(dir));
            Feed(packager, 2);
            packager.SetMetadata("TITLE", "Morning Show");
            // CUE=3 is set after two segments. The expected marks below put the cue-out on segment
            // 3 with an SCTE-35 tag, continuation on segments 4 and 5, and the cue-in on segment
            // 6.
            packager.SetMetadata("CUE", "3");
            Feed(packager, 5);
            // CUE=TRUE marks segment 8 out without an OATCLS tag. CUE=0 after segment 9 ends the
            // period, so segment 10 carries the cue-in.
            packager.SetMetadata("CUE", "TRUE");
            Feed(packager, 2);
            packager.SetMetadata("CUE", "0");
            Feed(packager, 1);
            Thread.Sleep(300);

            var marks = new Dictionary<int, string>();
            string mark = "";
            // Skipping 4 header lines, cue tags collect until a segment URI appears. They are then
            // stored under that URI's index: line[^13..^4] takes the 9 digits before ".aac", and
            // the collected marks are reset.
            foreach (string line in File.ReadAllLines(Path.Combine(dir, "cue_AACLC_64000.m3u8")).Skip(4))
            {
                if (line.StartsWith("#EXT-X-CUE") || line.StartsWith("#EXT-OATCLS"))
                    mark += line.Split(':')[0] + " ";
                else if (!line.StartsWith("#"))
                    (marks[int.Parse(line[^13..^4])], mark) = (mark.Trim(), "");
            }
            Assert.Equal(new[] { "", "", "#EXT-OATCLS-SCTE35 #EXT-X-CUE-OUT", "#EXT-X-CUE-OUT-CONT", "#EXT-X-CUE-OUT-CONT", "#EXT-X-CUE-IN", "",
                "#EXT-X-CUE-OUT", "#EXT-X-CUE-OUT-CONT", "#EXT-X-CUE-IN" }, Enumerable.Range(1, 10).Select(i => marks[i]));

            string playlist = File.ReadAllText(Path.Combine(dir, "cue_AACLC_64000.m3u8"));
            Assert.Contains("#EXT-X-CUE-OUT: Duration=3.00", playlist);
            Assert.Contains("#EXT-X-CUE-OUT-CONT: ElapsedTime=1.00,Duration=3.00,SCTE35=", playlist);
            // Takes the base64 text after the first #EXT-OATCLS-SCTE35: tag, up to the end of that
            // line.
            byte[] section = Convert.FromBase64String(playlist.Split("#EXT-OATCLS-SCTE35:")[1].Split("\r\n")[0]);
            // The break duration must be 3 s in 90 kHz ticks, that is 270000.
            Assert.InRange(AssertSpliceInsert(section, 3 * 90000UL), 2.5 * 90000, 3.5 * 90000); // splice time: the end of segment 3

            Assert.Equal("Morning Show", packager.GetMetadata("TITLE"));
            // CUE=0 reads back as "False", but the history keeps each raw value in the order it
            // was set.
            Assert.Equal("False", packager.GetMetadata("CUE"));
            Assert.Equal(new[] { "TITLE=Morning Show", "CUE=3", "CUE=TRUE", "CUE=0" }, packager.MetadataHistory.AsEnumerable().Select(h => $"{h.Item2}={h.Item3}"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Scte35SectionEncodingAndCrc()
        {
            // 0x0376E6E7 is the standard CRC-32/MPEG-2 check value for "123456789".
            Assert.Equal(0x0376E6E7u, CrcMpeg.CalculateChecksumComcast(System.Text.Encoding.ASCII.GetBytes("123456789")));

            var message = new Scte35();
            message.SpliceInfoSection.SpliceCommandType = 5;
            // A PTS of 2^32 + 5 needs the 33rd bit. The decoded value must come back unchanged,
            // which shows that bit is carried in command[6].
            message.SpliceInfoSection.SpliceCommand = new SpliceCommandInsert
            {
                SpliceEventID = 7, OutOfNetworkIndicator = true, ProgramSpliceFlag = true, DurationFlag = true, AvailNum = 7,
                SpliceTime = new SpliceTime { TimeSpecifiedFlag = true, PTSTime = (1UL << 32) + 5 },
                BreakDuration = new BreakDuration(30 * 90000UL, true)
            };
            Assert.Equal((1UL << 32) + 5, AssertSpliceInsert(message.SpliceInfoSection.Encode(), 30 * 90000UL));
            // A splice_insert of 20 bytes: 4 for the event ID, 1 for the cancel byte, 1 for the
            // flags, 5 for splice_time, 5 for break_duration, 2 for the unique program ID, 1 for
            // avail_num and 1 for avails_expected.
            Assert.Equal(20, message.SpliceInfoSection.SpliceCommandLength);
        }

        /// <summary>
        /// Decodes a splice_info_section holding an out-of-network program splice_insert with a duration, checks its CRC
        /// and returns its splice time
        /// </summary>
        private static ulong AssertSpliceInsert(byte[] section, ulong duration)
        {
            // table_id must be 0xFC, and the 12-bit section_length counts every byte after the
            // first three.
            Assert.Equal(0xFC, section[0]);
            Assert.Equal(section.Length - 3, (section[1] & 0x0F) << 8 | section[2]);
            // Bytes 10 and 11 start with a 12-bit tier of 0xFFF. The 12-bit splice_command_length
            // follows it, and byte 13 holds command type 5 (splice_insert).
            Assert.Equal(0xFFF, section[10] << 4 | section[11] >> 4);
            int commandLength = (section[11] & 0x0F) << 8 | section[12];
            Assert.Equal(5, section[13]);
            // The command fills the section apart from the 14 header bytes, the 2-byte descriptor
            // loop length and the 4-byte CRC, so no descriptors are allowed.
            Assert.Equal(section.Length - 14 - 2 - 4, commandLength);
            byte[] command = section[14..(14 + commandLength)];
            // The cancel indicator must be clear; the seven reserved bits after it are ones.
            Assert.Equal(0x7F, command[4]); // not cancelled
            // 0xEF is 1110 1111: out_of_network, program_splice and duration set, splice_immediate
            // clear, then four reserved ones.
            Assert.Equal(0xEF, command[5]); // out of network, program splice, duration, not immediate
            Assert.Equal(0x80, command[6] & 0x80); // time specified
            Assert.Equal(0x80, command[11] & 0x80); // auto return
            // break_duration: auto_return, six reserved bits, then a 33-bit duration whose top bit
            // is the low bit of command[11].
            Assert.Equal(duration, (ulong)(command[11] & 1) << 32 | (ulong)command[12] << 24 | (ulong)command[13] << 16 | (ulong)command[14] << 8 | command[15]);
            Assert.Equal(0u, CrcMpeg.CalculateChecksumComcast(section)); // the CRC_32 makes the whole section's CRC zero
            // The 33-bit pts_time is the low bit of command[6] followed by bytes 7 to 10.
            return (ulong)(command[6] & 1) << 32 | (ulong)command[7] << 24 | (ulong)command[8] << 16 | (ulong)command[9] << 8 | command[10];
        }

        [Theory]
        [InlineData("ftp")]
        [InlineData("sftp")]
        [InlineData("s3")]
        [InlineData("webdav")]
        public void OutputWritesAndRemovesOnItsServer(string kind)
        {
            // The first 8 hex digits of a new GUID give each run a unique name on the shared
            // servers.
            string name = kind + Guid.NewGuid().ToString("N")[..8];
            // This client is used only by the S3 existence check, which lists keys under the
            // prefix and matches the exact key.
            var s3 = new AmazonS3Client("S3RVER", "S3RVER", Amazon.RegionEndpoint.USEast1);
            (IHLSOutput output, Func<string, bool> exists) = kind switch
            {
                "ftp" => (new HLSFTPOutput { Name = name, BaseAddress = "127.0.0.1", Port = 2121, UserName = "calsania", Password = "calsania", OutputDirectory = "hls" },
                    f => File.Exists("/home/calsania/hls/" + f)),
                "sftp" => (new HLSSFTPOutput { Name = name, BaseAddress = "127.0.0.1", Port = 2222, UserName = "calsania", Password = "calsania", OutputDirectory = "/home/calsania/hls", HostKeyFingerprint = SshHostKeyFingerprint() },
                    f => File.Exists("/home/calsania/hls/" + f)),
                "s3" => (new HLSS3Output { Name = name, BucketName = "calsania", S3AccessKey = "S3RVER", S3SecretKey = "S3RVER", RegionEndpoint = "us-east-1", S3Directory = "hls" },
                    f => s3.ListObjectsV2Async(new Amazon.S3.Model.ListObjectsV2Request { BucketName = "calsania", Prefix = "hls/" + f }).Result.S3Objects?.Any(o => o.Key == "hls/" + f) == true),
                _ => ((IHLSOutput)new HLSWebDavOutput { Name = name, BaseAddress = "http://127.0.0.1:8480/hls/" }, (Func<string, bool>)(f => File.Exists("/tmp/calsania-nginx/dav/hls/" + f)))
            };
            output.Init();
            var packager = Packager(name, 1, output);
            // Each output keeps a one-segment playlist, and four seconds are fed in 1 s steps, 300
            // ms apart.
            Feed(packager, 4, 300); // asynchronous outputs: let each segment land before it is removed

            string variant = name + "_AACLC_64000";
            // With one segment in the playlist, segments 3 and 4 must be on the server and 1 and 2
            // must be gone.
            Eventually(() => exists(name + ".m3u8") && exists(variant + ".m3u8") && exists(variant + "000000004.aac") && exists(variant + "000000003.aac"), "written");
            Eventually(() => !exists(variant + "000000001.aac") && !exists(variant + "000000002.aac"), "old segments removed");
            packager.DeleteEncoding(1);
            // Deleting encoding 1 must remove its variant playlist and its newest segment from the
            // server.
            Eventually(() => !exists(variant + ".m3u8") && !exists(variant + "000000004.aac"), "removed");
            output.Dispose();
        }

        /// <summary>The test sshd's host key fingerprint, as ssh-keygen -l prints it</summary>
        private static string SshHostKeyFingerprint()
            => Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(Convert.FromBase64String(
                File.ReadAllText("/etc/ssh/ssh_host_ed25519_key.pub").Split(' ')[1]))).TrimEnd('=');

        [Fact]
        public void SftpRefusesAServerWithAnotherHostKey()
        {
            // The fingerprint has its first character replaced by 'x', so it does not match the
            // server's key and Init must throw.
            var sftp = new HLSSFTPOutput { Name = "sftpkey", BaseAddress = "127.0.0.1", Port = 2222, UserName = "calsania", Password = "calsania", OutputDirectory = "/home/calsania/hls", HostKeyFingerprint = "x" + SshHostKeyFingerprint()[1..] };
            Assert.ThrowsAny<Exception>(() => sftp.Init());
            sftp.Dispose();
        }

        [Fact]
        public void EmptySourceAndCueWithoutScte35DoNotStopPackaging()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            var packager = new HLSPackager("empty") { MediaSegmentDuration = TimeSpan.FromSeconds(1) };
            // With ReadFully false, an empty BufferedWaveProvider returns no data. EncodeBytes
            // must still return within 5 s.
            packager.Init(new BufferedWaveProvider(new WaveFormat(44100, 16, 2)) { ReadFully = false });
            packager.AddEncoding(CodecProfile.AACLC, 64000);
            Assert.True(System.Threading.Tasks.Task.Run(() => packager.EncodeBytes(44100 * 4)).Wait(5000), "EncodeBytes returns when no data is buffered");

            packager = Packager("noscte", 10, new HLSFileOutput(dir));
            Feed(packager, 1);
            packager.SetMetadata("CUE", "3");
            Feed(packager, 1);
            packager.SetMetadata("CUE", "0"); // drops the SCTE-35 message while the marked period goes on
            // CUE=TRUE starts a marked period that carries no SCTE-35 message; its continuation
            // tags must still be written.
            packager.SetMetadata("CUE", "TRUE");
            Feed(packager, 3);
            Thread.Sleep(300);
            Assert.Contains("#EXT-X-CUE-OUT-CONT: ElapsedTime=", File.ReadAllText(Path.Combine(dir, "noscte_AACLC_64000.m3u8")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ServerThatIsDownIsLoggedAndPackagingGoesOn()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // Port 1 is expected to refuse the connection, so each upload fails while the file
            // output goes on writing.
            var ftp = new HLSFTPOutput { Name = "downftp", BaseAddress = "127.0.0.1", Port = 1, UserName = "u", Password = "p", OutputDirectory = "hls" };
            ftp.Init();
            var packager = Packager("down", 5, ftp, new HLSFileOutput(dir));
            Feed(packager, 3);
            Thread.Sleep(300);

            Assert.True(File.Exists(Path.Combine(dir, "down_AACLC_64000000000003.aac")));
            // This message is read from the MemoryAppender set up in the static constructor.
            Assert.Contains(Appender.GetEvents(), e => e.RenderedMessage.Contains("FTP: downftp - Failed to upload file down_AACLC_64000000000003.aac"));
            Assert.False(ftp.Connected);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void InitAndAddEncodingRules()
        {
            var packager = new HLSPackager("rules");
            // Both the 24-bit source and the 8-channel 96 kHz source must make Init throw
            // FormatException.
            Assert.Throws<FormatException>(() => packager.Init(new BufferedWaveProvider(new WaveFormat(44100, 24, 2))));
            Assert.Throws<FormatException>(() => packager.Init(new BufferedWaveProvider(new WaveFormat(96000, 16, 8))));

            // ToWaveProvider gives 32-bit float samples, which Init accepts at 48000 Hz.
            packager.Init(new SignalGenerator(48000, 2).Take(TimeSpan.FromSeconds(10)).ToWaveProvider());
            // An undefined profile returns -1 instead of throwing. Adding the same profile and
            // bitrate a second time throws, leaving one encoder named after the packager, the mode
            // and the bitrate.
            Assert.Equal(-1, packager.AddEncoding(CodecProfile.undefined, 64000));
            packager.AddEncoding(CodecProfile.AACHEv1, 48000);
            Assert.Throws<Exception>(() => packager.AddEncoding(CodecProfile.AACHEv1, 48000));
            Assert.Equal("rules_AACHE_48000", Assert.Single(packager.Encoders).Name);
            packager.EncodeBytes(48000 * 4 * 5);
            // After this one call the single encoder is still in its first segment under the
            // packager's default segment duration.
            Assert.Equal(1, packager.Encoders[0].CurrentSegmentIndex);
        }
    }
}
