namespace LuaEngine
{
    /// <summary>
    /// Values are numbered from 0 in declaration order, so inserting one renumbers every later
    /// value wherever it is stored as a number.
    /// </summary>
    public enum ConnectionStatus
    {
        Connecting,
        Connected,
        Disconnected,
        Disposed,
        Online,
        Offline
    }

    /// <summary>
    /// The kinds of Axia node lines AxiaRxDataChannel parses
    /// </summary>
    public enum ResponseType
    {
        GPO,
        GPI,
        CFGGPO
    }

    /// <summary>
    /// The callback a script is called through when its channel receives data
    /// </summary>
    public enum AvailableCallbacks
    {
        DataReceivedBytes,
        DataReceivedJson,
        DataReceivedXml,
        DataReceivedUtf8,
        AxiaDataReceived
    }
}
