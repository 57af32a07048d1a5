#pragma warning disable 1591

[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public class StatusFeedClient : System.ServiceModel.ClientBase<IStatusFeed>, IStatusFeed {

    public StatusFeedClient() {
    }

    public StatusFeedClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress) {
    }
    
    public bool IsAlive() {
        return base.Channel.IsAlive();
    }
    
    public System.Threading.Tasks.Task<bool> IsAliveAsync() {
        return base.Channel.IsAliveAsync();
    }
    
    public jalratec.com.Station[] GetStations() {
        return base.Channel.GetStations();
    }
    
    public System.Threading.Tasks.Task<jalratec.com.Station[]> GetStationsAsync() {
        return base.Channel.GetStationsAsync();
    }
    
    public jalratec.com.Station[] GetBackgroundStations() {
        return base.Channel.GetBackgroundStations();
    }
    
    public System.Threading.Tasks.Task<jalratec.com.Station[]> GetBackgroundStationsAsync() {
        return base.Channel.GetBackgroundStationsAsync();
    }
    
    public jalratec.com.Station[] GetVirtualStations() {
        return base.Channel.GetVirtualStations();
    }
    
    public System.Threading.Tasks.Task<jalratec.com.Station[]> GetVirtualStationsAsync() {
        return base.Channel.GetVirtualStationsAsync();
    }
    
    public jalratec.com.Station GetStationHeader(int stationID) {
        return base.Channel.GetStationHeader(stationID);
    }
    
    public System.Threading.Tasks.Task<jalratec.com.Station> GetStationHeaderAsync(int stationID) {
        return base.Channel.GetStationHeaderAsync(stationID);
    }
    
    public jalratec.com.Station GetStationFull(int stationID) {
        return base.Channel.GetStationFull(stationID);
    }
    
    public System.Threading.Tasks.Task<jalratec.com.Station> GetStationFullAsync(int stationID) {
        return base.Channel.GetStationFullAsync(stationID);
    }
    
    public jalratec.com.Site GetSite() {
        return base.Channel.GetSite();
    }
    
    public System.Threading.Tasks.Task<jalratec.com.Site> GetSiteAsync() {
        return base.Channel.GetSiteAsync();
    }
    
    public jalratec.com.Store[] GetStores() {
        return base.Channel.GetStores();
    }
    
    public System.Threading.Tasks.Task<jalratec.com.Store[]> GetStoresAsync() {
        return base.Channel.GetStoresAsync();
    }
    
    public jalratec.com.Store GetStore(int storeID) {
        return base.Channel.GetStore(storeID);
    }
    
    public System.Threading.Tasks.Task<jalratec.com.Store> GetStoreAsync(int storeID) {
        return base.Channel.GetStoreAsync(storeID);
    }
    
    public void DoNotUseJustForExport(jalratec.com.StationStatus a, jalratec.com.StationMode b, jalratec.com.EventType c, jalratec.com.EventStatus d, jalratec.com.ChangeType e, jalratec.com.EventChainType f, jalratec.com.EventEditCode g, jalratec.com.EventSplitMode h) {
        base.Channel.DoNotUseJustForExport(a, b, c, d, e, f, g, h);
    }
    
    public System.Threading.Tasks.Task DoNotUseJustForExportAsync(jalratec.com.StationStatus a, jalratec.com.StationMode b, jalratec.com.EventType c, jalratec.com.EventStatus d, jalratec.com.ChangeType e, jalratec.com.EventChainType f, jalratec.com.EventEditCode g, jalratec.com.EventSplitMode h) {
        return base.Channel.DoNotUseJustForExportAsync(a, b, c, d, e, f, g, h);
    }
}

