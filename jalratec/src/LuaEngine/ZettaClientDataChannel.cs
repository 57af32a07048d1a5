/*
 * Keeps a net.tcp WCF connection to a station status feed and turns station updates into
 * DataReceived events. Connect builds a duplex StatusFeed2Client and a plain StatusFeedClient. The
 * duplex client's callbacks announce changed station ids, and the plain client fetches full
 * stations. SubScribeStations then lists every station, subscribes the ids in myzettasites and
 * polls each one. Every poll goes through PollStation, whether it comes from a pushed change or a
 * manual call, and serializes the station to JSON for subscribers. Failures call ScheduleRetry,
 * which aborts both clients and reconnects ten seconds later, guarded by retryLock and
 * isRetryScheduled.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.ServiceModel;
using Newtonsoft.Json;
using System.Text;
using jalratec.com;

namespace LuaEngine
{
      /// <summary>
      /// Reconnects and health checks run from timers, so its events and the methods below can run
      /// on thread-pool threads as well as on the caller's thread.
      /// </summary>
      public class ZettaClientDataChannel : IDataChannelReceive
    {
        public string Error { get; set; }
        public string lastUpdate { get; set; }
        public event EventHandler<DataReceivedEventArgs> DataReceived;
        public event EventHandler ConnectionEnded;
        public event EventHandler<Exception> ConnectionException;
        private bool _isConnected = false;
        public bool IsConnected { 
            get { return _isConnected; }
            // Raises ConnectionStatusChanged only when the value changes, and does so before
            // storing it, so a handler that reads IsConnected during the event still sees the old
            // value.
            set {
                if (value != _isConnected)
                {
                    if (value)
                    {
                        ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(ConnectionStatus.Online));
                    }
                    else
                    {
                        ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(ConnectionStatus.Offline));
                    }
                    _isConnected = value;
                }
                else
                {
                    _isConnected = value;
                }
            }
        }

        /// <summary>
        /// The base version returns null for any buffer; subclasses can override it to decode raw
        /// data.
        /// </summary>
        protected virtual object ParseData(byte[] buffer, int offset, int length)
        {
            return null;
        }
        public event EventHandler<ConnectionStatusChangedEventArgs> ConnectionStatusChanged;
        public string Username { get; set; } = "Admin";
        public string Password { get; set; } = "Admin";
        protected bool MaintainConnection { get; set; } = true;   
        
        public ConnectionStatus State { get; set; }
        public bool ignoreQueueChanges = false;
        public bool AlertingEnabled = false;
        public int KeepAliveInterval { 
            get
            {
                return _interval;
            }
            // Values below 500 are raised to 500, so 200 becomes 500 while 10000 is kept as given.
            set { 
                if (value < 500)
                {
                    _interval = 500;
                }
                else
                {
                    _interval = value;
                }

            }
        }
        public string KeepAliveMsg { get; set; }
        public bool KeepAliveEnabled { get; set; }

        public int Port { 
            get
            {
                return _port;
            }
            // Changing the port tears the connection down. It reconnects only if the channel was
            // connected beforehand, and isCon is captured first because Disconnect clears
            // IsConnected.
            set
            {
                if (value == _port)
                {
                    return;
                }
                else
                {
                    bool isCon = IsConnected;
                    Disconnect();
                    _port = value;
                    if (isCon)
                    {
                        Connect();
                    }
                   
                }
            }
        }
        public string IPAddress { 
            get
            {
                return _address;
            }
            // Works the same way as Port: it disconnects, stores the new value and reconnects only
            // if the channel was connected before. A null value throws on the Equals call.
            set
            {
                if (value.Equals(_address))
                {
                    return;
                }
                else
                {
                    bool isCon = IsConnected;
                    Disconnect();
                    _address = value;
                    if (isCon)
                    {
                        Connect();
                    }
                }
            }
        }
                
        protected System.ServiceModel.NetTcpBinding tcpBinding;
               
        /// <summary>
        /// Pending delayed reconnect. DelayedConnect creates it, and Connect or disabling the
        /// channel disposes it.
        /// </summary>
        private Timer reconnectTimer;
        private int _port = 3134;
        private string _address = "";
        public int Id { get; set; } = -1;

        private int _interval = 10000;
        /// <summary>
        /// myzettasites holds the stations chosen for subscription and polling. zettasites is
        /// rebuilt by SubScribeStations from every station the server reports.
        /// </summary>
        public List<zettaSite> myzettasites = new List<zettaSite>();
        public List<zettaSite> zettasites = new List<zettaSite>();

        [JsonIgnore()]
        public System.ServiceModel.InstanceContext callbackContext;
       public System.Threading.Timer healthCheckTimer;
        System.ServiceModel.EndpointAddress remoteAddress;
        [JsonIgnore()]
        public StatusFeed2Client StatusClient;
        [JsonIgnore()]
        public StatusFeedClient ManualClient;
        System.ServiceModel.NetTcpBinding binding;
        public bool _enabled = true;
        Uri uri;

        bool isRetryScheduled = false; // Flag to indicate if a retry is scheduled
        private readonly object retryLock = new object(); // Object for locking to avoid multiple retries

        public bool Enabled { 
            get { return _enabled;} 
            // Turning the channel off stops the health timer and any pending reconnect before
            // disconnecting. It then clears MaintainConnection so DelayedConnect schedules
            // nothing. Turning it back on restores MaintainConnection and connects if the channel
            // is offline.
            set { 
                if (_enabled != value) {
                    _enabled = value;
                    if (value == false){
                        StopHealthCheckTimer();
                        reconnectTimer?.Dispose(); // no pending retry reconnects a disabled channel
                        reconnectTimer = null;
                        Disconnect();
                        MaintainConnection = false;
                        isRetryScheduled = false;           
                    }else{
                        MaintainConnection = true;
                        if (IsConnected == false){
                            Connect();
                        }
                    }
                }
            } 
        }
        public override string ToString()
        {
            return "Zetta API :" + _address;
        }
        public string Address { get { return _address; } }
        public string Name { get; set; }
        public virtual string Type { get { return "zettaClient"; } }
        public bool LoggingEnabled { get; set; }
        public string InitMsg { get; set; }

        /// <summary>
        /// With a supplied binding MaintainConnection starts false, so retries are not rescheduled
        /// until Enabled changes from false back to true.
        /// </summary>
        public ZettaClientDataChannel(System.ServiceModel.NetTcpBinding tcpBinding)
        {
            this.MaintainConnection = false;
            this.tcpBinding = tcpBinding;

        }
        
        public ZettaClientDataChannel()
        {
        }

         /// <summary>
         /// Replaces any earlier timer, so at most one delayed reconnect is pending. The timer
         /// repeats every 10000 ms, but the Connect it calls disposes it at once, so it fires a
         /// single time.
         /// </summary>
         public void DelayedConnect()
        {
            if (reconnectTimer != null)
            {
                reconnectTimer.Dispose();
                reconnectTimer = null;
            }
            if (MaintainConnection)
            {
                reconnectTimer = new System.Timers.Timer(10000);
            
                reconnectTimer.Elapsed += (s,e)=>
                {
                    Connect();
                };
                reconnectTimer.Enabled = true;
                reconnectTimer.Start();
            }
        }

        /// <summary>
        /// Clears the retry flag and any reconnect timer first. It builds new clients only when the
        /// binding or the duplex client is missing, which is the state Disconnect and ScheduleRetry
        /// leave behind; otherwise it does nothing more.
        /// </summary>
        public virtual void Connect()
        {
            lock (retryLock)
            {
                isRetryScheduled = false; 
            }

            if (reconnectTimer != null)
            {
                reconnectTimer.Dispose();
                reconnectTimer = null;
            }
            if (tcpBinding == null || StatusClient == null)
            {
                // After ScheduleRetry or Disconnect has nulled the field, a fresh default
                // NetTcpBinding replaces the binding given to the constructor.
                tcpBinding = tcpBinding ?? new System.ServiceModel.NetTcpBinding();
                uri = new Uri("net.tcp://"+IPAddress +":"+ Port.ToString()+"/StatusFeed/TCP");
                binding = tcpBinding; // the binding given to the constructor, else a default one
                // This changes the binding object itself, including one passed in to the
                // constructor.
                binding.ReliableSession.InactivityTimeout = TimeSpan.FromMinutes(1);
                CallbackHandler callback = new CallbackHandler();

                callback.ZettaApiOnChanged += (s,e)=>
                {
                    this.ZettaOnChanged(s,e);
                };
                
                // The callback handler is wrapped in an InstanceContext so the duplex client can
                // route server pushes to it.
                callbackContext = new System.ServiceModel.InstanceContext(callback);

                remoteAddress = new System.ServiceModel.EndpointAddress(uri);

                StatusClient = new StatusFeed2Client(callbackContext, binding , remoteAddress);

                ManualClient = new StatusFeedClient(binding, remoteAddress); 
                
                // Lifecycle events of the callback context keep State, IsConnected and listeners
                // in step with the connection.
                callbackContext.Closing += new EventHandler((s, e) =>
                {
                    this.Closing_(s,e);
                });
                callbackContext.Faulted += new EventHandler((s, e) =>
                {
                   this.Faulted_(s,e);
                });
                callbackContext.Closed += new EventHandler((s, e) =>
                {
                   this.Closed_(s,e);
                });
                callbackContext.Opened += new EventHandler((s, e) =>
                {
                    this.Opened_(s,e);
                });
                callbackContext.Opening += new EventHandler((s, e) =>
                {
                    this.Opening(s,e);
                });

                // Connect has no try block of its own, so SubScribeStations does the first remote
                // call and handles its failures.
                SubScribeStations();
             }
        }

        private void StopHealthCheckTimer()
        {
            if (healthCheckTimer != null)
            {
                healthCheckTimer.Dispose();
                healthCheckTimer = null;
            }
        }

        /// <summary>
        /// The timer fires at once and then every 10 seconds, and any previous timer is stopped
        /// first so that checks never overlap.
        /// </summary>
        private void StartHealthCheckTimer()
        {
            StopHealthCheckTimer();  // Ensure no existing timer is running

            // Initialize the timer to check the connection state every 10 seconds
            healthCheckTimer = new System.Threading.Timer(CheckConnectionHealth, null, TimeSpan.Zero, TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Looks only at the local channel state, so a faulted duplex client is noticed even when
        /// no call is being made.
        /// </summary>
        private void CheckConnectionHealth(object state)
        {
            // Check the state of the StatusClient's channel without pinging
            if (StatusClient.State == System.ServiceModel.CommunicationState.Faulted)
            {
                // Stop the timer as the connection is no longer alive
                StopHealthCheckTimer();

                // Connection is faulted; proceed with scheduling a retry
                ScheduleRetry();
            }
        }

        /// <summary>
        /// A pushed change carries only a type and an id. The change type is turned into its name
        /// for logging, and the station itself is fetched again through PollStation.
        /// </summary>
        private void ZettaOnChanged(object sender, ZettaChangedEventArgs e)
        {
            var changeType = System.Text.Encoding.UTF8.GetBytes(GetChangeType(e.ChangeData.ChangeType));
            if (LoggingEnabled)
            {
                Engine.Logger?.Debug(ToString() + " RX:" + StatusClient.Endpoint.Address.ToString() + " " + JsonConvert.SerializeObject(e));
            }
            if (LoggingEnabled)
            {
                Engine.Logger?.Debug(ToString() + " RX:" + StatusClient.Endpoint.Address.ToString() + " " + System.Text.Encoding.UTF8.GetString(changeType, 0, changeType.Length));
            }
            PollStation(e.ChangeData.ChangedID);
            return;
        }

        /// <summary>
        /// Serializes the whole station, queue included, to UTF-8 JSON. That JSON is the payload
        /// subscribers receive, while the metadata object travels alongside it in Object.
        /// </summary>
        private void ZettaOnChanged(object sender, Station e)
        {
            
            var json = JsonConvert.SerializeObject(e);
            var data = System.Text.Encoding.UTF8.GetBytes(json);
            
            if (LoggingEnabled)
            {
                Engine.Logger?.Debug(ToString() + " RX:" + StatusClient?.Endpoint?.Address.ToString() + " " + System.Text.Encoding.UTF8.GetString (data, 0, data.Length));
            }
            
            // The IP field holds the full endpoint address string, not a bare host.
            DataReceived?.Invoke(this, new DataReceivedEventArgs
            {
                Data = data,
                Length = data.Length,
                IP = StatusClient?.Endpoint?.Address.ToString(),
                Port = Port,
                Object = e.Metadata
            });
            // Keeps the latest JSON so the most recent station state can be read without waiting
            // for an event.
            lastUpdate = json;
        }

        /// <summary>
        /// These lifecycle handlers set State themselves and then raise the event explicitly, so
        /// listeners can receive Offline or Online both from the IsConnected setter and from here.
        /// </summary>
        private void Closing_(object sender, EventArgs e)
        {
            State = ConnectionStatus.Offline;
            Error = "";
            Engine.Logger.Error(ToString() + " Connecting closing");
            IsConnected = false;
            ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(ConnectionStatus.Offline));
        }
        private void Faulted_(object sender, EventArgs e)
        {
            State = ConnectionStatus.Offline;
            Engine.Logger.Error(ToString() + " Connection faulted");
            IsConnected = false;
            ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(ConnectionStatus.Offline));
        }
        private void Closed_(object sender, EventArgs e)
        {
            State = ConnectionStatus.Offline;
            Engine.Logger.Error(ToString() + " Connection closed");
            IsConnected = false;
            ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(ConnectionStatus.Offline));
        }
        private void Opened_(object sender, EventArgs e)
        {
            State = ConnectionStatus.Online;
            Error = "";
            IsConnected = true;
            Engine.Logger.Error(ToString() + " Connection opened");
            ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(ConnectionStatus.Online));
        }
        private void Opening(object sender, EventArgs e)
        {
            State = ConnectionStatus.Connecting;
            Error = "";
            IsConnected = false;
            Engine.Logger.Error(ToString() + " Connection opening");
            ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(ConnectionStatus.Connecting));
        }

        /// <summary>
        /// Replaces the subscription set and resubscribes. For ids 3 and 7 it unsubscribes,
        /// subscribes {3,7} and polls 3 and then 7. An empty list subscribes an empty array and
        /// polls nothing.
        /// </summary>
        public void UpdateSubcriptions(List<zettaSite> sites)
        {
            try
            {
                // The caller's list is stored by reference, so later changes the caller makes to
                // it change what is polled.
                myzettasites = sites;

                int[] stationColln = new int[myzettasites.Count];


                for (int n = 0; n < myzettasites.Count; n++)
                {
                    stationColln[n] = myzettasites[n].id;
                }

                if (StatusClient != null)
                {
               
                    // Unsubscribing first means the server holds only the new set, not the old ids
                    // added to the new ones.
                    StatusClient.UnsubscribeToChanges();
                    StatusClient.SubscribeToChanges(stationColln, ignoreQueueChanges);
                }

                foreach (zettaSite site in myzettasites)
                {
                    PollStation(site.id);
                }
            }
            catch (CommunicationException)
            {
                Engine.Logger.Error("UpdateSubcriptions - A communication error occurred. Attempting to reconnect...");
                ScheduleRetry();
            }
            catch (TimeoutException)
            {
                Engine.Logger.Error("UpdateSubcriptions -Operation timed out. Attempting to reconnect...");
                ScheduleRetry();
            }
            catch (Exception ex)
            {
                Engine.Logger.Error("UpdateSubcriptions - An unexpected error occurred: " + ex.Message);
                ScheduleRetry();
            }
        }

       public void ManualPollStations() {
            foreach (zettaSite site in myzettasites) {
                PollStation(site.id);
            }
        }

        /// <summary>
        /// Runs right after Connect builds the clients and again on each reconnect.
        /// </summary>
        public void SubScribeStations()
        {
            try
            {
                Station[] stations = null;


                    // This is the first remote call on the new duplex client. The connection
                    // counts as live only once it returns, and that is when the health timer
                    // starts and the retry flag clears.
                    stations = StatusClient.GetStations();
                    
                    IsConnected = true;
                    StartHealthCheckTimer();
                    lock (retryLock)
                    {
                        isRetryScheduled = false;
                    }
                

                int[] stationColln = new int[myzettasites.Count];

                // zettasites lists every station the server offers and is rebuilt on each connect.
                zettasites.Clear();

               // A null result from the server throws here, falls into the general catch and
               // schedules a retry.
               for (int s = 0; s < stations.Length; s++)
               {
                   zettasites.Add(new zettaSite(stations[s].Name, stations[s].ID));
               }

               for (int n = 0; n < myzettasites.Count; n++)
                {
                    stationColln[n] = myzettasites[n].id;
                }
                
                StatusClient.SubscribeToChanges(stationColln, ignoreQueueChanges);

                // Poll each site for updates
                foreach (zettaSite site in myzettasites)
                {
                    PollStation(site.id);
                }

            }
            catch (CommunicationException)
            {
                Engine.Logger.Error("SubScribeStations - A communication error occurred. Will attempt to run again later...");
                ScheduleRetry();
            }
            catch (TimeoutException)
            {
                Engine.Logger.Error("SubScribeStations - Operation timed out. Will attempt to run again later...");
                ScheduleRetry();
            }
            catch (Exception ex)
            {
                Engine.Logger.Error("SubScribeStations - An unexpected error occurred: " + ex.Message);
                ScheduleRetry();
            }
        }

        /// <summary>
        /// Does nothing while the channel is disabled. Under the lock, only the first failure
        /// schedules a reconnect, and later failures are ignored until Connect clears the flag.
        /// </summary>
        private void ScheduleRetry()
        {
            if (_enabled){
                lock (retryLock)
                {
                    if (!isRetryScheduled)
                    {
                        IsConnected = false;
                        ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(ConnectionStatus.Offline));
                        Engine.Logger.Error("ScheduleRetry - Retrying Connect in 10");
                        isRetryScheduled = true;
                        ManualClient?.Abort();
                        StatusClient?.Abort();
                        // Nulling the binding makes the next Connect rebuild both clients, because
                        // aborted WCF clients cannot be reopened.
                        tcpBinding = null;
                        DelayedConnect();
                    }
                }
            }
        }

        
        /// <summary>
        /// Fetches one station through the plain client and hands it to the Station overload of
        /// ZettaOnChanged. A station without metadata raises no event.
        /// </summary>
        public void PollStation(int siteid)
        {
            try
            {
                // Polling is skipped while a reconnect is pending or the channel is disabled, so
                // failed calls do not pile up during a retry.
                if (!isRetryScheduled && _enabled)
                {
                    // IsAlive is a round trip; if it returns false, nothing is fetched and no
                    // retry is scheduled.
                    if (ManualClient.IsAlive())
                    {
                        IsConnected = true;
                        Station station = ManualClient.GetStationFull(siteid);
                        lock (retryLock)
                        {
                            isRetryScheduled = false;
                        }
                        if (station?.Metadata != null)
                        {
                            ZettaOnChanged(this, station); // Handle the update
                        }
                    }
                    
                }
                
            }
            catch (CommunicationException)
            {
                Engine.Logger.Error("PollStation - A communication error occurred. Attempting to reconnect...");
                ScheduleRetry();
            }
            catch (TimeoutException)
            {
                Engine.Logger.Error("PollStation - Operation timed out. Attempting to reconnect...");
                ScheduleRetry();
            }
            catch (Exception ex)
            {
                Engine.Logger.Error("PollStation - An unexpected error occurred: " + ex.Message);
                ScheduleRetry();
            }
        }

        /// <summary>
        /// Always reports Offline, even when the channel is already offline.
        /// </summary>
        public void Disconnect()
        {

            State = ConnectionStatus.Offline;
            Error = "Disconnected";
            // Nulling the binding makes the next Connect build new clients.
            tcpBinding = null;
            ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(ConnectionStatus.Offline));
            // A connected channel is closed in the normal way and ConnectionEnded is raised. An
            // offline one is aborted instead, so ConnectionEnded is raised only for a real
            // disconnect.
            if (IsConnected)
            {
                StatusClient?.Close();
                ManualClient?.Close();
                tcpBinding = null;
                
                IsConnected = false;
                ConnectionEnded?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                StatusClient?.Abort(); // a fault or close left them open
                ManualClient?.Abort();
            }
            IsConnected = false;
        }

        

         /// <summary>
         /// Parses text such as "2" and maps it like the int overload. Text that is not a number
         /// throws FormatException.
         /// </summary>
         public string GetMode(string mode)
        {
            return GetMode(int.Parse(mode));
        }

        [ExposeMethodAttribute()]
        public string GetMode(int mode)
        {
            switch (mode)
            {
                    case (int)StationMode.Auto:
                    return "Auto";
                    case (int)StationMode.Invalid:
                    return "Invalid";
                    case (int)StationMode.LiveAssist:
                    return "Live Assist";
                    case (int)StationMode.Manual:
                    return "Manual";
                    case (int)StationMode.Satellite:
                    return "Satellite";
                    case (int)StationMode.SplitClient:
                    return "Split Client";
                    default:
                    return "Unknown";
            }
        }
        /// <summary>
        /// Both Unknown and any value outside the enum map to "Unknown".
        /// </summary>
        [ExposeMethodAttribute()]
        public string GetStatus(int status)
        {
            switch (status)
            {
                case (int)StationStatus.ContentStoreOffline:
                    return "Content Store Offline";
                case (int)StationStatus.Idle:
                    return "Idle";
                case (int)StationStatus.IdlePaused:
                    return "Idle Paused";
                case (int)StationStatus.Offline:
                    return "Offline";
                case (int)StationStatus.OnAir:
                    return "OnAir";
                case (int)StationStatus.OnAirPaused:
                    return "OnAir Paused";
                case (int)StationStatus.PlayerOffline:
                    return "Player Offline";
                case (int)StationStatus.Unknown:
                    return "Unknown";
                default:
                    return "Unknown";
            }

        }
        
       /// <summary>
       /// ZettaOnChanged uses this to log pushed changes by name; unmatched values give "Unknown".
       /// </summary>
       [ExposeMethodAttribute()]
        public string GetChangeType(int status)
        {
            switch (status)
            {
                case (int)ChangeType.Site:
                    return "Site";
                case (int)ChangeType.Station:
                    return "Station";
                case (int)ChangeType.Store:
                    return "Store";
                default:
                    return "Unknown";
            }

        }

        /// <summary>
        /// The buffer arguments are ignored. Every site in myzettasites is polled, and results
        /// arrive through DataReceived.
        /// </summary>
        [ExposeMethodAttribute()]
        public void GetAllStations(byte[] buffer, int offset, int length)
        {
            foreach (zettaSite site in myzettasites)
            {

                PollStation(site.id);
            }
        }

        /// <summary>
        /// Polls any id, whether or not it is in the subscription list.
        /// </summary>
        [ExposeMethodAttribute()]
        public void GetStations(int id)
        {
            PollStation(id);
        } 
      
    }
      /// <summary>
      /// Receives the server's duplex OnChanged pushes and raises them as ZettaApiOnChanged, which
      /// Connect forwards to ZettaOnChanged.
      /// </summary>
      public class CallbackHandler:IStatusFeed2Callback
    {

        public event EventHandler<ZettaChangedEventArgs> ZettaApiOnChanged;

        public void OnChanged(jalratec.com.ChangeData change)
        {
            ZettaApiOnChanged?.Invoke(this, new ZettaChangedEventArgs(change));
        }
    }
      /// <summary>
      /// Carries the ChangeData from a pushed change, and it cannot be replaced after construction.
      /// </summary>
      public class ZettaChangedEventArgs : EventArgs
    {
        public ChangeData ChangeData { get; private set; }
        public ZettaChangedEventArgs(ChangeData _ChangeData)
        {
            ChangeData = _ChangeData;
        }
    }
      /// <summary>
      /// Wraps a full Station, which cannot be replaced after construction.
      /// </summary>
      public class ZettaMetaDataChangedEventArgs : EventArgs
    {
        public Station ChangeData { get; private set; }
        public ZettaMetaDataChangedEventArgs(Station _ChangeData)
        {
            ChangeData = _ChangeData;
        }
    }
}
