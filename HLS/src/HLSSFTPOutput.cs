/*
 * Publishes HLS segments and playlists to an SFTP server through one SSH.NET SftpClient, which
 * Init creates and connects and which every later call reuses. Init has to run first, and it has
 * no catch, so a failed connection or a refused host key throws to its caller. Uploads and deletes
 * run synchronously on the caller's thread, and their exceptions are logged and swallowed. Remote
 * paths are OutputDirectory, a slash and the file name.
 */
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace HLS
{
    public class HLSSFTPOutput : IHLSOutput
    {
        private SftpClient _client;

        public string BaseAddress { get; set; }
        public int Port { get; set; } = 22;
        public string OutputDirectory { get; set; }
        public bool Enabled { get; set; } = true;
        public string Name { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        // SHA-256 fingerprint of the server's host key as ssh-keygen -l prints it, without "SHA256:"; any other key is refused
        public string HostKeyFingerprint { get; set; }

        public string Type
        {
            get { return this.GetType().Name; }
        }

        private Queue<(string, DateTime)> queue = new Queue<(string, DateTime)>();

        public Queue<(string, DateTime)> Queue { get => queue; }


        public void ClearQueue() => queue.Clear();
        public void AddToQueue(string item)
        {
            // The oldest entry is dropped once 999 are held, so the queue never grows past 999.
            if (queue.Count >= 999)
                queue.Dequeue();

            queue.Enqueue((item, DateTime.Now));
        }

        public void RemovePlaylist(string name)
        {
            try
            {
                // For example, OutputDirectory "/var/www/hls" and name "index.m3u8" delete
                // "/var/www/hls/index.m3u8".
                _client.DeleteFile(OutputDirectory + "/" + name);
                HLSPackager.Logger?.Info($"[HLSSFTPOutput] - [{this.Name}] - Playlist {name} Deleted from SFTP Site");
            }
            catch (Exception e)
            {
                HLSPackager.Logger?.Error($"WebDav: {Name} - Failed to delete playlist {name}", e);
            }
        }

        //event handler for segment changed
        public void SegmentChangedEventHandler(object source, SegmentChangedEventArgs args)
        {
            // The sender has to be an HLSEncoder, because it supplies the remote file name; any
            // other sender makes the cast throw.
            HLSEncoder encoder = (HLSEncoder)source;
            switch (args.ChangeType)
            {
                case ChangeType.Added:
                    {
                        // A new MemoryStream starts at position 0, so UploadFile sends the whole
                        // copied payload.
                        MemoryStream stream = new MemoryStream(args.Segment.GetBytes());
                        try
                        {
                            _client.UploadFile(stream, OutputDirectory + "/" + encoder.GetSegmentName(args.Segment));
                            HLSPackager.Logger?.Info($"[HLSSFTPOutput] - [{this.Name}] - Segment {encoder.GetSegmentName(args.Segment)} uploaded to SFTP Site");
                        }
                        catch (Exception e)
                        {
                            HLSPackager.Logger?.Error($"SFTP: {Name} - Failed to write segment {encoder.GetSegmentName(args.Segment)}", e);
                        }

                        break;
                    }
                case ChangeType.Removed:
                    try
                    {
                        _client.DeleteFile(OutputDirectory + "/" + encoder.GetSegmentName(args.Segment));
                        HLSPackager.Logger?.Info($"[HLSSFTPOutput] - [{this.Name}] - Segment {encoder.GetSegmentName(args.Segment)} Delete from SFTP Site");
                    }
                    catch (Exception e)
                    {
                        HLSPackager.Logger?.Error($"WebDav: {Name} - Failed to delete segment {encoder.GetSegmentName(args.Segment)}", e);
                    }
                    break;
            }
        }

        public void WritePlaylist(string name, string body)
        {
            // Encoding.ASCII writes characters outside ASCII as '?'.
            MemoryStream stream = new MemoryStream(Encoding.ASCII.GetBytes(body));
            try
            {
                _client.UploadFile(stream, OutputDirectory + "/" + name);
                HLSPackager.Logger?.Info($"[HLSSFTPOutput] - [{this.Name}] - Playlist {name} uploaded to SFTP Site");
            }
            catch (Exception e)
            {
                HLSPackager.Logger?.Error($"WebDav: {Name} - Failed to write playlist {name}", e);
            }
        }

        public void Init()
        {
            _client = new SftpClient(BaseAddress, Port, UserName, Password);
            // The handler is attached before Connect so that it runs during the handshake. A host
            // key is accepted only when its SHA-256 fingerprint string equals HostKeyFingerprint
            // exactly, so a null value or a mismatch makes Connect fail.
            _client.HostKeyReceived += (sender, e) => e.CanTrust = e.FingerPrintSHA256 == HostKeyFingerprint;
            _client.Connect();
            // Because this handler is attached after Connect, only errors that occur after the
            // connection is made reach the logger.
            _client.ErrorOccurred += _client_ErrorOccurred;
        }

        private void _client_ErrorOccurred(object sender, Renci.SshNet.Common.ExceptionEventArgs e)
        {
            HLSPackager.Logger?.Error("SFTP Out: SSH connection exception", e.Exception);
        }

        private int _id = -1;
        public int Id { get => _id; set => _id = value; }

        public void Dispose()
        {
            // Disposing the client also closes its SSH connection; this is a no-op if Init never
            // ran.
            _client?.Dispose();
        }
    }
}
