/*
 * Publishes HLS segments and playlists to an Amazon S3 bucket through the AWS SDK client that Init
 * creates. Every upload and delete first returns silently if Init hasn't run or the output is
 * disabled, and otherwise runs on the thread pool through Task.Run, so callers never wait and
 * operations can finish in any order. Object keys are file names prefixed by S3Directory and a
 * slash when that is set. Outcomes are logged. Failures, and successful playlist deletions, are
 * also stored as timestamped messages in a queue capped at 999 entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;

namespace HLS
{
    public class HLSS3Output : IHLSOutput
    {
        private TransferUtility fileTransferUtility;
        public bool Enabled { get; set; } = true;
        public string Name { get; set; }
        public string BucketName { get; set; }
        public string S3SecretKey { get; set; }
        public string S3AccessKey { get; set; }
        public string RegionEndpoint { get; set; }
        public string S3Directory { get; set; } = "";

        /// <summary>
        /// Gives the SDK's region system names, such as "us-east-1", which is the form Init expects
        /// in RegionEndpoint.
        /// </summary>
        public static IEnumerable<string> AvailableEndpoints
            => Amazon.RegionEndpoint.EnumerableAllRegions.Select(ep => ep.SystemName);

        public int Id { get; set; } = -1;

        public string Type
        {
            get { return this.GetType().Name; }
        }
        public void Dispose()
        {
            // Both members are null-checked, because Dispose can run without Init having created
            // them.
            fileTransferUtility?.Dispose();
            s3Client?.Dispose();
        }

        private Queue<(string, DateTime)> queue = new Queue<(string, DateTime)>();

        public Queue<(string, DateTime)> Queue { get => queue; }


        public void ClearQueue() => queue.Clear();
        public int QueueCount { get => queue.Count; }

        public void AddToQueue(string item)
        {
            // The lock is needed because background upload and delete tasks can add messages at
            // the same time.
            lock (queue)
            {
                // The oldest message is dropped first, so the queue holds at most 999 entries; the
                // thousandth addition evicts the earliest one.
                if (queue.Count >= 999)
                    queue.Dequeue();

                queue.Enqueue((item, DateTime.Now));
            }
        }

        /// <summary>
        /// For example, S3Directory "radio/live" and file "seg12.aac" give the key
        /// "radio/live/seg12.aac"; an empty or null S3Directory gives just "seg12.aac".
        /// </summary>
        private string KeyPrefix => string.IsNullOrEmpty(S3Directory) ? "" : S3Directory + "/";

        AmazonS3Client s3Client;
        public void Init()
        {
            var bucketRegion = Amazon.RegionEndpoint.GetBySystemName(RegionEndpoint);
            // The client uses the configured access key pair for the chosen region, and the
            // TransferUtility wraps that same client.
            s3Client = new AmazonS3Client(S3AccessKey, S3SecretKey, bucketRegion);
            fileTransferUtility =
                  new TransferUtility(s3Client);
        }

        public void RemovePlaylist(string name)
        {
            // Returns without logging or queueing anything when the client doesn't exist yet or
            // the output is disabled.
            if (s3Client == null || !this.Enabled) return;

            // The request is built on the calling thread, so the background task works with the
            // bucket and key as they are at the time of this call.
            DeleteObjectRequest request = new DeleteObjectRequest
            {
                BucketName = BucketName,
                Key = KeyPrefix + name
            };
            // The method returns before the delete completes, and every exception is caught inside
            // the task, so none reaches the caller.
            Task.Run(async () =>
            {
                try
                {
                    DeleteObjectResponse response = s3Client.DeleteObjectAsync(request).GetAwaiter().GetResult();
                    // S3 reports a successful delete with 204 No Content, and any other status is
                    // treated as a failure.
                    if (response.HttpStatusCode == HttpStatusCode.NoContent)
                    {
                        HLSPackager.Logger?.Info($"[HLSS3Output] - [{this.Name}] - File deleted from S3 with key: {name}");
                        // Successful playlist deletions are queued as well as logged, which is not
                        // done for segment uploads or deletes.
                        this.AddToQueue($"[HLSS3Output] - [{this.Name}] - File deleted from S3 with key: {name}");
                    }
                    else
                    {
                        HLSPackager.Logger?.Info($"[HLSS3Output] - [{this.Name}] - Failed to delete file. HTTP status code: {response.HttpStatusCode}");
                        this.AddToQueue($"[HLSS3Output] - [{this.Name}] - Failed to delete file. HTTP status code: {response.HttpStatusCode}");
                    }
                }
                catch (Exception ex)
                {
                    HLSPackager.Logger?.Error($"[HLSS3Output] - [{this.Name}] - Error deleting file: {ex.Message}");
                    this.AddToQueue($"[HLSS3Output] - [{this.Name}] - Error deleting file from S3: {ex.Message}");
                }
            });
        }



        //event handler for segment changed
        public void SegmentChangedEventHandler(object source, SegmentChangedEventArgs args)
        {
            // The sender has to be an HLSEncoder, since it names the segment object; any other
            // sender makes the cast throw.
            HLSEncoder encoder = (HLSEncoder)source;

            switch (args.ChangeType)
            {
                case ChangeType.Added:
                    {

                        // The stream wraps a copy of the payload, and the background upload reads
                        // it later.
                        MemoryStream stream = new MemoryStream(args.Segment.GetBytes());
                        // This catch only sees failures raised before the background task starts;
                        // failures inside the task are handled in UploadSegment.
                        try
                        {
                            UploadSegment(stream, encoder.GetSegmentName(args.Segment));

                        }
                        catch (Exception ex)
                        {
                            HLSPackager.Logger?.Error($"[HLSS3Output] - [{this.Name}] - Failed to upload segment {encoder.GetSegmentName(args.Segment)}: {ex.Message}");
                            this.AddToQueue($"[HLSS3Output] - [{this.Name}] - Failed to upload segment {encoder.GetSegmentName(args.Segment)}: {ex.Message}");
                        }

                        break;
                    }
                case ChangeType.Removed:
                    try
                    {
                        // DeleteSegment also handles its own failures inside its task, so this
                        // catch only covers failures raised before that task starts.
                        DeleteSegment(encoder.GetSegmentName(args.Segment));
                    }
                    catch (Exception ex)
                    {
                        HLSPackager.Logger?.Error($"[HLSS3Output] - [{this.Name}] - Failed to delete segment {encoder.GetSegmentName(args.Segment)}: {ex.Message}");
                        this.AddToQueue($"[HLSS3Output] - [{this.Name}] - Failed to delete segment {encoder.GetSegmentName(args.Segment)}: {ex.Message}");
                    }
                    break;
            }
        }

        private void UploadSegment(Stream stream, string segmentName)
        {
            if (s3Client == null || !this.Enabled) return;

            PutObjectRequest putRequest = new PutObjectRequest
            {
                BucketName = BucketName,
                Key = KeyPrefix + segmentName,
                InputStream = stream,
                ContentType = segmentName.EndsWith(".mp3") ? "audio/mp3" : "audio/aac"
            };

            Task.Run(async () =>
            {
                try
                {
                    PutObjectResponse response = await s3Client.PutObjectAsync(putRequest);
                    // A successful PutObject returns 200 OK; any other status is logged and queued
                    // as a failure.
                    if (response.HttpStatusCode == HttpStatusCode.OK)
                    {
                        HLSPackager.Logger?.Info($"[HLSS3Output] - [{this.Name}] - Segment {segmentName} uploaded to S3");
                    }
                    else
                    {
                        HLSPackager.Logger?.Error($"[HLSS3Output] - [{this.Name}] - Failed to upload segment {segmentName} to S3. HTTP status code: {response.HttpStatusCode}");
                        this.AddToQueue($"[HLSS3Output] - [{this.Name}] - Failed to upload segment {segmentName} to S3. HTTP status code: {response.HttpStatusCode}");
                    }
                }
                catch (Exception ex)
                {
                    HLSPackager.Logger?.Error($"[HLSS3Output] - [{this.Name}] - Error writing Segment to S3: {ex.Message}");
                    this.AddToQueue($"[HLSS3Output] - [{this.Name}] - Error writing Segment to S3: {ex.Message}");
                }
            });
        }

        private void DeleteSegment(string segmentName)
        {
            if (s3Client == null || !this.Enabled) return;

            DeleteObjectRequest request = new DeleteObjectRequest
            {
                BucketName = BucketName,
                Key = KeyPrefix + segmentName
            };

            Task.Run(async () =>
            {
                try
                {
                    DeleteObjectResponse response = s3Client.DeleteObjectAsync(request).GetAwaiter().GetResult();
                    // A delete counts as successful only when S3 returns 204 No Content.
                    if (response.HttpStatusCode == HttpStatusCode.NoContent)
                    {
                        HLSPackager.Logger?.Info($"[HLSS3Output] - [{this.Name}] - Segment {segmentName} deleted from S3");
                    }
                    else
                    {
                        HLSPackager.Logger?.Error($"[HLSS3Output] - [{this.Name}] - Failed to delete segment {segmentName} from S3. HTTP status code: {response.HttpStatusCode}");
                        this.AddToQueue($"[HLSS3Output] - [{this.Name}] - Failed to delete segment {segmentName} from S3. HTTP status code: {response.HttpStatusCode}");
                    }
                }
                catch (Exception ex)
                {
                    HLSPackager.Logger?.Error($"[HLSS3Output] - [{this.Name}] - Error deleting segment from S3: {ex.Message}");
                    this.AddToQueue($"[HLSS3Output] - [{this.Name}] - Error deleting segment from S3: {ex.Message}");
                }
            });
        }


        public void WritePlaylist(string name, string body)
        {
            if (s3Client == null || !this.Enabled) return;

            PutObjectRequest request = new PutObjectRequest
            {
                BucketName = BucketName,
                Key = KeyPrefix + name,
                ContentBody = body,
                ContentType = "application/x-mpegURL"
            };

            Task.Run(async () =>
            {
                try
                {
                    PutObjectResponse response = await s3Client.PutObjectAsync(request);
                    if (response.HttpStatusCode == HttpStatusCode.OK)
                    {
                        // Successful writes are only logged and are not queued.
                        HLSPackager.Logger?.Info($"[HLSS3Output] - [{this.Name}] - Playlist written to S3 with key: {name}");
                    }
                    else
                    {
                        HLSPackager.Logger?.Error($"[HLSS3Output] - [{this.Name}] - Failed to write string to S3. HTTP status code: {response.HttpStatusCode}");
                        this.AddToQueue($"[HLSS3Output] - [{this.Name}] - Failed to write string to S3. HTTP status code: {response.HttpStatusCode}");
                    }
                }
                catch (Exception ex)
                {
                    HLSPackager.Logger?.Error($"[HLSS3Output] - [{this.Name}] - Error writing playlist to S3: {ex.Message}");
                    this.AddToQueue($"[HLSS3Output] - [{this.Name}] - Error writing playlist to S3: {ex.Message}");
                }
            });
        }
    }
}
