namespace jalratec.com {
    using System.Runtime.Serialization;
    using System;

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Event", Namespace="http://jalratec.com")]
    public class Event : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private System.Nullable<System.DateTime> AirTimeUtcField;
        
        private string ArtistField;
        
        private int AssetTypeField;
        
        private string AssetTypeNameField;
        
        private int ChainTypeField;
        
        private System.Nullable<double> CurrentPositionInSecondsField;
        
        private double DurationInSecondsField;
        
        private double DurationToSegueInSecondsField;
        
        private int EditCodeField;
        
        private string EventGUIDField;
        
        private long EventIDField;
        
        private int SplitModeField;
        
        private int StatusField;
        
        private string TitleField;
        
        private int TypeField;
        
        private bool UseAirTimeField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> AirTimeUtc {
            get {
                return this.AirTimeUtcField;
            }
            set {
                this.AirTimeUtcField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Artist {
            get {
                return this.ArtistField;
            }
            set {
                this.ArtistField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int AssetType {
            get {
                return this.AssetTypeField;
            }
            set {
                this.AssetTypeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AssetTypeName {
            get {
                return this.AssetTypeNameField;
            }
            set {
                this.AssetTypeNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ChainType {
            get {
                return this.ChainTypeField;
            }
            set {
                this.ChainTypeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<double> CurrentPositionInSeconds {
            get {
                return this.CurrentPositionInSecondsField;
            }
            set {
                this.CurrentPositionInSecondsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double DurationInSeconds {
            get {
                return this.DurationInSecondsField;
            }
            set {
                this.DurationInSecondsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double DurationToSegueInSeconds {
            get {
                return this.DurationToSegueInSecondsField;
            }
            set {
                this.DurationToSegueInSecondsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int EditCode {
            get {
                return this.EditCodeField;
            }
            set {
                this.EditCodeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string EventGUID {
            get {
                return this.EventGUIDField;
            }
            set {
                this.EventGUIDField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long EventID {
            get {
                return this.EventIDField;
            }
            set {
                this.EventIDField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int SplitMode {
            get {
                return this.SplitModeField;
            }
            set {
                this.SplitModeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Status {
            get {
                return this.StatusField;
            }
            set {
                this.StatusField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Title {
            get {
                return this.TitleField;
            }
            set {
                this.TitleField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Type {
            get {
                return this.TypeField;
            }
            set {
                this.TypeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool UseAirTime {
            get {
                return this.UseAirTimeField;
            }
            set {
                this.UseAirTimeField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="EventChainType", Namespace="http://jalratec.com")]
    public enum EventChainType {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Invalid = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Segue = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutoPost = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Stop = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LinkSong = 4,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="EventEditCode", Namespace="http://jalratec.com")]
    public enum EventEditCode {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Invalid = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SchedulerImport = 100,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SchedulerMove = 101,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SchedulerSkipped = 102,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SchedulerInsert = 103,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserInsert = 200,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserMove = 201,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserSkipped = 202,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserEjected = 203,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserCopy = 204,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SyncToPast = 205,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SyncToFuture = 206,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SequencerFill = 300,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SequencerMove = 301,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SequencerResync = 302,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SequencerExpired = 303,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InsertGpio = 304,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SequencerLiveEventInvalidMode = 305,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FlatFileLoad = 401,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FlatFileMerge = 402,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SplitsInsert = 501,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SplitsAsset = 502,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SplitsTags = 503,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SplitsPosition = 504,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SplitsThirdParty = 505,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SplitsSkipped = 506,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SequencerMasterFill = 306,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SplitsETM = 508,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="EventStatus", Namespace="http://jalratec.com")]
    public enum EventStatus {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        JustPlayed = -3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Invalid = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Ready = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Playing = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Played = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotPlayed = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Error = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FadeEarly = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FadeToStop = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Stopped = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Paused = 9,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WaitingCurrent = 10,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="EventType", Namespace="http://jalratec.com")]
    public enum EventType {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Invalid = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SpotBlock = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TopOfHour = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Pause = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Comment = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SwitchToAutoMode = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SwitchToManual = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SwitchToLiveAssistMode = 12,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SequencerStart = 13,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExactTimeMarker = 15,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EmptyVoiceTrackSlot = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EmptySongSlot = 17,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EmptyLinkSpot = 19,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        GSelectorEvent = 20,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unsupported = 29,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Input = 21,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LinkToMacro = 23,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Macro = 24,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Record = 26,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnresolvedAsset = 27,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        External = 25,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Asset = 106,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EmptySlot = 28,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TrafficLoadPosition = 31,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FillPosition = 32,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="StationMode", Namespace="http://jalratec.com")]
    public enum StationMode {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Invalid = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Auto = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Manual = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LiveAssist = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SplitClient = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Satellite = 5,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="StationStatus", Namespace="http://jalratec.com")]
    public enum StationStatus {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unknown = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Offline = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OnAir = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Idle = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PlayerOffline = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IdlePaused = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OnAirPaused = 6,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ContentStoreOffline = 7,
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(Namespace="http://jalratec.com", ConfigurationName="IStatusFeed")]
public interface IStatusFeed {
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/IsAlive", ReplyAction="http://jalratec.com/IStatusFeed/IsAliveResponse")]
    bool IsAlive();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/IsAlive", ReplyAction="http://jalratec.com/IStatusFeed/IsAliveResponse")]
    System.Threading.Tasks.Task<bool> IsAliveAsync();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStations", ReplyAction="http://jalratec.com/IStatusFeed/GetStationsResponse")]
    jalratec.com.Station[] GetStations();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStations", ReplyAction="http://jalratec.com/IStatusFeed/GetStationsResponse")]
    System.Threading.Tasks.Task<jalratec.com.Station[]> GetStationsAsync();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetBackgroundStations", ReplyAction="http://jalratec.com/IStatusFeed/GetBackgroundStationsResponse")]
    jalratec.com.Station[] GetBackgroundStations();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetBackgroundStations", ReplyAction="http://jalratec.com/IStatusFeed/GetBackgroundStationsResponse")]
    System.Threading.Tasks.Task<jalratec.com.Station[]> GetBackgroundStationsAsync();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetVirtualStations", ReplyAction="http://jalratec.com/IStatusFeed/GetVirtualStationsResponse")]
    jalratec.com.Station[] GetVirtualStations();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetVirtualStations", ReplyAction="http://jalratec.com/IStatusFeed/GetVirtualStationsResponse")]
    System.Threading.Tasks.Task<jalratec.com.Station[]> GetVirtualStationsAsync();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStationHeader", ReplyAction="http://jalratec.com/IStatusFeed/GetStationHeaderResponse")]
    jalratec.com.Station GetStationHeader(int stationID);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStationHeader", ReplyAction="http://jalratec.com/IStatusFeed/GetStationHeaderResponse")]
    System.Threading.Tasks.Task<jalratec.com.Station> GetStationHeaderAsync(int stationID);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStationFull", ReplyAction="http://jalratec.com/IStatusFeed/GetStationFullResponse")]
    jalratec.com.Station GetStationFull(int stationID);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStationFull", ReplyAction="http://jalratec.com/IStatusFeed/GetStationFullResponse")]
    System.Threading.Tasks.Task<jalratec.com.Station> GetStationFullAsync(int stationID);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetSite", ReplyAction="http://jalratec.com/IStatusFeed/GetSiteResponse")]
    jalratec.com.Site GetSite();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetSite", ReplyAction="http://jalratec.com/IStatusFeed/GetSiteResponse")]
    System.Threading.Tasks.Task<jalratec.com.Site> GetSiteAsync();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStores", ReplyAction="http://jalratec.com/IStatusFeed/GetStoresResponse")]
    jalratec.com.Store[] GetStores();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStores", ReplyAction="http://jalratec.com/IStatusFeed/GetStoresResponse")]
    System.Threading.Tasks.Task<jalratec.com.Store[]> GetStoresAsync();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStore", ReplyAction="http://jalratec.com/IStatusFeed/GetStoreResponse")]
    jalratec.com.Store GetStore(int storeID);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStore", ReplyAction="http://jalratec.com/IStatusFeed/GetStoreResponse")]
    System.Threading.Tasks.Task<jalratec.com.Store> GetStoreAsync(int storeID);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/DoNotUseJustForExport", ReplyAction="http://jalratec.com/IStatusFeed/DoNotUseJustForExportResponse")]
    void DoNotUseJustForExport(jalratec.com.StationStatus a, jalratec.com.StationMode b, jalratec.com.EventType c, jalratec.com.EventStatus d, jalratec.com.ChangeType e, jalratec.com.EventChainType f, jalratec.com.EventEditCode g, jalratec.com.EventSplitMode h);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/DoNotUseJustForExport", ReplyAction="http://jalratec.com/IStatusFeed/DoNotUseJustForExportResponse")]
    System.Threading.Tasks.Task DoNotUseJustForExportAsync(jalratec.com.StationStatus a, jalratec.com.StationMode b, jalratec.com.EventType c, jalratec.com.EventStatus d, jalratec.com.ChangeType e, jalratec.com.EventChainType f, jalratec.com.EventEditCode g, jalratec.com.EventSplitMode h);
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(Namespace="http://jalratec.com", ConfigurationName="IStatusFeed2", CallbackContract=typeof(IStatusFeed2Callback))]
public interface IStatusFeed2 {
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/IsAlive", ReplyAction="http://jalratec.com/IStatusFeed/IsAliveResponse")]
    bool IsAlive();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/IsAlive", ReplyAction="http://jalratec.com/IStatusFeed/IsAliveResponse")]
    System.Threading.Tasks.Task<bool> IsAliveAsync();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStations", ReplyAction="http://jalratec.com/IStatusFeed/GetStationsResponse")]
    jalratec.com.Station[] GetStations();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStations", ReplyAction="http://jalratec.com/IStatusFeed/GetStationsResponse")]
    System.Threading.Tasks.Task<jalratec.com.Station[]> GetStationsAsync();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetBackgroundStations", ReplyAction="http://jalratec.com/IStatusFeed/GetBackgroundStationsResponse")]
    jalratec.com.Station[] GetBackgroundStations();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetBackgroundStations", ReplyAction="http://jalratec.com/IStatusFeed/GetBackgroundStationsResponse")]
    System.Threading.Tasks.Task<jalratec.com.Station[]> GetBackgroundStationsAsync();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetVirtualStations", ReplyAction="http://jalratec.com/IStatusFeed/GetVirtualStationsResponse")]
    jalratec.com.Station[] GetVirtualStations();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetVirtualStations", ReplyAction="http://jalratec.com/IStatusFeed/GetVirtualStationsResponse")]
    System.Threading.Tasks.Task<jalratec.com.Station[]> GetVirtualStationsAsync();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStationHeader", ReplyAction="http://jalratec.com/IStatusFeed/GetStationHeaderResponse")]
    jalratec.com.Station GetStationHeader(int stationID);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStationHeader", ReplyAction="http://jalratec.com/IStatusFeed/GetStationHeaderResponse")]
    System.Threading.Tasks.Task<jalratec.com.Station> GetStationHeaderAsync(int stationID);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStationFull", ReplyAction="http://jalratec.com/IStatusFeed/GetStationFullResponse")]
    jalratec.com.Station GetStationFull(int stationID);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStationFull", ReplyAction="http://jalratec.com/IStatusFeed/GetStationFullResponse")]
    System.Threading.Tasks.Task<jalratec.com.Station> GetStationFullAsync(int stationID);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetSite", ReplyAction="http://jalratec.com/IStatusFeed/GetSiteResponse")]
    jalratec.com.Site GetSite();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetSite", ReplyAction="http://jalratec.com/IStatusFeed/GetSiteResponse")]
    System.Threading.Tasks.Task<jalratec.com.Site> GetSiteAsync();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStores", ReplyAction="http://jalratec.com/IStatusFeed/GetStoresResponse")]
    jalratec.com.Store[] GetStores();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStores", ReplyAction="http://jalratec.com/IStatusFeed/GetStoresResponse")]
    System.Threading.Tasks.Task<jalratec.com.Store[]> GetStoresAsync();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStore", ReplyAction="http://jalratec.com/IStatusFeed/GetStoreResponse")]
    jalratec.com.Store GetStore(int storeID);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/GetStore", ReplyAction="http://jalratec.com/IStatusFeed/GetStoreResponse")]
    System.Threading.Tasks.Task<jalratec.com.Store> GetStoreAsync(int storeID);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/DoNotUseJustForExport", ReplyAction="http://jalratec.com/IStatusFeed/DoNotUseJustForExportResponse")]
    void DoNotUseJustForExport(jalratec.com.StationStatus a, jalratec.com.StationMode b, jalratec.com.EventType c, jalratec.com.EventStatus d, jalratec.com.ChangeType e, jalratec.com.EventChainType f, jalratec.com.EventEditCode g, jalratec.com.EventSplitMode h);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed/DoNotUseJustForExport", ReplyAction="http://jalratec.com/IStatusFeed/DoNotUseJustForExportResponse")]
    System.Threading.Tasks.Task DoNotUseJustForExportAsync(jalratec.com.StationStatus a, jalratec.com.StationMode b, jalratec.com.EventType c, jalratec.com.EventStatus d, jalratec.com.ChangeType e, jalratec.com.EventChainType f, jalratec.com.EventEditCode g, jalratec.com.EventSplitMode h);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed2/SubscribeToChanges", ReplyAction="http://jalratec.com/IStatusFeed2/SubscribeToChangesResponse")]
    bool SubscribeToChanges(int[] stationColln, bool bIgnoreQueueChanges);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed2/SubscribeToChanges", ReplyAction="http://jalratec.com/IStatusFeed2/SubscribeToChangesResponse")]
    System.Threading.Tasks.Task<bool> SubscribeToChangesAsync(int[] stationColln, bool bIgnoreQueueChanges);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed2/UnsubscribeToChanges", ReplyAction="http://jalratec.com/IStatusFeed2/UnsubscribeToChangesResponse")]
    bool UnsubscribeToChanges();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://jalratec.com/IStatusFeed2/UnsubscribeToChanges", ReplyAction="http://jalratec.com/IStatusFeed2/UnsubscribeToChangesResponse")]
    System.Threading.Tasks.Task<bool> UnsubscribeToChangesAsync();
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public interface IStatusFeed2Callback {
    
    [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://jalratec.com/IStatusFeed2/OnChanged")]
    void OnChanged(jalratec.com.ChangeData change);
}
