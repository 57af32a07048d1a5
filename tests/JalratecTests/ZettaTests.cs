/*
 * Checks the Zetta status-feed data channel against the Lua engine. It covers the text lookups for
 * mode, status and change-type codes, the delivery of a followed station's JSON to a UTF-8 script
 * on connect and on that station's changes, and what happens when no server is listening: the
 * channel goes offline and schedules a retry, and once disabled it does not reconnect.
 */
using System.Collections.Generic;
using LuaEngine;
using Tests.LuaEngineTests;
using Xunit;
using ZettaStatusFeed;

namespace Tests.JalratecTests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, so they cannot run alongside other
    /// collection members that share the engine's state.
    /// </summary>
    [Collection("LuaEngine")]
    public class ZettaTests
    {
        [Fact]
        public void NamesModesStatusesAndChangeTypes()
        {
            var zetta = new ZettaClientDataChannel();
            // GetMode takes an int or a numeric string, and a code it does not know, such as 9,
            // gives "Unknown".
            Assert.Equal(new[] { "Auto", "Live Assist", "Unknown" }, new[] { zetta.GetMode(1), zetta.GetMode("3"), zetta.GetMode(9) });
            // A negative code, such as -4, also falls through to "Unknown".
            Assert.Equal(new[] { "OnAir", "Content Store Offline", "Unknown" }, new[] { zetta.GetStatus(2), zetta.GetStatus(7), zetta.GetStatus(-4) });
            Assert.Equal(new[] { "Site", "Station", "Store", "Unknown" }, new[] { zetta.GetChangeType(0), zetta.GetChangeType(1), zetta.GetChangeType(2), zetta.GetChangeType(5) });
        }

        [Fact]
        public void FollowedStationReachesScriptsOnConnectAndOnEachOfItsChanges()
        {
            int port = LuaHarness.FreePort();
            using (var feed = new StatusFeed(port))
            using (var lua = new LuaHarness())
            {
                feed.AddStation(3, "Rock");
                feed.AddStation(5, "Jazz");
                feed.Start();
                var zetta = new ZettaClientDataChannel { Name = "zetta", IPAddress = "127.0.0.1", Port = port };
                // Only station 3 is followed, so station 5's changes must never reach the script.
                zetta.myzettasites.Add(new zettaSite("", 3));
                lua.Engine.AddReceiver(zetta);
                // The Lua patterns pull Name and Title out of the JSON text, and `or ''` turns a
                // missing Title into an empty string instead of a concatenation error.
                lua.Add("ondata", "function ondata(info, id, text) Log('station:' .. string.match(text, '\"Name\":\"(%a+)') .. ':' .. " +
                    "(string.match(text, '\"Title\":\"([%a ]+)') or '') .. ':' .. info['Mode']) end", AvailableCallbacks.DataReceivedUtf8);

                zetta.Connect();
                // The connect snapshot has no title yet, so the line reads name, an empty title,
                // then Mode 0: "station:Rock::0".
                Assert.Equal("station:Rock::0", lua.Next("station:"));

                feed.Change(3, "Artist - New Title");
                // The Lua pattern stops at '-' because it matches only letters and spaces, so for
                // this line to pass, the Title field in the JSON must hold only "New Title".
                Assert.Equal("station:Rock:New Title:0", lua.Next("station:", 1000));
                feed.Change(5, "Other - Jazz Song");
                // Station 5 is not followed, so no script runs, and Next times out after 1000 ms.
                Assert.Throws<System.TimeoutException>(() => lua.Next("station:", 1000));
                // Disabling the channel keeps it from reconnecting once the feed is disposed.
                zetta.Enabled = false;
            }
        }

        [Fact]
        public void ConnectWithoutServerGoesOfflineAndSchedulesRetry()
        {
            using (var lua = new LuaHarness())
            {
                var zetta = new ZettaClientDataChannel { Name = "zetta", IPAddress = "127.0.0.1", Port = LuaHarness.FreePort() };
                var statuses = new List<ConnectionStatus>();
                zetta.ConnectionStatusChanged += (s, e) => statuses.Add(e.Status);
                lua.Engine.AddReceiver(zetta);
                // AddReceiver numbered this first receiver 1.
                Assert.Equal(1, zetta.Id);

                zetta.Connect();

                Assert.False(zetta.IsConnected);
                Assert.Contains(ConnectionStatus.Offline, statuses);
                // Without a server the connect fails, and the channel logs a retry in 10.
                Assert.True(lua.Logged("ScheduleRetry - Retrying Connect in 10"));
                zetta.Enabled = false;

                // The listener starts only after the channel is disabled, and the test waits 11 s,
                // past the scheduled retry, so a connection attempt would show up as pending.
                var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, zetta.Port);
                listener.Start();
                System.Threading.Thread.Sleep(11000); // past the retry
                Assert.False(listener.Pending(), "a disabled channel does not reconnect");
                listener.Stop();
            }
        }
    }
}
