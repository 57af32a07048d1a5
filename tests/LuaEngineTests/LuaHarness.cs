/*
 * Gives the engine tests one log4net repository whose in-memory appender receives everything
 * written through Engine.Logger, plus a per-test harness that points an Engine at a new temporary
 * database file and queues each script debug message. Tests add scripts with Add, then block on
 * Next until a message with the expected prefix appears, while Logged searches the engine's own
 * log events. Dispose releases the engine and then deletes the database file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using log4net;
using log4net.Appender;
using log4net.Config;
using LuaEngine;
using Xunit;

namespace Tests.LuaEngineTests
{
    /// <summary>
    /// The engine tests share Engine.Logger, so they run one at a time
    /// </summary>
    [CollectionDefinition("LuaEngine", DisableParallelization = true)]
    public class LuaEngineCollection
    {
    }

    /// <summary>
    /// An engine with a temporary database, whose Log calls from scripts are collected
    /// </summary>
    public sealed class LuaHarness : IDisposable
    {
        /// <summary>
        /// Static, so every harness and every test in the collection writes to the same appender;
        /// nothing here clears it, so Logged can also match text logged by an earlier test.
        /// </summary>
        public static readonly MemoryAppender Appender = new MemoryAppender();

        /// <summary>
        /// Runs once, before the first harness is built; Engine.Logger is static, which is why the
        /// collection turns off parallel runs.
        /// </summary>
        static LuaHarness()
        {
            var repository = LogManager.CreateRepository("LuaEngineTests");
            BasicConfigurator.Configure(repository, Appender);
            Engine.Logger = LogManager.GetLogger("LuaEngineTests", "tests");
        }

        /// <summary>
        /// A new GUID-named file per harness, so two harnesses never open the same database.
        /// </summary>
        public readonly string DatabasePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        public readonly BlockingCollection<string> Logs = new BlockingCollection<string>();
        public Engine Engine;

        public LuaHarness()
        {
            Engine = NewEngine();
        }

        /// <summary>
        /// Every engine made here shares the harness's database path and Logs queue, so an engine
        /// created in the middle of a test reopens the same data and feeds the same queue.
        /// </summary>
        public Engine NewEngine()
        {
            var engine = new Engine { databaseFilePath = DatabasePath };
            engine.LuaDebugMessage += (s, message) => Logs.Add(message?.ToString());
            return engine;
        }

        public ScriptState Add(string function, string script, AvailableCallbacks callback = AvailableCallbacks.DataReceivedBytes, int receiver = -1, bool enabled = true)
        {
            var state = new ScriptState { FunctionName = function, Script = script, Callback = callback, DataReceiverId = receiver, Enabled = enabled };
            Engine.AddScript(state);
            return state;
        }

        /// <summary>
        /// Waits for the next script log starting with the prefix, skipping others
        /// </summary>
        public string Next(string prefix, int timeoutMs = 5000)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            // The remaining time is recomputed on each pass and clamped at zero, so once the
            // deadline passes TryTake no longer blocks and the loop ends when the queue is empty;
            // messages skipped on the way are consumed and are gone for later Next calls.
            while (Logs.TryTake(out string message, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
            {
                if (message.StartsWith(prefix))
                    return message;
            }
            // The last five engine log events go into the exception message to show what the
            // engine was doing when the wait ran out.
            throw new TimeoutException("no log starting with " + prefix + string.Join("\n", Appender.GetEvents().Select(e => e.RenderedMessage).TakeLast(5)));
        }

        public bool Logged(string text)
        {
            return Appender.GetEvents().Any(e => e.RenderedMessage.Contains(text));
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free port; the listener is stopped again
            // so the caller can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The engine is disposed first, so it is done with the file before the file is
            // removed.
            Engine.Dispose();
            File.Delete(DatabasePath);
        }
    }
}
