/*
 * Implements the receive channels the engine reads from, each raising DataReceived with raw bytes
 * and an optional parsed object. A directory watcher reads each changed file whole. A TCP client
 * runs a receive loop with optional retries and keep-alives. A TCP listener wraps each accepted
 * socket in a client channel and forwards its data. A timer fires empty events. Callers set the
 * path, endpoint or interval and then call Connect. Setters that change an endpoint disconnect the
 * channel and reconnect it if it was connected. Logging goes through Engine.Logger when one is
 * set.
 */
using log4net;
using RetryPattern;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Timers;

namespace LuaEngine
{
    /// <summary>
    /// Type holds the raw number and TypeEnum casts to and from it, so writing either one updates
    /// both.
    /// </summary>
    public class ResponseObject
    {
        public int Type;
        public ResponseType TypeEnum
        {
            get => (ResponseType)Type;
            set => Type = (int)value;
        }
        public object Response { get; set; }
    }

    public class FileWatcherChangedEventArgs : EventArgs
    {
        public LastUpdatedFileWatch Status { get; private set; }
        public FileWatcherChangedEventArgs(LastUpdatedFileWatch status)
        {
            Status = status;
        }
    }
    public class ConnectionStatusChangedEventArgs : EventArgs
    {
        public ConnectionStatus Status { get; private set; }
        public ConnectionStatusChangedEventArgs(ConnectionStatus status)
        {
            Status = status;
        }
    }
    /// <summary>
    /// For TCP channels Data is the whole receive buffer, and only the first Length bytes are
    /// valid. The same array is reused for the next receive as soon as the handlers return, so a
    /// handler that keeps the bytes must copy them.
    /// </summary>
    public class DataReceivedEventArgs
    {
        public byte[] Data { get; set; }
        public int Length { get; set; }
        public int Port { get; set; }
        public string IP { get; set; }

        public object Object { get; set; }

        public string Source => $"{this.IP}:{this.Port}";
    }

    public class FileWatcherDataChannel : IDataChannelReceive
    {
        /// <summary>
        /// Wraps the file read in OnChanged: ten attempts, one second apart, as set up in the
        /// constructor.
        /// </summary>
        RetryExecutor retryExecutor;
        private FileSystemWatcher fileSystemWatcher;

        public int Id { get; set; } = -1;

