using System;

namespace LuaEngine
{
    /// <summary>
    /// A source of data whose arrivals run the engine's scripts
    /// </summary>
    public interface IDataChannelReceive
    {
        /// <summary>
        /// Matched against ScriptState.DataReceiverId, where -1 selects every channel.
        /// </summary>
        int Id { get; set; }
        string Name { get; }
        string Type { get; }

        event EventHandler<DataReceivedEventArgs> DataReceived;

        void Connect();
        void Disconnect();
    }
}
