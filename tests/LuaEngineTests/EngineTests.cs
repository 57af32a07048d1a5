/*
 * Tests the Lua engine's dispatch and the functions it exposes to scripts. Data is injected
 * straight into External_DataReceived with a stub channel, so no network is involved. The tests
 * cover how each callback kind gets its arguments (raw bytes, UTF-8 text, parsed JSON and XML),
 * filtering by receiver id, disabled and failing scripts, metadata sent to packagers now, later,
 * by time or cancelled, persistent variables kept across engine instances, startup and stop
 * scripts, email and live-log events, and latency and RDS calls to an encoder. RecordingPackager
 * and RecordingDevice record each call as a string for the assertions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CalsaNiaPrototypes;
using LuaEngine;
using NAudio.Wave;
using Xunit;

namespace Tests.LuaEngineTests
{
    [Collection("LuaEngine")]
    public class EngineTests
    {
        private static DataReceivedEventArgs Data(string text, object obj = null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            return new DataReceivedEventArgs { Data = bytes, Length = bytes.Length, IP = "10.0.0.5", Port = 4000, Object = obj };
        }

        [Fact]
        public void EachCallbackKindGetsItsArguments()
        {
            using (var lua = new LuaHarness())
            {
                var channel = new TcpRxServerDataChannel { Id = 7, Name = "studio" };
                // The info table comes from the event Object: Name is 'n', yet ContainsKey('Key')
                // is false even though the object has a Key. data[0] is 123, the byte for '{'.
                lua.Add("onBytes", "function onBytes(info, id, data, length) Log('bytes:' .. id .. ':' .. length .. ':' .. data[0] .. ':' .. tostring(info['Name']) .. ':' .. tostring(info:ContainsKey('Key'))) end");
                lua.Add("onText", "function onText(info, id, text) Log('text:' .. text) end", AvailableCallbacks.DataReceivedUtf8);
                // hosts[1] yields "Bob", so the parsed array is indexed from zero here, unlike a
                // Lua table.
                lua.Add("onJson", "function onJson(info, id, doc) Log('json:' .. doc['show']['title'] .. ':' .. doc['show']['hosts'][1]) end", AvailableCallbacks.DataReceivedJson);
                lua.Engine.External_DataReceived(channel, Data("{\"show\":{\"title\":\"Morning\",\"hosts\":[\"Ann\",\"Bob\"]}}", new { Name = "n", Key = Guid.NewGuid() }));

                // The JSON text is 50 UTF-8 bytes long, so length is 50.
                Assert.Equal("bytes:7:50:123:n:false", lua.Next("bytes:"));
                Assert.Equal("json:Morning:Bob", lua.Next("json:"));
                Assert.StartsWith("text:{\"show\"", lua.Next("text:"));

                // The script's Id is looked up by FunctionName, because RemoveScript works by Id.
                lua.Engine.RemoveScript(lua.Engine.GetScripts().Single(s => s.FunctionName == "onJson").Id);
                lua.Add("onXml", "function onXml(info, id, doc) Log('xml:' .. doc['show']['title']) end", AvailableCallbacks.DataReceivedXml);
                lua.Engine.External_DataReceived(channel, Data("<?xml version=\"1.0\"?><show><title>Evening</title></show>"));
                Assert.Equal("xml:Evening", lua.Next("xml:"));
            }
        }

        [Fact]
        public void ChannelFilterDisabledScriptsAndScriptErrors()
        {
            using (var lua = new LuaHarness())
            {
                // Data comes from channel 7, so "other" (receiver 8) must not run, "off" is
                // disabled, and "bad" raises a Lua error.
                lua.Add("other", "function other() Log('other') end", receiver: 8);
                lua.Add("off", "function off() Log('off') end", enabled: false);
                lua.Add("bad", "function bad() error('boom') end");
                lua.Add("mine", "function mine() Log('mine') end", receiver: 7);

                lua.Engine.External_DataReceived(new TcpRxServerDataChannel { Id = 7 }, Data("x"));

                // The error in "bad" is logged as an engine exception, and the later script "mine"
                // still runs.
                Assert.Contains("Exception occured while executing script bad", lua.Next("[LuaEngine] - Exception"));
                Assert.Equal("mine", lua.Next("mine"));
                Assert.DoesNotContain(lua.Logs, m => m == "other" || m == "off");
            }
        }

        [Fact]
        public void ScriptsSetPackagerMetadataNowLaterOrNever()
        {
            using (var lua = new LuaHarness())
            {
                var packager = new RecordingPackager();
                lua.Engine.AddPackager(packager);
                lua.Add("meta", @"function meta()
                    SetMetadata(1, 'title', 'Song')
                    SetMetadataTable(1, { artist = 'Band' })
                    SetMetadataWithDelay(1, 'later', 'yes', 100, 'd1')
                    SetMetadataWithDelay(1, 'cancelled', 'no', 150, 'd2')
                    CancelSetMetadataWithDelay('d2')
                    SetMetadataTableWithDelay(1, { tablelater = 'yes' }, 120, 'd3')
                    SetMetadata(9, 'title', 'nowhere')
                  end", receiver: 0);
                Assert.True(lua.Engine.RunScript("meta"));
                // A time 200 ms ahead delays the update, while a time already past is sent at
                // once.
                lua.Engine.SetMetadataByTime(1, "bytime", "yes", DateTime.Now.AddMilliseconds(200));
                lua.Engine.SetMetadataByTime(1, "late", "yes", DateTime.Now.AddSeconds(-1), "d4"); // due already: now

                var received = new List<string>();
                // Updates are collected until none arrives for 2000 ms, which is long enough for
                // every delayed update to fire.
                while (packager.Updates.TryTake(out string update, 2000))
                    received.Add(update);
                // Only the two immediate updates have a fixed order. The delayed ones are compared
                // sorted, and "cancelled=no" must be absent because d2 was cancelled.
                Assert.Equal(new[] { "title=Song", "artist=Band" }, received.Take(2));
                Assert.Equal(new[] { "bytime=yes", "late=yes", "later=yes", "tablelater=yes" }, received.Skip(2).Order());
                // The only packager has Id 1, so a call with packager 9 is logged as not found.
                Assert.True(lua.Logged("couldn't find Packager with ID 9"));
            }
        }

        [Fact]
        public void PersistentVariablesSurviveANewEngine()
        {
            using (var lua = new LuaHarness())
            {
                // The first load creates 'count' with '5', and the load after the update returns
                // '6'. 'gone' is created and then deleted, and updating the missing 'fresh'
                // creates it with '1'.
                lua.Add("vars", @"function vars()
                    Log('v:' .. LoadOrCreatePersistantVariable('count', '5'))
                    UpdatePersistantVariable('count', '6')
                    Log('v:' .. LoadOrCreatePersistantVariable('count'))
                    LoadOrCreatePersistantVariable('gone', 'x')
                    DeletePersistantVariable('gone')
                    UpdatePersistantVariable('fresh', '1')
                    Log('v:' .. LoadOrCreatePersistantVariable('fresh'))
                  end", receiver: 0);
                lua.Engine.RunScript("vars");
                Assert.Equal("v:5", lua.Next("v:"));
                Assert.Equal("v:6", lua.Next("v:"));
                Assert.Equal("v:1", lua.Next("v:"));

                // A new engine reads the stored variables; only '6' and '1' remain, and the
                // deleted 'gone' loads as "".
                var second = lua.NewEngine();
                var variables = second.GetAllCurrentVariables();
                Assert.Equal(new[] { "1", "6" }, variables.Select(v => v.Value.ToString()).Order());
                Assert.Equal("", second.LoadOrCreatePersistantVariable("gone"));
                second.Dispose();
            }
        }

        [Fact]
        public void StartStopRunAddAndRemoveScriptsAndEvents()
        {
            // There is no using block, because the test must call Dispose itself and then check
            // that the stop script ran.
            var lua = new LuaHarness();
            var emails = new List<EmailEventArgs>();
            var live = new List<LiveLogEventArgs>();
            lua.Engine.EmailEvent += (s, e) => emails.Add(e);
            lua.Engine.DataReceivedLogEvent += (s, e) => live.Add(e);
            lua.Add("onstart", "function onstart() Log('started') end", receiver: 0);
            lua.Add("onstop", "function onstop() Log('stopped') end", receiver: 0);
            var hello = lua.Add("hello", "function hello(who) Log('hello ' .. who) Email('Subject', 'Body', 'ops@example.com') end", receiver: 0);

            lua.Engine.RunStartUpScript();
            Assert.Equal("started", lua.Next("started"));
            Assert.True(lua.Engine.RunScript("hello", "studio"));
            Assert.Equal("hello studio", lua.Next("hello"));
            Assert.Equal(("Subject", "Body", "ops@example.com"), (emails[0].Subject, emails[0].MessageBody, emails[0].ToAddress));

            // A script whose Id or FunctionName is already registered is rejected.
            Assert.Throws<ArgumentException>(() => lua.Engine.AddScript(new ScriptState { Id = hello.Id, FunctionName = "other", Script = "" }));
            Assert.Throws<ArgumentException>(() => lua.Add("hello", "function hello() end"));
            lua.Engine.RemoveScript(hello.Id);
            // After removal, RunScript finds no script by that name and returns false.
            Assert.False(lua.Engine.RunScript("hello", "again"));

            lua.Engine.External_DataReceived(new TcpRxServerDataChannel { Id = 3, Name = "desk" }, Data("on air"));
            // The live-log event carries the decoded text, the channel's Id and Name, and the
            // sender as "IP:port".
            Assert.Equal(("on air", 3, "desk", "10.0.0.5:4000"), (live[0].DataReceivedString, live[0].DataChannelId, live[0].DataChannelName, live[0].Source));

            lua.Dispose();
            Assert.Equal("stopped", lua.Next("stopped"));
        }

        [Fact]
        public void LatencyAndRdsCallsReachTheAddedDevice()
        {
            using (var lua = new LuaHarness())
            {
                var device = new RecordingDevice();
                lua.Engine.AddEncoder(device);
                lua.Add("rds", @"function rds()
                    Log('latency:' .. GetProcessorLatency('fm1') .. ':' .. GetProcessorLatencyMs('fm1'))
                    SetRdsPs(3, 'CALSANIA', true)
                    SetRdsRt(3, true, 'Now playing', false)
                    SetRdsTa(3, true, false)
                    SetRdsPs(4, 'NOWHERE', true)
                  end", receiver: 0);
                lua.Engine.RunScript("rds");

                // GetProcessorLatency by name returns the device's 4800, and the millisecond form
                // returns 100, a ratio of 48 per ms.
                Assert.Equal("latency:4800:100", lua.Next("latency:"));
                // RDS calls are routed by encoder Id 3, and the call for Id 4 only logs that no
                // encoder was found.
                Assert.Equal(new[] { "PS CALSANIA True", "RT True Now playing False", "TA True False" }, device.Calls);
                Assert.True(lua.Logged("SetRdsPs called couldn't find Encoder with ID 4"));
            }
        }

        private class RecordingPackager : IPackager
        {
            public readonly BlockingCollection<string> Updates = new BlockingCollection<string>();
            public int Id => 1;
            public string Name => "packager";
            public bool InternallyTriggered => false;
            public bool Enabled => true;
            public TimeLimitedQueue<Tuple<DateTime, string, string>> MetadataHistory => null;
            public void SetMetadata(Dictionary<string, string> metadata) { foreach (var kv in metadata) Updates.Add($"{kv.Key}={kv.Value}"); }
            public void SetMetadata(string key, string value) => Updates.Add($"{key}={value}");
            public string GetMetadata(string key) => null;
            public void Init(IWaveProvider waveProvider) { }
            public void Rename(string name) { }
            public void Play() { }
            public void Stop() { }
        }

        private class RecordingDevice : IAudioDevice
        {
            public readonly List<string> Calls = new List<string>();
            public int Id => 3;
            public string Name => "fm1";
            public int GetProcessorLatency() => 4800;
            public void SetRdsPs(string text, bool now) => Calls.Add($"PS {text} {now}");
            public void SetRdsRt(bool on, string text, bool now) => Calls.Add($"RT {on} {text} {now}");
            public void SetRdsTa(bool tp, bool ta) => Calls.Add($"TA {tp} {ta}");
        }
    }
}
