/*
 * Plain data holders: LastUpdatedFileWatch records the path, name, change kind and UTC time of a
 * file change, and ConnectedClientChangedEventArgs carries a client count.
 */
using System;
using System.IO;

public class LastUpdatedFileWatch
{
     public WatcherChangeTypes LastUpdatedType { get; set; }
     public DateTime LastUpdatedTime { get; set; }
     public string FullPath { get; set; }
     public string Name { get; set; }
 }


public class ConnectedClientChangedEventArgs : EventArgs
    {
        public int ConnectedClient { get; private set; }
        public ConnectedClientChangedEventArgs(int status)
        {
            ConnectedClient = status;
        }
}
