/*
 * Event data pairing a received string with the data channel's id and name and a source label.
 */
using System;

namespace LuaEngine
{
    public class LiveLogEventArgs : EventArgs
    {
        public string DataReceivedString { get; set; }
        public int DataChannelId { get; set; }
        public string DataChannelName { get; set; }
        public string Source { get; set; }
    }
}