[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public class StatusFeed2Client : System.ServiceModel.DuplexClientBase<IStatusFeed2>, IStatusFeed2 {
    
    public StatusFeed2Client(System.ServiceModel.InstanceContext callbackInstance) : 
            base(callbackInstance) {
    }
    
    public StatusFeed2Client(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(callbackInstance, binding, remoteAddress) {
    }
    
    public bool IsAlive() {
        return base.Channel.IsAlive();
    }
    
    public System.Threading.Tasks.Task<bool> IsAliveAsync() {
        return base.Channel.IsAliveAsync();
    }
    
    public jalratec.com.Station[] GetStations() {
        return base.Channel.GetStations();
    }
    
    public System.Threading.Tasks.Task<jalratec.com.Station[]> GetStationsAsync() {
        return base.Channel.GetStationsAsync();
    }
    
    public jalratec.com.Station[] GetBackgroundStations() {
        return base.Channel.GetBackgroundStations();
    }
    
    public System.Threading.Tasks.Task<jalratec.com.Station[]> GetBackgroundStationsAsync() {
        return base.Channel.GetBackgroundStationsAsync();
    }
    
    public jalratec.com.Station[] GetVirtualStations() {
        return base.Channel.GetVirtualStations();
    }
    
    public System.Threading.Tasks.Task<jalratec.com.Station[]> GetVirtualStationsAsync() {
        return base.Channel.GetVirtualStationsAsync();
    }
    
    public jalratec.com.Station GetStationHeader(int stationID) {
        return base.Channel.GetStationHeader(stationID);
    }
    
    public System.Threading.Tasks.Task<jalratec.com.Station> GetStationHeaderAsync(int stationID) {
        return base.Channel.GetStationHeaderAsync(stationID);
    }
    
    public jalratec.com.Station GetStationFull(int stationID) {
        return base.Channel.GetStationFull(stationID);
    }
    
    public System.Threading.Tasks.Task<jalratec.com.Station> GetStationFullAsync(int stationID) {
        return base.Channel.GetStationFullAsync(stationID);
    }
    
    public jalratec.com.Site GetSite() {
        return base.Channel.GetSite();
    }
    
    public System.Threading.Tasks.Task<jalratec.com.Site> GetSiteAsync() {
        return base.Channel.GetSiteAsync();
    }
    
    public jalratec.com.Store[] GetStores() {
        return base.Channel.GetStores();
    }
    
    public System.Threading.Tasks.Task<jalratec.com.Store[]> GetStoresAsync() {
        return base.Channel.GetStoresAsync();
    }
    
    public jalratec.com.Store GetStore(int storeID) {
        return base.Channel.GetStore(storeID);
    }
    
    public System.Threading.Tasks.Task<jalratec.com.Store> GetStoreAsync(int storeID) {
        return base.Channel.GetStoreAsync(storeID);
    }
    
    public void DoNotUseJustForExport(jalratec.com.StationStatus a, jalratec.com.StationMode b, jalratec.com.EventType c, jalratec.com.EventStatus d, jalratec.com.ChangeType e, jalratec.com.EventChainType f, jalratec.com.EventEditCode g, jalratec.com.EventSplitMode h) {
        base.Channel.DoNotUseJustForExport(a, b, c, d, e, f, g, h);
    }
    
    public System.Threading.Tasks.Task DoNotUseJustForExportAsync(jalratec.com.StationStatus a, jalratec.com.StationMode b, jalratec.com.EventType c, jalratec.com.EventStatus d, jalratec.com.ChangeType e, jalratec.com.EventChainType f, jalratec.com.EventEditCode g, jalratec.com.EventSplitMode h) {
        return base.Channel.DoNotUseJustForExportAsync(a, b, c, d, e, f, g, h);
    }
    
    public bool SubscribeToChanges(int[] stationColln, bool bIgnoreQueueChanges) {
        return base.Channel.SubscribeToChanges(stationColln, bIgnoreQueueChanges);
    }
    
    public System.Threading.Tasks.Task<bool> SubscribeToChangesAsync(int[] stationColln, bool bIgnoreQueueChanges) {
        return base.Channel.SubscribeToChangesAsync(stationColln, bIgnoreQueueChanges);
    }
    
    public bool UnsubscribeToChanges() {
        return base.Channel.UnsubscribeToChanges();
    }
    
    public System.Threading.Tasks.Task<bool> UnsubscribeToChangesAsync() {
        return base.Channel.UnsubscribeToChangesAsync();
    }
}

#pragma warning restore 1591
