/*
 * Publishes HLS segments and playlists to an FTP server, building a new short-lived FtpWebRequest
 * for each operation through CreateFtpRequest. Init must run first, because it creates the
 * credentials that later requests reuse and lists OutputDirectory as a connection test. The
 * segment handler uploads added segments and deletes removed ones, WritePlaylist uploads playlist
 * text and RemovePlaylist deletes a playlist. Each operation sets Connected to true once a
 * response arrives and to false when an exception is caught, so Connected reflects the outcome of
 * the most recent request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace HLS
{
    public class HLSFTPOutput : IHLSOutput
    {
        private NetworkCredential _credentials;
        private bool _connected;

        public string BaseAddress { get; set; }
        public int Port { get; set; } = 21;
        public string OutputDirectory { get; set; }
        /// <summary>
        /// Disabling also clears the stored connection flag, so after re-enabling, Connected stays
        /// false until a request succeeds again.
        /// </summary>
        public bool Enabled { get => _enabled; set { _enabled = value; if (!value) this.Connected = false; } }
        public string Name { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public bool Connected
        {
            // Reads false while the output is disabled, whatever the stored flag holds.
            get => _connected && this.Enabled;
            private set => _connected = value;
        }

        public string Type
        {
            get { return this.GetType().Name; }
        }

        private Queue<(string, DateTime)> queue = new Queue<(string, DateTime)>();

        public Queue<(string, DateTime)> Queue { get => queue; }

        public void ClearQueue() => queue.Clear();

        public void RemovePlaylist(string name)
        {
            try
            {
                FtpWebRequest request = CreateFtpRequest(OutputDirectory + "/" + name, WebRequestMethods.Ftp.DeleteFile);
                // Calling GetResponse is what sends the command, and a server error surfaces here
                // as an exception; the response itself is disposed at once.
                using (request.GetResponse())
                {
                    Connected = true;
                }

                HLSPackager.Logger?.Info($"[HLSFTPOutput] - [{Name}] - Playlist {name} Deleted from FTP Site");
            }
            catch (Exception e)
            {
                this.Connected = false;
                HLSPackager.Logger?.Error($"FTP: {Name} - Failed to delete playlist {name}", e);
            }
        }

        //event handler for segment changed
        public void SegmentChangedEventHandler(object source, SegmentChangedEventArgs args)
        {
            // A disabled output ignores both added and removed segments.
            if (!this.Enabled) return;

            // The sender has to be an HLSEncoder, because it supplies the remote file name; any
            // other sender makes this cast throw.
            HLSEncoder encoder = (HLSEncoder)source;
            switch (args.ChangeType)
            {
                case ChangeType.Added:
                    byte[] buffer = args.Segment.GetBytes();
                    // UploadData catches its own failures, so this case needs no try block.
                    UploadData(encoder.GetSegmentName(args.Segment), buffer);
                    break;
                case ChangeType.Removed:
                    try
                    {
                        FtpWebRequest request = CreateFtpRequest(OutputDirectory + "/" + encoder.GetSegmentName(args.Segment), WebRequestMethods.Ftp.DeleteFile);
                        using (request.GetResponse())
                        {
                            Connected = true;
                        }

                        HLSPackager.Logger?.Info($"[HLSFTPOutput] - [{Name}] - Segment {encoder.GetSegmentName(args.Segment)} Deleted from FTP Site");
                    }
                    catch (Exception e)
                    {
                        this.Connected = false;
                        HLSPackager.Logger?.Error($"FTP: {Name} - Failed to delete segment {encoder.GetSegmentName(args.Segment)}", e);
                    }
                    break;
            }
        }

        public void WritePlaylist(string name, string body)
        {
            if (!this.Enabled) return;

            // Encoding.ASCII turns characters outside ASCII into '?', so the uploaded playlist is
            // written in ASCII.
            byte[] buffer = Encoding.ASCII.GetBytes(body);
            UploadData(name, buffer);
        }

        private void UploadData(string fileName, byte[] data)
        {
            try
            {
                FtpWebRequest request = CreateFtpRequest(OutputDirectory + "/" + fileName, WebRequestMethods.Ftp.UploadFile);
                // ContentLength is set before the request stream opens, so the server is told the
                // upload size in advance.
                request.ContentLength = data.Length;

                // Disposing the request stream ends the upload body, and the GetResponse call that
                // follows waits for the server to confirm the transfer.
                using (Stream reqStream = request.GetRequestStream())
                {
                    reqStream.Write(data, 0, data.Length);
                }

                using (request.GetResponse())
                {
                    Connected = true;
                }

                HLSPackager.Logger?.Info($"[HLSFTPOutput] - [{Name}] - Segment {fileName} uploaded to FTP Site");
            }
            catch (Exception e)
            {
                Connected = false;
                HLSPackager.Logger?.Error($"FTP: {Name} - Failed to upload file {fileName}", e);
            }
        }

        private FtpWebRequest CreateFtpRequest(string path, string method)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(Port == 21 ? "ftp://" + BaseAddress + "/" + path : $"ftp://{BaseAddress}:{Port}/{path}");
            request.Method = method;
            request.Credentials = _credentials;
            // Passive mode and binary transfer are used, and with KeepAlive false each request
            // opens and closes its own control connection.
            request.UsePassive = true;
            request.UseBinary = true;
            request.KeepAlive = false;
            return request;
        }

        public void Init()
        {
            // The credentials are created here, so a request built before Init runs carries null
            // credentials.
            _credentials = new NetworkCredential(UserName, Password);
            try
            {
                // Listing OutputDirectory checks both reachability and login; on failure the
                // method only logs and leaves Connected false, and nothing is thrown to the
                // caller.
                using (CreateFtpRequest(OutputDirectory, WebRequestMethods.Ftp.ListDirectory).GetResponse())
                {
                    Connected = true;
                }

                HLSPackager.Logger?.Info($"[HLSFTPOutput] - [{Name}] - Connected Successfully");
            }
            catch (Exception e)
            {
                Connected = false;
                HLSPackager.Logger?.Error("FTP Out: Connection test failed", e);
            }

        }

        private int _id = -1;
        /// <summary>
        /// Outputs start enabled.
        /// </summary>
        private bool _enabled = true;

        public int Id { get => _id; set => _id = value; }

        public HLSFTPOutput()
        {
            this.Connected = false;
        }

        /// <summary>
        /// Nothing is held between requests, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
