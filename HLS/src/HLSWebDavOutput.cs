/*
 * Publishes HLS segments and playlists to a WebDAV server through the WebDavClient built in Init.
 * Each operation starts an asynchronous request and returns at once. A continuation then logs an
 * exception thrown by the request as an error, and a completed response with a failure status as a
 * warning. File names are passed as paths relative to BaseAddress. Init has to run first, because
 * the other methods use the client without checking it for null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using WebDav;

namespace HLS
{
    public class HLSWebDavOutput : IHLSOutput
    {
        private WebDavClient _client;
        public string BaseAddress { get; set; }
        public string Name { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public bool Enabled { get; set; } = true;

        public string Type
        {
            get { return this.GetType().Name; }
        }

        private Queue<(string, DateTime)> queue = new Queue<(string, DateTime)>();

        public Queue<(string, DateTime)> Queue { get => queue; }


        public void ClearQueue() => queue.Clear();

        public void AddToQueue(string item)
        {
            // Once 999 messages are held, the oldest is dropped before the new one is added.
            if (queue.Count >= 999)
                queue.Dequeue();

            // Timestamps are stored in UTC.
            queue.Enqueue((item, DateTime.UtcNow));
        }

        public void RemovePlaylist(string name)
        {
            // The returned task is discarded, so the caller doesn't wait for the delete and
            // exceptions are seen only by the continuation.
            _ = _client.Delete(name).ContinueWith(task =>
            {
                // Exception is checked first, because reading Result on a faulted task would
                // rethrow; a task that completed can still carry a failure status from the server.
                if (task.Exception != null)
                    HLSPackager.Logger?.Error($"WebDav: {Name} - Failed to delete playlist {name}",
                        task.Exception);
                else if (!task.Result.IsSuccessful)
                    HLSPackager.Logger?.Warn(
                        $"WebDav: {Name} - Failed to delete playlist {name} Response: {task.Result.StatusCode} {task.Result.Description}",
                        task.Exception);
            });
        }

        //event handler for segment changed
        public void SegmentChangedEventHandler(object source, SegmentChangedEventArgs args)
        {
            HLSEncoder encoder = (HLSEncoder)source;
            switch (args.ChangeType)
            {
                case ChangeType.Added:
                    {
                        // The stream wraps a copy of the payload and is read asynchronously by
                        // PutFile after this method returns.
                        MemoryStream stream = new MemoryStream(args.Segment.GetBytes());

                        // The segment name is sent as a relative path, so the file is stored under
                        // BaseAddress, and the upload finishes in the background.
                        _ = _client.PutFile(encoder.GetSegmentName(args.Segment), stream).ContinueWith(task =>
                        {
                            if (task.Exception != null)
                                HLSPackager.Logger?.Error(
                                    $"WebDav: {Name} - Failed to write segment {encoder.GetSegmentName(args.Segment)}",
                                    task.Exception);
                            else if (!task.Result.IsSuccessful)
                                HLSPackager.Logger?.Warn(
                                    $"WebDav: {Name} - Failed to write segment {encoder.GetSegmentName(args.Segment)} Response: " +
                                    $"{task.Result.StatusCode} {task.Result.Description}",
                                    task.Exception);
                        });

                        break;
                    }

                case ChangeType.Removed:
                    // The same segment name used for the upload identifies the file to delete.
                    _ = _client.Delete(encoder.GetSegmentName(args.Segment)).ContinueWith(task =>
                    {
                        if (task.Exception != null)
                            HLSPackager.Logger?.Error(
                                $"WebDav: {Name} - Failed to delete segment {encoder.GetSegmentName(args.Segment)}",
                                task.Exception);
                        else if (!task.Result.IsSuccessful)
                            HLSPackager.Logger?.Warn(
                                $"WebDav: {Name} - Failed to delete segment {encoder.GetSegmentName(args.Segment)} Response: " +
                                $"{task.Result.StatusCode} {task.Result.Description}",
                                task.Exception);
                    });
                    break;
            }
        }

        public void WritePlaylist(string name, string body)
        {
            MemoryStream stream = new MemoryStream(Encoding.ASCII.GetBytes(body));

            // The playlist is stored under BaseAddress by its name, and the upload finishes in the
            // background.
            _ = _client.PutFile(name, stream).ContinueWith(task =>
            {
                if (task.Exception != null)
                    HLSPackager.Logger?.Error($"WebDav: {Name} - Failed to write playlist {name}",
                        task.Exception);
                else if (!task.Result.IsSuccessful)
                    HLSPackager.Logger?.Warn(
                        $"WebDav: {Name} - Failed to write playlist {name} Response: {task.Result.StatusCode} {task.Result.Description}",
                        task.Exception);
            });
        }

        /// <summary>
        /// Requests go through the system proxy settings. Credentials are attached only when both
        /// UserName and Password are non-empty; otherwise requests are sent without credentials. An
        /// empty or malformed BaseAddress makes the Uri constructor throw here.
        /// </summary>
        public void Init() => _client = new WebDavClient(new WebDavClientParams
        {
            BaseAddress = new Uri(BaseAddress),
            Proxy = WebRequest.GetSystemWebProxy(),
            Credentials = (string.IsNullOrEmpty(UserName) || string.IsNullOrEmpty(Password)) ? null : new NetworkCredential(UserName, Password)
        });

        public int Id { get; set; } = -1;

        /// <summary>
        /// This is a no-op if Init never ran.
        /// </summary>
        public void Dispose() => _client?.Dispose();
    }
}
