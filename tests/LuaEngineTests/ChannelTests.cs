/*
 * Runs each receive channel end to end through a LuaHarness engine: a TCP server, a TCP client, a
 * file watcher, an event timer and an Axia node. Data reaching the channel must run the registered
 * Lua scripts, and the tests check this through the lines the scripts log. They also check
 * property validation, that retries stop once a channel is disabled, that file changes are not
 * delivered twice, and the GPIO query functions scripts can call.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AxiaNode;
using LuaEngine;
using Xunit;

namespace Tests.LuaEngineTests
{
    [Collection("LuaEngine")]
    public class ChannelTests
    {
        /// <summary>
        /// The id a script receives is the Id that AddReceiver gave the channel; the first receiver
        /// in a fresh harness gets 1, hence "text:1:...".
        /// </summary>
        private const string Utf8Script = "function onText(info, id, text) Log('text:' .. id .. ':' .. text) end";

        [Fact]
        public void TcpServerDataRunsScripts()
        {
            using (var lua = new LuaHarness())
            {
                var channel = new TcpRxServerDataChannel { Port = LuaHarness.FreePort() };
                lua.Engine.AddReceiver(channel);
                lua.Add("onText", Utf8Script, AvailableCallbacks.DataReceivedUtf8);
                channel.Connect();

                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, channel.Port);
                    client.GetStream().Write(Encoding.UTF8.GetBytes("now playing"));
                    Assert.Equal("text:1:now playing", lua.Next("text:"));
                }
                // Port 0 and IPAddress.None are rejected when set, even after the channel has
                // connected.
                Assert.Throws<ArgumentException>(() => channel.Port = 0);
                Assert.Throws<ArgumentException>(() => channel.BindAddress = IPAddress.None);
            }
        }

        [Fact]
        public void TcpClientDataRunsScripts()
        {
            using (var lua = new LuaHarness())
            {
                // Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint.
                var server = new TcpListener(IPAddress.Loopback, 0);
                server.Start();
                var channel = new TcpRxClientDataChannel { IPAddress = IPAddress.Loopback, Port = ((IPEndPoint)server.LocalEndpoint).Port };
                lua.Engine.AddReceiver(channel);
                lua.Add("onText", Utf8Script, AvailableCallbacks.DataReceivedUtf8);
                channel.Connect();

                using (var peer = server.AcceptTcpClient())
                {
                    peer.GetStream().Write(Encoding.UTF8.GetBytes("from the desk"));
                    Assert.Equal("text:1:from the desk", lua.Next("text:"));
                }
                server.Stop();
            }
        }

        [Fact]
        public void FileWatcherDataRunsScripts()
        {
            string directory = Directory.CreateTempSubdirectory().FullName;
            using (var lua = new LuaHarness())
            {
                // The script is added without a callback kind and logs the byte length, so writing
                // "abc" must log 3.
                var channel = new FileWatcherDataChannel(directory, "*.txt") { isEnabled = true };
                lua.Engine.AddReceiver(channel);
                lua.Add("onFile", "function onFile(info, id, data, length) Log('file:' .. info['Name'] .. ':' .. length) end");
                var delivered = new System.Collections.Concurrent.ConcurrentQueue<object>();
                // This handler records each delivered object and then throws, to show that a
                // failing subscriber neither stops the scripts nor gets the same change again
                // (checked by the Distinct comparison below).
                channel.DataReceived += (s, e) => { delivered.Enqueue(e.Object); throw new InvalidOperationException("handler fails"); };
                channel.Connect();

                File.WriteAllText(Path.Combine(directory, "nowplaying.txt"), "abc");
                Assert.Equal("file:nowplaying.txt:3", lua.Next("file:nowplaying.txt:3"));
                // The log count is taken after one pause and compared after another; if the
                // channel's own read of the file raised further events, the count would grow.
                Thread.Sleep(500);
                int runs = lua.Logs.Count;
                Thread.Sleep(500);
                Assert.Equal(runs, lua.Logs.Count); // reading the file is no change
                // One write may raise more than one watcher event, so up to 2 runs are accepted.
                Assert.True(runs <= 2, runs + " runs for one write");
                Assert.Equal(delivered.Count, delivered.Distinct().Count()); // a failing handler gets no change again

                // After a disconnect and reconnect the channel must still watch the directory and
                // report the new file's 4 bytes.
                channel.Disconnect();
                channel.Connect();
                File.WriteAllText(Path.Combine(directory, "next.txt"), "abcd");
                Assert.Equal("file:next.txt:4", lua.Next("file:next.txt:4"));
                channel.Disconnect();
                // Connecting to a directory that does not exist must not throw.
                new FileWatcherDataChannel(Path.Combine(directory, "missing"), "*").Connect();
                // With 2 attempts and no delay, the executor rethrows the IOException once every
                // attempt has failed.
                Assert.Throws<IOException>(() => new RetryPattern.RetryExecutor(new RetryPattern.RetryStrategy(2, TimeSpan.Zero)).Retry(() => throw new IOException("always")));
            }
            Directory.Delete(directory, true);
        }

        [Fact]
        public void EventTimerRunsItsScriptsWhileConnected()
        {
            using (var lua = new LuaHarness())
            {
                var timer = new EventTimerDataChannel { Interval = 100 };
                lua.Engine.AddReceiver(timer);
                lua.Add("onTick", "function onTick(id) Log('tick:' .. id) end", AvailableCallbacks.AxiaDataReceived, timer.Id);
                lua.Add("onAny", "function onAny() Log('any') end", AvailableCallbacks.AxiaDataReceived);
                timer.Connect();
                for (int i = 0; i < 3; i++)
                    Assert.Equal("tick:1", lua.Next("tick:", 1000));

                Assert.DoesNotContain("any", lua.Logs);
                timer.Disconnect();
                // The pause lets any tick already in flight finish; the logs are then drained so
                // that only a tick after Disconnect could satisfy Next.
                Thread.Sleep(150);
                while (lua.Logs.TryTake(out _)) { }
                Assert.Throws<TimeoutException>(() => lua.Next("tick:", 300));
            }
        }

        [Fact]
        public void DisabledTcpClientStopsRetrying()
        {
            // The listener is built but not started, so the first connect fails and a retry with a
            // 1000 interval is pending.
            var listener = new TcpListener(IPAddress.Loopback, LuaHarness.FreePort());
            var channel = new TcpRxClientDataChannel { IPAddress = IPAddress.Loopback, Port = ((IPEndPoint)listener.LocalEndpoint).Port, RetryInterval = 1000 };
            channel.Connect(); // nobody listens: a retry is pending
            channel.Enabled = false;
            listener.Start();
            // The wait of 1500 is past the retry interval; a disabled channel must not have
            // attempted to connect.
            Thread.Sleep(1500);
            Assert.False(listener.Pending());
            listener.Stop();
        }

        [Fact]
        public void AxiaNodeLinesRunScriptsAndAnswerGpioQueries()
        {
            using (var node = new Node())
            using (var lua = new LuaHarness())
            {
                // The pin string uses 'h' and 'l'. The assertions read 'h' as true and 'l' as
                // false, so GetGPO(2)[4], the fifth character 'l', gives false.
                node.GPOs[2] = "hhhhl";
                node.Start();
                var axia = new AxiaRxDataChannel();
                lua.Engine.AddReceiver(axia);
                lua.Add("onAxia", @"function onAxia(id, lines)
                    for i = 0, lines.Count - 1 do
                      local r = lines[i].Response
                      Log('axia:' .. lines[i].TypeEnum:ToString() .. ':' .. tostring(r.PORT or r.LocalPort))
                    end
                  end", AvailableCallbacks.AxiaDataReceived);
                // Receiver 0 leaves this script to be run by name through RunScript rather than by
                // channel data.
                lua.Add("query", "function query() Log('gpio:' .. tostring(GetGPI(1)[0]) .. ':' .. tostring(GetGPO(2)[4]) .. ':' .. GetCFGGPO(1)) end", receiver: 0);
                axia.Connect();

                Assert.Equal("axia:GPO:1", lua.Next("axia:"));
                Assert.Equal("axia:CFGGPO:2", lua.Next("axia:CFGGPO:2"));
                lua.Engine.RunScript("query");
                // GPI 1 starts with 'h' (true), GPO 2 pin 4 is 'l' (false), and CFGGPO for port 1
                // is 239.192.0.1.
                Assert.Equal("gpio:true:false:239.192.0.1", lua.Next("gpio:"));

                // Sending "GPI 1 lhhhh" turns pin 0 to 'l', so the next query reports false for
                // GetGPI(1)[0].
                node.Send("GPI 1 lhhhh");
                Assert.Equal("axia:GPI:1", lua.Next("axia:"));
                lua.Engine.RunScript("query");
                Assert.Equal("gpio:false:false:239.192.0.1", lua.Next("gpio:"));
                // A second Axia channel on the same engine is rejected.
                Assert.Throws<ArgumentException>(() => lua.Engine.AddReceiver(new AxiaRxDataChannel()));
                axia.Dispose();
            }
        }
    }
}
