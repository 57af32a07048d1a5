/*
 * Writes segment and playlist files into one directory and deletes them when asked.
 * SegmentChangedEventHandler is meant for an HLSEncoder's SegmentChanged event. Added segments are
 * written asynchronously, with each write closing its own stream in its callback, and Removed
 * segments are deleted. Write and delete failures are logged rather than rethrown, while Init
 * throws when no directory is set.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace HLS {
    public class HLSFileOutput : IHLSOutput, IDisposable {
        private string outputDirectory;
        public string OutputDirectory {
            get {
                return outputDirectory;
            }
            // Tries to create a missing directory. If that fails, the error is logged and the
            // value is still stored, so later writes and deletes fail and are logged instead.
            set {
                try {
                    if (value != null && !Directory.Exists(value)) {
                        Directory.CreateDirectory(value);
                    }
                } catch (Exception e) {
                    HLSPackager.Logger?.Error($"File Out: OutputDirectory directory ({value}) does not exist and could not be created", e);
                }
                outputDirectory = value;
            }
        }
        public string Type {
            get {
                return this.GetType().Name;
            }
        }
        public string Name { get; set; }
        public int Id { get; set; } = -1;
        public bool Enabled { get; set; } = true;
        private Queue<(string, DateTime)> queue = new Queue<(string, DateTime)>();
        public Queue<(string, DateTime)> Queue {
            get {
                return queue;
            }
        }

        public void ClearQueue() {
            queue.Clear();
        }

        /// <summary>
        /// Keeps at most 999 timestamped entries, so adding to a full queue drops the oldest first.
        /// </summary>
        public void AddToQueue(string item) {
            if (queue.Count >= 999) {
                queue.Dequeue();
            }
            queue.Enqueue((item, DateTime.Now));
        }

        public HLSFileOutput(string outputDirectory) {
            OutputDirectory = outputDirectory;
        }

        public void SegmentChangedEventHandler(object source, SegmentChangedEventArgs args) {
            switch (args.ChangeType) {
                case ChangeType.Added:
                    FileStream fs = null;
                    try {
                        // The sender must be an HLSEncoder, whose segment name becomes the file
                        // name joined to the directory with a slash. FileMode.Create overwrites an
                        // existing file of that name.
                        fs = new FileStream(OutputDirectory + "/" + ((HLSEncoder)source).GetSegmentName(args.Segment), FileMode.Create);
                        var audioData = args.Segment.GetBytes();
                        // The stream is closed in the completion callback, because the write may
                        // still be pending when this method returns. The outer catch disposes it
                        // only when opening the file or starting the write fails.
                        fs.BeginWrite(audioData, 0, audioData.Length, (ar) => {
                            try {
                                fs.EndWrite(ar);
                            } catch (Exception e) {
                                HLSPackager.Logger?.Error($"File Out: {Name} - Failed to write segment {((HLSEncoder)source).GetSegmentName(args.Segment)}", e);
                            } finally {
                                fs.Dispose();
                            }
                        }, null);
                    } catch (Exception e) {
                        fs?.Dispose();
                        HLSPackager.Logger?.Error($"File Out: {Name} - Failed to write segment {((HLSEncoder)source).GetSegmentName(args.Segment)}", e);
                    }
                    break;
                case ChangeType.Removed:
                    try {
                        // The path is built the same way as for Added, so the file written for a
                        // segment is the one deleted.
                        File.Delete(OutputDirectory + "/" + ((HLSEncoder)source).GetSegmentName(args.Segment));
                    } catch (Exception e) {
                        HLSPackager.Logger?.Error($"File Out: {Name} - Failed to delete segment {((HLSEncoder)source).GetSegmentName(args.Segment)}", e);
                    }
                    break;
            }
        }

        public void WritePlaylist(string name, string body) {
            FileStream fs = null;
            try {
                fs = new FileStream(OutputDirectory + "/" + name, FileMode.Create);
                // The playlist body is encoded as ASCII. As with segments, the callback closes the
                // stream once the write completes.
                var playlist = System.Text.Encoding.ASCII.GetBytes(body);
                fs.BeginWrite(playlist, 0, playlist.Length, (ar) => {
                    try {
                        fs.EndWrite(ar);
                    } catch (Exception e) {
                        HLSPackager.Logger?.Error($"File Out: {Name} - Failed to write playlist {name}", e);
                    } finally {
                        fs.Dispose();
                    }
                }, null);
            } catch (Exception e) {
                fs?.Dispose();
                HLSPackager.Logger?.Error($"File Out: {Name} - Failed to write playlist {name}", e);
            }
        }

        public void RemovePlaylist(string name) {
            try {
                File.Delete(OutputDirectory + "/" + name);
            } catch (Exception e) {
                HLSPackager.Logger?.Error($"File Out: {Name} - Failed to delete playlist {name}", e);
            }
        }

        /// <summary>
        /// Makes sure an output directory is set.
        /// </summary>
        /// <exception cref="DirectoryNotFoundException">If the output directory is null.</exception>
        public void Init() {
            if (OutputDirectory == null) {
                throw new DirectoryNotFoundException("Output directory can not be null");
            }
        }

        /// <summary>
        /// Holds no resources of its own, since pending writes close their streams in their
        /// callbacks.
        /// </summary>
        public void Dispose() {
        }
    }
}