        /// <summary>
        /// Reflects whether events should be raised, not whether the directory exists.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return this.isEnabled;
            }
        }

        private bool _isEnabled { get; set; }
        public int Port { get; set; }

        public event EventHandler<FileWatcherChangedEventArgs> FileWatcherChanged;
        public bool isEnabled
        {
            get
            {
                return this._isEnabled;
            }
            set
            {
                // Ignored while no watcher exists, so a value set before a watcher is built, or
                // after Disconnect, does not stick.
                if (this.fileSystemWatcher != null)
                {
                    this.fileSystemWatcher.EnableRaisingEvents = value;
                    this._isEnabled = value;
                }
            }
        }

        public LastUpdatedFileWatch LastUpdated { get; set; }

        /// <summary>
        /// Replaces any existing watcher. A new FileSystemWatcher raises no events until
        /// EnableRaisingEvents is set, which Connect or isEnabled does. Only Changed reads the
        /// file; Created, Renamed and Deleted are only logged.
        /// </summary>
        public void BuildFileWatcher(string file, string filter)
        {
            if (this.fileSystemWatcher != null)
            {
                this.fileSystemWatcher.Dispose();
            }
            this.fileSystemWatcher = new FileSystemWatcher();
            this.fileSystemWatcher.Path = file;



            this.fileSystemWatcher.Created += this.FileSystemWatcher_Created;
            this.fileSystemWatcher.Renamed += this.FileSystemWatcher_Renamed;
            this.fileSystemWatcher.Deleted += this.FileSystemWatcher_Deleted;
            this.fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
            this.fileSystemWatcher.Filter = filter;
            this.fileSystemWatcher.Changed += this.OnChanged;

        }


        // Initialize the file watcher, if there is an error report it with the syste
        public FileWatcherDataChannel(string file, string filter)
        {
            // A missing directory leaves no watcher and records an error text. Connect or a later
            // FilePath assignment can build the watcher once the directory exists.
            this._filePath = file;
            this._filter = filter;
            if (Directory.Exists(file))
            {
                this.BuildFileWatcher(file, filter);
                this.Error = "";
            }
            else
            {
                // No watcher exists at this point, so this assignment changes nothing and
                // isEnabled stays at its default false.
                this.isEnabled = false;
                this.Error = "Directory Does Not Exist";
            }
            RetryStrategy retryStrategy = new RetryStrategy(10, TimeSpan.FromSeconds(1));
            this.retryExecutor = new RetryExecutor(retryStrategy);

        }

        /// <summary>
        /// Publishes the change details first, then reads the whole file and raises DataReceived
        /// with the FileSystemEventArgs as Object. A read that throws is tried again, up to ten
        /// attempts one second apart, and that blocks this watcher callback for up to about nine
        /// seconds.
        /// </summary>
        private void OnChanged(object source, FileSystemEventArgs e)
        {
            LastUpdatedFileWatch status = new LastUpdatedFileWatch();
            status.FullPath = e.FullPath;
            status.LastUpdatedTime = DateTime.UtcNow;
            status.LastUpdatedType = e.ChangeType;
            status.Name = e.Name;

            LastUpdated = status;
            this.FileWatcherChanged?.Invoke(this, new FileWatcherChangedEventArgs(this.LastUpdated));

            if (LoggingEnabled)
            {
                Engine.Logger?.Debug(this.ToString() + " File Changed:" + e.Name);
            }

            byte[] result = null;
            long length = 0;
            try
            {
                this.retryExecutor.Retry(() =>
                {
                    FileStream f = new FileStream(e.FullPath, FileMode.Open, FileAccess.Read);
                    BinaryReader br = new BinaryReader(f);
                    // Length comes from FileInfo and is cast to int, both for ReadBytes and for
                    // the event.
                    length = new FileInfo(e.FullPath).Length;
                    result = br.ReadBytes((int)length);
                    f.Dispose();
                    br.Dispose();
                });
                this.DataReceived?.Invoke(this, new DataReceivedEventArgs() { Data = result, Length = (int)length, IP = "127.0.0.1", Port = 0, Object = e });
            }
            catch (Exception ex)
            {
                // RetryExecutor rethrows after its last attempt. The error is logged here, and no
                // DataReceived is raised for this change.
                Engine.Logger?.Error(this.ToString() + " Failed to handle the change of " + e.Name, ex);
            }

        }

        private void FileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            if (LoggingEnabled)
            {
                Engine.Logger?.Debug(this.ToString() + " File Created:" + e.Name);
            }
        }
        private void FileSystemWatcher_Renamed(object sender, FileSystemEventArgs e)
        {
            if (LoggingEnabled)
            {
                Engine.Logger?.Debug(this.ToString() + " File Renamed:" + e.Name);
            }
        }

        private void FileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (LoggingEnabled)
            {
                Engine.Logger?.Debug(this.ToString() + " File Deleted:" + e.Name);
            }
        }

        public bool LoggingEnabled { get; set; }

        private string _filePath { get; set; }

        private string _filter { get; set; }
        public string Filter
        {
            get
            {
                return _filter;
            }
            set
            {
                _filter = value;
                // The rebuilt watcher starts silent, so Connect is called to re-enable events when
                // the channel was enabled.
                if (Directory.Exists(this._filePath))
                {
                    this.BuildFileWatcher(this._filePath, this._filter);
                    if (this.isEnabled)
                    {
                        this.Connect();
                    }
                    this.Error = "";
                }
                else
                {
                    this.isEnabled = false;
                    this.Error = "Directory Does Not Exist";
                }
            }
        }

        public string Error { get; set; }

        public string FilePath
        {
            get
            {
                return this._filePath;
            }
            set
            {
                this._filePath = value;
                // Rebuilds the watcher the same way Filter does. If the directory is missing, the
                // old watcher stays in place but its events are switched off.
                if (Directory.Exists(value))
                {
                    this.BuildFileWatcher(value, this._filter);
                    if (this.isEnabled)
                    {
                        this.Connect();
                    }
                    this.Error = "";
                }
                else
                {
                    this.isEnabled = false;
                    this.Error = "Directory Does Not Exist";
                }
            }
        }

        public string Name { get; set; }

        public virtual string Type
        {
            get { return "fileWatcher"; }
        }

        public event EventHandler<DataReceivedEventArgs> DataReceived;
        /// <summary>
        /// Builds the watcher on demand, e.g. after Disconnect or once a missing directory appears,
        /// and then copies isEnabled onto it. With no directory it does nothing.
        /// </summary>
        public void Connect()
        {
            if (this.fileSystemWatcher == null && Directory.Exists(this._filePath))
            {
                this.BuildFileWatcher(this._filePath, this._filter);
            }
            if (this.fileSystemWatcher == null)
            {
                return;
            }

            if (isEnabled)
            {
                this.fileSystemWatcher.EnableRaisingEvents = true;
            }
            else
            {
                this.fileSystemWatcher.EnableRaisingEvents = false;
            }

        }

        /// <summary>
        /// Drops the watcher entirely. isEnabled keeps its value, so a later Connect rebuilds the
        /// watcher and resumes in the same state.
        /// </summary>
        public void Disconnect()
        {
            if (this.fileSystemWatcher != null)
            {
                this.fileSystemWatcher.Dispose();
                this.fileSystemWatcher = null;
            }
        }
    }

    /// <summary>
    /// Runs in two modes. Built empty, it dials RemoteEndpoint and retries every RetryInterval
    /// while MaintainConnection holds. Built from an accepted TcpClient, it never retries, and
    /// Connect only starts the receive loop on the existing socket.
    /// </summary>
    public class TcpRxClientDataChannel : IDataChannelReceive, IDisposable
    {
        protected TcpClient tcpClient;
        public bool firstConnect { get; set; } = true;

        /// <summary>
        /// Starts as IPAddress.None, so RemoteEndpoint cannot be dialed until an address is set.
        /// </summary>
        private IPAddress _address = IPAddress.None;
        private int _port;
        private System.Timers.Timer keepAliveTimer;

        int _interval = 10000;
        private Timer reconnectTimer;

        int _retryinterval = 10000;
        private bool _enabled = true;

        public event EventHandler<ConnectionStatusChangedEventArgs> ConnectionStatusChanged;

        public bool Enabled
        {
            get => _enabled;
            set
            {
                // Turning off clears MaintainConnection first, so Disconnect also drops any
                // pending reconnect timer. Turning on restores retries and connects if needed.
                if (_enabled != value)
                {
                    _enabled = value;
                    if (value == false)
                    {
                        MaintainConnection = false;
                        Disconnect();
                    }
                    else
                    {
                        if (!IsConnected)
                        {
                            MaintainConnection = true;
                            Connect();
                        }
                    }
                }
            }
        }
        public bool IsDisposed { get; protected set; }

        public int Id { get; set; } = -1;

        public IPEndPoint RemoteEndpoint
        {
            // Built fresh on each read from the address and port fields.
            get { return new IPEndPoint(_address, _port); }
            set
            {
                // An equal endpoint changes nothing. Otherwise the socket is closed and reopened
                // at the new endpoint only if it was connected, and Port, IPAddress and InitMsg
                // follow the same rule.
                if (value.Equals(RemoteEndpoint))
                    return;

                var wasConnected = IsConnected;
                Disconnect();
                _port = value.Port;
                _address = value.Address;
                if (wasConnected)
                    Connect();
            }
        }
        /// <summary>
        /// Subclasses override this to produce the DataReceived Object; the base returns null. It
        /// runs on the receive callback, and ReceiveData logs any exception it throws without
        /// ending the loop.
        /// </summary>
        protected virtual object ParseData(byte[] buffer, int offset, int length)
        {
            return null;
        }

        /// <summary>
        /// While true, a failed connect or a lost connection schedules Connect again after
        /// RetryInterval, and Disconnect leaves that pending timer alive.
        /// </summary>
        protected bool MaintainConnection { get; set; } = true;

        public event EventHandler<DataReceivedEventArgs> DataReceived;
        public event EventHandler ConnectionEnded;
        public event EventHandler<Exception> ConnectionException;

        public bool IsConnected { get; private set; }

        public ConnectionStatus State { get; set; }

        public int KeepAliveInterval
        {
            get => _interval;
            set
            {
                // Values below 500 ms are raised to 500, e.g. 200 becomes 500. The value is read
                // only when Connect creates the keep-alive timer.
                if (value < 500) { _interval = 500; return; };
                _interval = value;
            }
        }

        public int RetryInterval
        {
            get => _retryinterval;
            set
            {
                // Floors at 1000 ms, e.g. 0 becomes 1000.
                if (value < 1000) { _retryinterval = 1000; return; };
                _retryinterval = value;
            }
        }

        public string KeepAliveMsg { get; set; }

        public string HexKeepAliveMsg
        {
            get
            {
                // UTF-8 bytes as hex with no separators, e.g. "OK" gives "4F4B"; null gives an
                // empty string.
                return BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes(KeepAliveMsg ?? string.Empty)).Replace("-", "");

            }
        }
        public bool KeepAliveEnabled { get; set; } = false;

        public int Port
        {
            get { return _port; }
            set
            {
                if (value == _port)
                    return;
                // Setting the port never connects a channel that was not already connected.
                var wasConnected = IsConnected;
                Disconnect();
                _port = value;
                if (wasConnected)
                    Connect();
            }
        }

        public IPAddress IPAddress
        {
            get { return _address; }
            set
            {
                if (value.Equals(_address))
                    return;

                var wasConnected = IsConnected;
                Disconnect();
                _address = value;
                if (wasConnected)
                    Connect();
            }
        }

        private string _initmsg;
        public string InitMsg
        {
            get => _initmsg;

            set
            {
                // A connected channel reconnects, so the new text is sent at connect time.
                if (value.Equals(_initmsg))
                    return;

                var wasConnected = IsConnected;
                Disconnect();
                _initmsg = value;
                if (wasConnected)
                    Connect();
            }
        }
        public string Name { get; set; }
        public virtual string Type
        {
            get { return "tcpClient"; }
        }
        public bool LoggingEnabled { get; set; } = false;

        public TcpRxClientDataChannel(TcpClient tcpClient)
        {
            // Cleared first so a dropped accepted socket is never redialed. The RemoteEndpoint
            // assignment then only records the peer, because Disconnect closes nothing while
            // IsConnected is false, which leaves the accepted socket open.
            MaintainConnection = false;
            this.tcpClient = tcpClient;
            this.RemoteEndpoint = (IPEndPoint)tcpClient.Client.RemoteEndPoint;
        }

        public TcpRxClientDataChannel()
        {

        }

        /// <summary>
        /// Turns the two-character sequences backslash-r and backslash-n into CR and LF and stores
        /// the result back, so later ticks and HexKeepAliveMsg see the converted text. For example,
        /// PING\r\n typed literally is sent as PING followed by CR LF.
        /// </summary>
        private void SendKeepAlive(object source, ElapsedEventArgs e)
        {
            KeepAliveMsg = KeepAliveMsg.Replace("\\r", "\r");
            KeepAliveMsg = KeepAliveMsg.Replace("\\n", "\n");
            var keepAliveBytes = System.Text.Encoding.UTF8.GetBytes(KeepAliveMsg);
            this.Send(keepAliveBytes, 0, keepAliveBytes.Length);
        }

        public virtual void Connect()
        {

            // System.Timers.Timer repeats by default. Disposing it here stops a scheduled retry
            // from firing Connect again every RetryInterval.
            reconnectTimer?.Dispose();
            reconnectTimer = null;
            State = ConnectionStatus.Connecting;
            ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(ConnectionStatus.Connecting));
            try
            {

                // An accepted socket already exists, so only outbound channels dial here. The
                // connect is synchronous and blocks until it succeeds or throws.
                if (tcpClient == null)
                {
                    tcpClient = new TcpClient();
                    tcpClient.ReceiveBufferSize = 10000000;
                    tcpClient.Connect(RemoteEndpoint);
                }
                IsConnected = true;
                firstConnect = false;

                if (InitMsg != null)
                {
                    // Literal \n and \r sequences become LF and CR before sending.
                    string msg = InitMsg.Replace("\\n", "\n").Replace("\\r", "\r");
                    var msgBytes = System.Text.Encoding.UTF8.GetBytes(msg);
                    this.Send(msgBytes, 0, msgBytes.Length);
                }
                if (KeepAliveEnabled)
                {
                    keepAliveTimer = new System.Timers.Timer(this.KeepAliveInterval);
                    keepAliveTimer.Elapsed += SendKeepAlive;
                    keepAliveTimer.AutoReset = true;
                    keepAliveTimer.Enabled = true;
                }
                // Sized from the socket's ReceiveBufferSize, e.g. 10,000,000 bytes for outbound
                // channels. The array is passed as the async state, so ReceiveData gets it back
                // and reuses it.
                var buff = new byte[this.tcpClient.ReceiveBufferSize];

                tcpClient.Client.BeginReceive(buff, 0, tcpClient.ReceiveBufferSize, SocketFlags.None, ReceiveData, buff);

                State = ConnectionStatus.Connected;
                ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(ConnectionStatus.Connected));
            }
            catch (Exception ex)
            {
                // Reports the exception and discards the client, so the next attempt dials fresh.
                // A retry is scheduled only while MaintainConnection is true.
                ConnectionException?.Invoke(this, ex);
                this.Disconnect();
                this.tcpClient?.Dispose();
                this.tcpClient = null;
                if (MaintainConnection)
                {
                    reconnectTimer = new Timer(_retryinterval);
                    reconnectTimer.Elapsed += (object s, ElapsedEventArgs e) =>
                    {
                        Connect();
                    };
                    reconnectTimer.Enabled = true;
                    reconnectTimer.Start();
                }
            }
        }

        // Send data out the specific TCP port
        public void Send(byte[] buffer, int offset, int length)
        {
            // Writes asynchronously only while the socket reports Connected, and nothing is sent
            // otherwise. The TX log line is written either way. Any exception is reported through
            // ConnectionException and rethrown wrapped with the same message.
            try
            {
                if (tcpClient.Connected)
                {
                    tcpClient.Client.BeginSend(buffer, offset, length, SocketFlags.None, SendData, null);
                }

                if (LoggingEnabled)
                {
                    Engine.Logger?.Debug(this.ToString() + " TX:" + RemoteEndpoint.Address.ToString() + " " + System.Text.Encoding.UTF8.GetString(buffer, 0, length));
                }
            }
            catch (Exception e)
            {
                ConnectionException?.Invoke(this, e);
                throw new Exception(e.Message, e);
            }
        }
        public void Send(string msg)
        {
            var msgBytes = System.Text.Encoding.UTF8.GetBytes(msg);
            this.Send(msgBytes, 0, msgBytes.Length);
        }

        /// <summary>
        /// Completes the asynchronous write. Errors are only reported through ConnectionException.
        /// </summary>
        private void SendData(IAsyncResult ar)
        {
            try
            {
                this.tcpClient.Client.EndSend(ar, out _);

            }
            catch (Exception ex)
            {
                ConnectionException?.Invoke(this, ex);
            }
        }

        // Data received event sent out from event manager.
        private void ReceiveData(IAsyncResult ar)
        {
            int bytesRead;
            byte[] buff;
            try
            {
                // A read of zero bytes means the peer closed the connection. Both that case and an
                // EndReceive failure end in Disconnect, plus a retry after RetryInterval while
                // MaintainConnection holds.
                bytesRead = this.tcpClient.Client.EndReceive(ar);
                buff = (byte[])ar.AsyncState;

                if (bytesRead < 1)
                {
                    this.Disconnect();

                    if (MaintainConnection)
                    {
                        reconnectTimer = new Timer(_retryinterval);
                        reconnectTimer.Elapsed += (object s, ElapsedEventArgs e) =>
                        {
                            Connect();
                        };
                        reconnectTimer.Enabled = true;
                        reconnectTimer.Start();
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                ConnectionException?.Invoke(this, ex);
                this.Disconnect();
                if (MaintainConnection)
                {
                    reconnectTimer = new Timer(_retryinterval);
                    reconnectTimer.Elapsed += (object s, ElapsedEventArgs e) =>
                    {
                        Connect();
                    };
                    reconnectTimer.Enabled = true;
                    reconnectTimer.Start();
                }
                return;
            }

            try
            {
                if (LoggingEnabled)
                {
                    Engine.Logger?.Info(this.ToString() + " RX:" + RemoteEndpoint.Address.ToString() + " " + System.Text.Encoding.UTF8.GetString(buff, 0, bytesRead));
                }

                // ParseData runs while the event arguments are built, so parse exceptions and
                // handler exceptions are both logged below and the loop carries on.
                this.DataReceived?.Invoke(this, new DataReceivedEventArgs()
                {
                    Data = buff,
                    Length = bytesRead,
                    IP = RemoteEndpoint.Address.ToString(),
                    Port = RemoteEndpoint.Port,
                    Object = ParseData(buff, 0, bytesRead)
                });

            }
            catch (Exception ex)
            {
                Engine.Logger?.Error(this.ToString() + ex);
            }

            try
            {
                // Re-arms the loop on the same buffer. If a handler disconnected the channel,
                // tcpClient is null and the failure is reported instead.
                tcpClient.Client.BeginReceive(buff, 0, tcpClient.ReceiveBufferSize, SocketFlags.None, ReceiveData, buff);
            }
            catch (Exception ex)
            {
                // disconnected while the data was handled
                ConnectionException?.Invoke(this, ex);
            }

        }

        /// <summary>
        /// Raises Disconnected only when State changes, so repeated calls notify once. The
        /// reconnect timer survives while MaintainConnection is true, which keeps scheduled retries
        /// alive. ConnectionEnded fires only when an open connection was closed, and the server
        /// uses it to drop the client from its list.
        /// </summary>
        public void Disconnect()
        {
            if (this.State != ConnectionStatus.Disconnected)
            {
                this.State = ConnectionStatus.Disconnected;
                ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(ConnectionStatus.Disconnected));
            }
            this.State = ConnectionStatus.Disconnected;
            if (!MaintainConnection)
            {
                reconnectTimer?.Dispose();
                reconnectTimer = null;
            }

            if (IsConnected)
            {
                this.keepAliveTimer?.Dispose();

                this.tcpClient?.Close();
                this.tcpClient?.Dispose();
                this.tcpClient = null;
                this.IsConnected = false;



                ConnectionEnded?.Invoke(this, EventArgs.Empty);
            }
        }

        public override string ToString()
        {
            return $"Tcp Cient Port:{this._port}";
        }

        /// <summary>
        /// MaintainConnection is cleared before Disconnect so the reconnect timer is disposed as
        /// well. Disposed is raised after Disconnected.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
            MaintainConnection = false;
            this.Disconnect();
            this.tcpClient = null;
            this.IsConnected = false;
            this.ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(ConnectionStatus.Disposed));
        }
    }

    /// <summary>
    /// Each accepted socket becomes a TcpRxClientDataChannel whose data, exceptions and end are
    /// handled here. clients is touched from both accept and socket callbacks, so every access
    /// takes its lock, and iteration works on ClientsSnapshot copies.
    /// </summary>
    public class TcpRxServerDataChannel : IDataChannelReceive
    {
        private IPAddress _bindaddress = IPAddress.Any;
        private TcpListener server;
        public List<TcpRxClientDataChannel> clients = new List<TcpRxClientDataChannel>();

        public int Id { get; set; } = -1;

        public event EventHandler<ConnectedClientChangedEventArgs> ConnectedClientChanged;

        /// <summary>
        /// Reads each client's endpoint from a copy of the list.
        /// </summary>
        public IPEndPoint[] ConnectedClients => ClientsSnapshot().Select(client => client.RemoteEndpoint).ToArray();

        public bool IsConnected { get; private set; } = false;

        private int _port;
        public int Port
        {
            get { return _port; }
            set
            {
                // Checks go through Helpers.PortIsValid. A running listener is restarted on the
                // new port.
                if (!Helpers.PortIsValid(value))
                    throw new ArgumentException("Port specified outside of valide range");
                _port = value;
                if (IsConnected)
                {
                    this.Disconnect();
                    this.Connect();
                }
            }
        }

        private bool _enabled = true;
        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled != value)
                {
                    _enabled = value;
                    if (value == false)
                    {
                        Disconnect();
                    }
                    else
                    {
                        if (!IsConnected)
                        {
                            Connect();
                        }
                    }
                }
            }
        }

        public IPAddress BindAddress
        {
            get { return _bindaddress; }
            set
            {
                if (!Helpers.AddressIsValid(value))
                    throw new ArgumentException("IPAddress is not valid");
                _bindaddress = value;
                if (IsConnected)
                {
                    this.Disconnect();
                    this.Connect();
                }
            }
        }

        public string Type
        {
            get { return "tcpServer"; }
        }

        public string Name { get; set; }
        public bool LoggingEnabled { get; set; } = false;
        public event EventHandler<DataReceivedEventArgs> DataReceived;
        public event EventHandler<TcpRxClientDataChannel> NewClientConnected;

        public void Connect()
        {
            // Port 0 throws before the try, so this error reaches the caller instead of being
            // logged.
            if (_port == 0)
                throw new Exception("Port not set");
            try
            {
                if (server != null)
                {
                    server.Stop();
                }

                // Set before Start so that Disconnect in the catch sees a running state and stops
                // the listener.
                IsConnected = true;
                server = new TcpListener(_bindaddress, _port);
                server.Start();
                // The accept loop continues in AcceptTcpClient, which re-arms itself.
                server.BeginAcceptTcpClient(AcceptTcpClient, null);
            }
            catch (Exception ex)
            {
                this.Disconnect();

                Engine.Logger?.Warn(this.ToString() + " An exception occurred while configuring socket", ex);
            }

        }

        /// <summary>
        /// Sends the UTF-8 text to each connected client from a snapshot. An exception from one
        /// Send leaves the loop and skips the remaining clients.
        /// </summary>
        public void BroadcastMessage(string msg)
        {
            foreach (var client in ClientsSnapshot())
            {
                if (client.IsConnected)
                {
                    client.Send(msg);
                }
            }
        }

        private void AcceptTcpClient(IAsyncResult ar)
        {

            try
            {
                // Once the listener stops, this throws and is logged. The BeginAccept below then
                // fails too and ends in Disconnect.
                var tcpClient = server.EndAcceptTcpClient(ar);

                var rxclient = new TcpRxClientDataChannel(tcpClient);
                rxclient.DataReceived += RxClient_DataReceived;
                rxclient.ConnectionException += RxClient_ConnectionException;
                rxclient.ConnectionEnded += RxClient_ConnectionEnded;
                // Added before Connect so that a connection ending at once can still be removed by
                // RxClient_ConnectionEnded.
                lock (this.clients)
                {
                    this.clients.Add(rxclient);
                }
                // On an accepted socket Connect skips dialing and only starts the receive loop.
                rxclient.Connect();
                NewClientConnected?.Invoke(this, rxclient);
                if (LoggingEnabled)
                {

                    Engine.Logger?.Info(this.ToString() + " Accepted connection from " + rxclient.RemoteEndpoint?.ToString());
                }
                // Reports the count after the add, e.g. 3 when this is the third live client.
                this.ConnectedClientChanged?.Invoke(this, new ConnectedClientChangedEventArgs(ClientsSnapshot().Length));

            }
            catch (Exception ex)
            {
                Engine.Logger?.Warn(this.ToString() + " An exception occured while accepting connection", ex);
            }


            // Re-armed in its own try so a failure with one client does not stop later accepts.
            try
            {
                this.server.BeginAcceptTcpClient(AcceptTcpClient, null);
            }
            catch (Exception ex)
            {
                //Indicates a disconnect condition encountered
                Engine.Logger?.Warn(this.ToString() + " An exception occured while awating connections", ex);
                this.Disconnect();
                return;
            }
        }

        private void RxClient_ConnectionException(object sender, Exception e)
        {
            TcpRxClientDataChannel client = (TcpRxClientDataChannel)sender;
            Engine.Logger?.Info(this.ToString() + " Exception from client " + client.RemoteEndpoint?.ToString(), e);
        }

        /// <summary>
        /// Removes the client when its connection closes. Remove does nothing if Disconnect already
        /// cleared the list.
        /// </summary>
        private void RxClient_ConnectionEnded(object sender, EventArgs e)
        {
            TcpRxClientDataChannel client = (TcpRxClientDataChannel)sender;
            Engine.Logger?.Info(this.ToString() + " Connection ended " + client.RemoteEndpoint?.ToString());
            lock (this.clients)
            {
                this.clients.Remove(client);
            }
        }

        /// <summary>
        /// Copies under the lock so callers can iterate without holding it, while clients remove
        /// themselves through ConnectionEnded.
        /// </summary>
        private TcpRxClientDataChannel[] ClientsSnapshot()
        {
            lock (this.clients)
            {
                return this.clients.ToArray();
            }
        }



        /// <summary>
        /// Forwards the client's arguments unchanged, so Source names the remote client rather than
        /// the listener.
        /// </summary>
        private void RxClient_DataReceived(object sender, DataReceivedEventArgs e)
        {
            if (LoggingEnabled)
            {

                Engine.Logger?.Debug(this.ToString() + " RX:" + e.Source + " " + System.Text.Encoding.UTF8.GetString(e.Data, 0, e.Length));
            }
            DataReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Clears IsConnected first so the accept callback's failure path finds the server already
        /// stopped. Clients are disconnected from a snapshot because their ConnectionEnded handlers
        /// remove them from the list, and the list is cleared afterwards.
        /// </summary>
        public void Disconnect()
        {
            if (IsConnected)
            {
                IsConnected = false;

                server?.Stop();

                foreach (TcpRxClientDataChannel client in ClientsSnapshot())
                {
                    client.Disconnect();
                }
                lock (this.clients)
                {
                    this.clients.Clear();
                }
            }
        }

        public override string ToString()
        {
            return $"Tcp Rx Port:{this._port}";
        }
    }

    /// <summary>
    /// Raises DataReceived, with no data, every Interval ms while connected: the engine runs the scripts bound to it
    /// </summary>
    public class EventTimerDataChannel : IDataChannelReceive
    {
        private Timer timer;

        public int Id { get; set; } = -1;
        public string Name { get; set; }
        public string Type
        {
            get { return "eventTimer"; }
        }
        public int Interval { get; set; } = 1000;
        public bool IsConnected { get; private set; }

        public event EventHandler<DataReceivedEventArgs> DataReceived;

        /// <summary>
        /// Calls Disconnect first so a repeated Connect never leaves an older timer running.
        /// Interval is read only here, so a change takes effect on the next Connect.
        /// </summary>
        public void Connect()
        {
            Disconnect();
            timer = new Timer(Interval);
            // Elapsed runs on a thread-pool thread, and ticks can overlap when handlers take
            // longer than Interval.
            timer.Elapsed += (object s, ElapsedEventArgs e) =>
            {
                DataReceived?.Invoke(this, new DataReceivedEventArgs() { Data = new byte[0], Length = 0, IP = "127.0.0.1", Port = 0 });
            };
            timer.AutoReset = true;
            timer.Enabled = true;
            IsConnected = true;
        }

        public void Disconnect()
        {
            timer?.Dispose();
            timer = null;
            IsConnected = false;
        }

        public override string ToString()
        {
            return $"Event Timer Interval:{Interval}ms";
        }
    }
}
