using System;

namespace HLS
{
    /// <summary>
    /// A destination for the segments and playlists of an HLSPackager
    /// </summary>
    public interface IHLSOutput : IDisposable
    {
        int Id { get; set; }
        string Name { get; }
        bool Enabled { get; }

        /// <summary>
        /// Has the (source, args) shape of an event handler, so it can subscribe directly to
        /// segment change events.
        /// </summary>
        void SegmentChangedEventHandler(object source, SegmentChangedEventArgs args);
        void WritePlaylist(string name, string body);
        void RemovePlaylist(string name);

        void Init();
    }

    public enum ChangeType
    {
        Added,
        Removed
    }
}
