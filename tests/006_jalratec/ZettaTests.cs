using System.Collections.Generic;
using LuaEngine;
using Tests.LuaEngineTests;
using Xunit;

namespace Tests.JalratecTests
{
    [Collection("LuaEngine")]
    public class ZettaTests
    {
        [Fact]
        public void NamesModesStatusesAndChangeTypes()
        {
            var zetta = new ZettaClientDataChannel();
            Assert.Equal(new[] { "Auto", "Live Assist", "Unknown" }, new[] { zetta.GetMode(1), zetta.GetMode("3"), zetta.GetMode(9) });
            Assert.Equal(new[] { "OnAir", "Content Store Offline", "Unknown" }, new[] { zetta.GetStatus(2), zetta.GetStatus(7), zetta.GetStatus(-4) });
            Assert.Equal(new[] { "Site", "Station", "Store", "Unknown" }, new[] { zetta.GetChangeType(0), zetta.GetChangeType(1), zetta.GetChangeType(2), zetta.GetChangeType(5) });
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
                Assert.Equal(1, zetta.Id);

                zetta.Connect();

                Assert.False(zetta.IsConnected);
                Assert.Contains(ConnectionStatus.Offline, statuses);
                Assert.True(lua.Logged("ScheduleRetry - Retrying Connect in 10"));
                zetta.Enabled = false;
            }
        }
    }
}
