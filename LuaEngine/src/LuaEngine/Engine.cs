/*
 * Hosts one shared NLua state that runs user scripts and exposes a set of this class's public
 * methods to them as Lua globals. AddScript loads scripts into that state. Data arriving from
 * registered receivers flows through Rx_DataReceived, which turns the payload into bytes, JSON,
 * XML or text and calls each enabled script function bound to that receiver and callback. Scripts
 * call back in to push metadata to packagers, either at once or through one-shot timers kept by
 * identifier in activeTimers, to drive encoders, and to keep variables in a LiteDB file. Data
 * callbacks and table timers run Lua under the state's lock and check disposed, which Dispose sets
 * under the same lock before freeing the state.
 */
using CalsaNiaPrototypes;
using log4net;
using LuaEngine.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NLua;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace LuaEngine
{
	public class Engine : IDisposable
	{
		/// <summary>
		/// Pause between the up to three TryRemove attempts made when a pending metadata timer is
		/// taken out of activeTimers.
		/// </summary>
		private static int concurrentDictionaryWaitMs = 15;
		/// <summary>
		/// Shared by every Engine; set it before use, since RunStartUpScript and RunScript call it
		/// without a null check.
		/// </summary>
		public static ILog Logger { get; set; }
		/// <summary>
		/// The single Lua interpreter all scripts share; it also serves as the lock object that
		/// serializes Lua execution between data callbacks, table timers and script runs.
		/// </summary>
		private readonly Lua state;
		private bool disposed; // set with the state's lock held: no callback runs Lua once the state is gone
		public event EventHandler<LiveLogEventArgs> DataReceivedLogEvent;
		public event EventHandler<EmailEventArgs> EmailEvent;
		public event EventHandler<Object> LuaDebugMessage;

		/// <summary>
		/// Keyed by each object's Id; AddReceiver and AddScript assign the next free Id when it is
		/// -1.
		/// </summary>
		private Dictionary<int, IDataChannelReceive> dataChannelReceives = new Dictionary<int, IDataChannelReceive>();
		/// <summary>
		/// Looked up by Id for the Rds calls but by Name in GetProcessorLatency.
		/// </summary>
		private Dictionary<int, IAudioDevice> encoders = new Dictionary<int, IAudioDevice>();
		private Dictionary<int, IPackager> packagers = new Dictionary<int, IPackager>();
		private Dictionary<int, ScriptState> scripts = new Dictionary<int, ScriptState>();

		/// <summary>
		/// Pending one-shot metadata timers keyed by identifier; the entry being present is what
		/// lets the timer's own SetMetadata or SetMetadataTable call go through, so removing it
		/// cancels the update.
		/// </summary>
		private ConcurrentDictionary<string, Timer> activeTimers = new ConcurrentDictionary<string, Timer>();

		/// <summary>
		/// Every persistence method opens this file for the duration of one call, so changing it
		/// redirects later reads and writes.
		/// </summary>
		public string databaseFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calsaniaserver.db");

		/// <summary>
		/// Library names are spliced into import statements, so each must be a namespace the CLR
		/// package can load; a failure throws from DoString and the constructor does not complete.
		/// </summary>
		public Engine(params string[] Libraries)
		{
			state = new Lua();
			state.State.Encoding = Encoding.UTF8;
			// Enables import from Lua, which the imports below depend on.
			state.LoadCLRPackage();
			state.DoString("import ('LuaEngine')");
			if (Libraries != null)
			{
				foreach (var lib in Libraries)
				{
					state.DoString($"import ('{lib}')");
				}
			}
			// Once the host libraries are in, import becomes a no-op, so scripts loaded later by
			// AddScript cannot bring in further CLR namespaces.
			state.DoString($"import = function () end");

			// Each host method is found by its exact public name through reflection and bound to
			// this instance, so renaming or overloading one of these methods breaks its
			// registration (GetMethod returns null for a missing name and throws for an ambiguous
			// one).
			state.RegisterFunction("SetMetadata", this, typeof(Engine).GetMethod("SetMetadata"));
			state.RegisterFunction("SetMetadataTable", this, typeof(Engine).GetMethod("SetMetadataTable"));
			state.RegisterFunction("SetMetadataWithDelay", this, typeof(Engine).GetMethod("SetMetadataWithDelay"));
			state.RegisterFunction("SetMetadataByTime", this, typeof(Engine).GetMethod("SetMetadataByTime"));
			state.RegisterFunction("SetMetadataTableWithDelay", this, typeof(Engine).GetMethod("SetMetadataTableWithDelay"));
			state.RegisterFunction("SetMetadataTableByTime", this, typeof(Engine).GetMethod("SetMetadataTableByTime"));
			state.RegisterFunction("CancelSetMetadataWithDelay", this, typeof(Engine).GetMethod("CancelSetMetadataWithDelay"));
			state.RegisterFunction("GetGPI", this, typeof(Engine).GetMethod("GetGPI"));
			state.RegisterFunction("GetGPO", this, typeof(Engine).GetMethod("GetGPO"));
			state.RegisterFunction("GetCFGGPO", this, typeof(Engine).GetMethod("GetCFGGPO"));
			state.RegisterFunction("Log", this, typeof(Engine).GetMethod("Log"));
			state.RegisterFunction("Email", this, typeof(Engine).GetMethod("Email"));
			state.RegisterFunction("LoadOrCreatePersistantVariable", this, typeof(Engine).GetMethod("LoadOrCreatePersistantVariable"));
			state.RegisterFunction("UpdatePersistantVariable", this, typeof(Engine).GetMethod("UpdatePersistantVariable"));
			state.RegisterFunction("DeletePersistantVariable", this, typeof(Engine).GetMethod("DeletePersistantVariable"));
			state.RegisterFunction("GetProcessorLatency", this, typeof(Engine).GetMethod("GetProcessorLatency"));
			state.RegisterFunction("GetProcessorLatencyMs", this, typeof(Engine).GetMethod("GetProcessorLatencyMs"));
			state.RegisterFunction("SetRdsPs", this, typeof(Engine).GetMethod("SetRdsPs"));
			state.RegisterFunction("SetRdsRt", this, typeof(Engine).GetMethod("SetRdsRt"));
			state.RegisterFunction("SetRdsTa", this, typeof(Engine).GetMethod("SetRdsTa"));
		}
		/// <summary>
		/// Calls the Lua global onstart with three empty strings, but only when an enabled
		/// registered script names that function (matched case-insensitively); otherwise it just
		/// logs.
		/// </summary>
		public void RunStartUpScript()
		{
			lock (state)
			{
				if (scripts.Values.Where(s => s.Enabled && s.FunctionName.Equals("onstart", StringComparison.OrdinalIgnoreCase)).Any())
				{
					using (LuaFunction func = state.GetFunction("onstart"))
					{
						if (func == null)
						{
							Logger.Info("Startup function not found.");
							return;
						}
						func.Call("", "", "");
					}
				}
				else
				{
					Logger.Info("No startup scripts enabled or found.");
				}

			}
		}
		/// <summary>
		/// Counterpart of RunStartUpScript for onstop, reporting to the console; Dispose calls it
		/// first so the script runs while the Lua state still exists.
		/// </summary>
		public void RunShutdown()
		{
			if (scripts.Values.Where(s => s.Enabled && s.FunctionName.Equals("onstop", StringComparison.OrdinalIgnoreCase)).Any())
			{
				using (LuaFunction func = state.GetFunction("onstop"))
				{
					if (func == null)
					{
						Console.WriteLine("Shutdown function not found.");
						return;
					}

					func.Call("", "", "");
				}

			}
			else
			{
				Console.WriteLine("No onstop scripts enabled or found.");
			}
		}

		/// <summary>
		/// Order matters: onstop runs first, then receivers disconnect and pending timers are
		/// disposed, and last the state is freed under its lock, so a callback already inside
		/// finishes first and any later one sees disposed and returns.
		/// </summary>
		public void Dispose()
		{
			RunShutdown();
			foreach (var dataChannel in dataChannelReceives.Values)
			{
				dataChannel?.Disconnect();
			}
			foreach (var timer in activeTimers.Values)
			{
				timer?.Dispose();
			}
			lock (state)
			{
				disposed = true;
				state.Dispose();
			}
		}

		/// <summary>
		/// Lists only variables that are not soft-deleted, that is, whose DeletedAt is still null.
		/// </summary>
		public List<PersistantVariable> GetAllCurrentVariables()
		{
			using (var db = new LiteDB.LiteDatabase(databaseFilePath))
			{
				var collection = db.GetCollection<PersistantVariable>("persistantVariables");
				var persistantVariables = collection.Find(v => v.DeletedAt == null);

				return persistantVariables.ToList();
			}
		}

		/// <summary>
		/// An Id of -1 asks for the next free Id. Both Id and FunctionName must be unique among
		/// added scripts, and the name comparison is exact and case-sensitive.
		/// </summary>
		public void AddScript(ScriptState script)
		{
			if (script.Id == -1)
			{
				script.Id = GetNextScriptId();
			}

			if (scripts.ContainsKey(script.Id))
			{
				throw new ArgumentException("Script with that Id already added");
			}
			if (scripts.Values.Any(s => s.FunctionName == script.FunctionName))
			{
				throw new ArgumentException("Non-unique function name submitted for script");
			}



			// The source runs in the shared state before the script is recorded, so a script that
			// fails to compile or throws leaves no entry. Dispatch later looks up the global
			// function named FunctionName, so the script is expected to define it.
			state.DoString(script.Script);
			scripts[script.Id] = script;
		}

		public void RemoveScript(int id)
		{
			if (!scripts.ContainsKey(id))
			{
				return;
			}
			var rsc = scripts[id];
			// The global is overwritten with an empty function rather than removed, so any later
			// lookup of the name still yields a callable that does nothing.
			state.DoString($"{rsc.FunctionName} = function () end");
			scripts.Remove(id);
		}
		/// <summary>
		/// An Id of -1 gets the next free Id. Only one receiver of the type checked below is
		/// allowed, because GetGPI, GetGPO and GetCFGGPO read from the first such receiver.
		/// </summary>
		public void AddReceiver(IDataChannelReceive rx)
		{
			if (rx.Id == -1)
			{
				rx.Id = GetNextDatachannelId();
			}

			if (dataChannelReceives.ContainsKey(rx.Id))
			{
				throw new ArgumentException("DataChannelReceive with that Id already added");
			}
			if (rx.GetType() == typeof(AxiaRxDataChannel))
			{
				if (dataChannelReceives.Values.Any(arx => arx.GetType() == typeof(AxiaRxDataChannel)))
				{
					throw new ArgumentException("Lua Engine currently only supports 1 Axia device");
				}
			}


			dataChannelReceives[rx.Id] = rx;
			// From here on every DataReceived event of the receiver is routed into the scripts.
			rx.DataReceived += Rx_DataReceived;
		}

		/// <summary>
		/// The next Id is one past the current highest, not the lowest gap: with Ids {1, 4} it
		/// returns 5, and with none it returns 1.
		/// </summary>
		public int GetNextDatachannelId()
		{
			if (dataChannelReceives.Count() <= 0)
			{
				return 1;
			}
			else
			{
				return dataChannelReceives.Keys.Max() + 1;
			}
		}

		/// <summary>
		/// Same rule as GetNextDatachannelId, applied to script Ids.
		/// </summary>
		private int GetNextScriptId()
		{
			if (scripts.Count() <= 0)
			{
				return 1;
			}
			else
			{
				return scripts.Keys.Max() + 1;
			}
		}

		public List<IDataChannelReceive> GetDataChannels()
		{
			return dataChannelReceives.Values.ToList();
		}

		public List<ScriptState> GetScripts()
		{
			return scripts.Values.ToList();
		}

		public List<IDataChannelReceive> GetReceivers()
		{
			return dataChannelReceives.Values.ToList();
		}

		public List<IPackager> GetPackagers()
		{
			return packagers.Values.ToList();
		}
		/// <summary>
		/// Unsubscribes the instance stored under rx.Id, which need not be rx itself if another
		/// object was registered with that Id.
		/// </summary>
		public void RemoveReceiver(IDataChannelReceive rx)
		{
			if (dataChannelReceives.ContainsKey(rx.Id))
			{
				dataChannelReceives[rx.Id].DataReceived -= Rx_DataReceived;
				dataChannelReceives.Remove(rx.Id);
			}
		}

		/// <summary>
		/// Adding with an Id already present replaces the earlier packager without an error, and
		/// AddEncoder does the same for encoders.
		/// </summary>
		public void AddPackager(IPackager packager)
		{
			packagers[packager.Id] = packager;
		}

		public void AddEncoder(IAudioDevice encoder)
		{
			encoders[encoder.Id] = encoder;
		}

		/// <summary>
		/// Lets a source not registered through AddReceiver feed the same dispatch; sender must
		/// still be an IDataChannelReceive, since Rx_DataReceived casts it.
		/// </summary>
		public void External_DataReceived(object sender, DataReceivedEventArgs e)
		{
			Rx_DataReceived(sender, e);
		}

		/// <summary>
		/// Calls the named Lua function with the given arguments if an enabled script has that
		/// FunctionName (case-insensitive). It returns true only when the call was made, and an
		/// exception from the script propagates to the caller.
		/// </summary>
		public bool RunScript(string script, params object[] arguments)
		{
			lock (state)
			{
				if (scripts.Values.Where(s => s.Enabled && s.FunctionName.Equals(script, StringComparison.OrdinalIgnoreCase)).Any())
				{
					using (LuaFunction func = state.GetFunction(script))
					{
						if (func == null)
						{
							Logger.Info("[LuaEngine] - Startup function not found.");
							return false;
						}
						func.Call(arguments);
						return true;
					}
				}
				else
				{
					Logger.Info("[LuaEngine] - No startup scripts enabled or found.");
					return false;
				}

			}
		}

		/// <summary>
		/// Everything runs under the state's lock, so events from different receivers are handled
		/// one at a time. After the live-log event, the payload goes through passes in a fixed
		/// order: bytes, JSON, XML, UTF-8 text, the receiver-type pass, then the event-timer pass.
		/// The first five passes select enabled scripts whose DataReceiverId is this receiver or -1
		/// and whose Callback matches.
		/// </summary>
		private void Rx_DataReceived(object sender, DataReceivedEventArgs e)
		{
			lock (state)
			{
				// Checked under the lock because Dispose sets it under the same lock before
				// freeing the state.
				if (disposed)
					return;
				// Only the first e.Length bytes of e.Data are payload; every pass decodes with
				// offset 0 and this length.
				DataReceivedLogEvent?.Invoke(sender, new LiveLogEventArgs()
				{
					DataReceivedString = Encoding.UTF8.GetString(e.Data, 0, e.Length),
					DataChannelId = ((IDataChannelReceive)sender).Id,
					DataChannelName = ((IDataChannelReceive)sender).Name,
					Source = e.Source
				});
				IDataChannelReceive source = (IDataChannelReceive)sender;
				// The query is lazy, so the scripts collection is read when the loop enumerates
				// it.
				var tasks = scripts.Values.Where(s =>
						{
							if (s.Enabled)
							{
								if (s.DataReceiverId.Equals(-1) || s.DataReceiverId.Equals(source.Id))
								{
									return s.Callback == AvailableCallbacks.DataReceivedBytes;
								}
							}
							return false;
						});
				foreach (ScriptState s in tasks)
				{
					// Each script call also holds its ScriptState lock, and a failure is logged
					// with its inner-exception chain so the remaining scripts still run.
					lock (s)
					{
						try
						{
							// e.Object is round-tripped through JSON into a flat string dictionary
							// for Lua. The Error handler marks each serialization error handled,
							// so a failing member is skipped instead of aborting the whole
							// conversion.
							Dictionary<string, string> dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(e.Object, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings
							{
								ContractResolver = new IgnoreGuidsResolver(),
								Error = (serializer, err) => err.ErrorContext.Handled = true,
							}));
							using (LuaFunction func = state.GetFunction(s.FunctionName))
							{
								// Byte scripts get the raw buffer plus its valid length, so the
								// script must honour the length rather than the array size.
								func.Call(dict, source.Id.ToString(), e.Data, e.Length);
							}
							dict = null;

						}
						catch (Exception ex)
						{
							Log($"[LuaEngine] - Exception occured while executing script {s.FunctionName} for DataReceievdBytes callback with data b64'{Convert.ToBase64String(e.Data, 0, e.Length)}'");
							Log("[LuaEngine] - " + ex.ToString());
							while (ex.InnerException != null)
							{
								ex = ex.InnerException;
								Log(ex.ToString());
							}
						}
					}
				}

				var jTasks = scripts.Values.Where(s =>
						{
							if (s.Enabled)
							{
								if (s.DataReceiverId.Equals(-1) || s.DataReceiverId.Equals(source.Id))
								{
									return s.Callback == AvailableCallbacks.DataReceivedJson;
								}
							}
							return false;
						});
				// Empty payloads skip JSON parsing entirely; the text is decoded once and shared
				// by all JSON scripts.
				if (e.Length > 0)
				{
					string str = Encoding.UTF8.GetString(e.Data, 0, e.Length);
					foreach (ScriptState s in jTasks)
					{
						lock (s)
						{
							try
							{
								Dictionary<string, string> dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(e.Object, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings
								{
									ContractResolver = new IgnoreGuidsResolver(),
									Error = (serializer, err) => err.ErrorContext.Handled = true,
								}));
								// The parsed result goes to Lua as the third argument and the
								// constant 1 as the fourth; malformed JSON throws here and is
								// logged for this script only.
								IDictionary<String, object> obj = JsonConvert.DeserializeObject<IDictionary<String, object>>(str, new NestedDictionaryConverter());
								using (LuaFunction func = state.GetFunction(s.FunctionName))
								{
									func.Call(dict, source.Id.ToString(), obj, 1);
								}
								dict = null;
								obj = null;
							}
							catch (Exception ex)
							{
								Log($"[LuaEngine] - Exception occured while executing script {s.FunctionName} for DataReceivedJson callback with data '{Convert.ToBase64String(e.Data, 0, e.Length)}'");
								Log("[LuaEngine] - " + ex.ToString());
								while (ex.InnerException != null)
								{
									ex = ex.InnerException;
									Log(ex.ToString());
								}
							}
						}
					}
				}

				var xTasks = scripts.Values.Where(s =>
						{
							if (s.Enabled)
							{
								if (s.DataReceiverId.Equals(-1) || s.DataReceiverId.Equals(source.Id))
								{
									return s.Callback == AvailableCallbacks.DataReceivedXml;
								}
							}
							return false;
						});
				if (e.Length > 0)
				{
					// Control characters are stripped, then the text is split at each "<?" so
					// several documents in one payload are handled separately. For example,
					// "<?xml?><a/><?xml?><b/>" yields "xml?><a/>" and "xml?><b/>", each of which
					// gets "<?" put back below. A fragment that already starts with "<" is kept
					// unchanged.
					var xmlStr = Regex.Replace(Encoding.UTF8.GetString(e.Data, 0, e.Length), @"\p{C}+", string.Empty);
					foreach (var rawxml in xmlStr.Split(new string[] { "<?" }, StringSplitOptions.RemoveEmptyEntries))
					{
						var xml = rawxml;
						if (!xml.StartsWith("<"))
						{
							xml = "<?" + xml;
						}

						xml = xml.Trim();

						// Each fragment is offered to every XML script, so two documents and three
						// scripts make six calls.
						foreach (ScriptState s in xTasks)
						{
							lock (s)
							{
								try
								{
									Dictionary<string, string> dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(e.Object, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings
									{
										ContractResolver = new IgnoreGuidsResolver(),
										Error = (serializer, err) => err.ErrorContext.Handled = true,
									}));
									XmlDocument doc = new XmlDocument();
									// With no resolver, external references in the document are
									// not fetched while loading.
									doc.XmlResolver = null;
									Logger.Info(xml);
									doc.LoadXml(xml);
									// The XML becomes JSON and then the same nested dictionary
									// shape that JSON scripts receive.
									IDictionary<String, object> obj = JsonConvert.DeserializeObject<IDictionary<String, object>>(JsonConvert.SerializeXmlNode(doc), new NestedDictionaryConverter());
									using (LuaFunction func = state.GetFunction(s.FunctionName))
									{
										func.Call(dict, source.Id.ToString(), obj, 1);
									}
									dict = null;
									obj = null;
								}
								catch (Exception ex)
								{
									Log($"[LuaEngine] - Exception occured while executing script {s.FunctionName} for DataReceivedXml callback with data {xml}'");
									Log("[LuaEngine] - " + ex.ToString());
									while (ex.InnerException != null)
									{
										ex = ex.InnerException;
										Log(ex.ToString());
									}
								}
							}
						}
					}
				}

				var sTasks = scripts.Values.Where(s =>
						{
							if (s.Enabled)
							{
								if (s.DataReceiverId.Equals(-1) || s.DataReceiverId.Equals(source.Id))
								{
									return s.Callback == AvailableCallbacks.DataReceivedUtf8;
								}
							}
							return false;
						});

				// Unlike the JSON and XML passes, this pass runs even for an empty payload,
				// handing scripts an empty string.
				if (sTasks.Count() > 0)
				{
					string str = Encoding.UTF8.GetString(e.Data, 0, e.Length);
					foreach (ScriptState s in sTasks)
					{
						lock (s)
						{
							try
							{
								Dictionary<string, string> dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(e.Object, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings
								{
									ContractResolver = new IgnoreGuidsResolver(),
									Error = (serializer, err) => err.ErrorContext.Handled = true,
								}));
								using (LuaFunction func = state.GetFunction(s.FunctionName))
								{
									func.Call(dict, source.Id.ToString(), str);
								}
								dict = null;
							}
							catch (Exception ex)
							{
								Log($"[LuaEngine] - Exception occured while executing script {s.FunctionName} for DataReceievdUtf8 callback with data '{str}'");
								Log("[LuaEngine] - " + ex.ToString());
								while (ex.InnerException != null)
								{
									ex = ex.InnerException;
									Log(ex.ToString());
								}
							}
						}
					}
				}

				// This is an exact type check, so subclasses of that receiver type do not get this
				// pass.
				if (sender.GetType() == typeof(AxiaRxDataChannel))
				{
					var axTasks = scripts.Values.
					Where(s =>
					{
						if (s.Enabled)
						{
							if (s.DataReceiverId.Equals(-1) || s.DataReceiverId.Equals(source.Id))
							{
								return s.Callback == AvailableCallbacks.AxiaDataReceived;
							}
						}
						return false;
					});
					foreach (ScriptState s in axTasks)
					{
						lock (s)
						{
							try
							{
								using (LuaFunction func = state.GetFunction(s.FunctionName))
								{
									// These scripts get no metadata dictionary; e.Object is passed
									// only if it is a List<ResponseObject>, otherwise nil.
									func.Call(source.Id.ToString(), e.Object as List<ResponseObject>);
								}
							}
							catch (Exception ex)
							{
								Log($"[LuaEngine] - Exception occured while executing script {s.FunctionName} for AxiaDataReceived callback with data {JsonConvert.SerializeObject(e.Object)}");
								Log("[LuaEngine] - " + ex.ToString());
								while (ex.InnerException != null)
								{
									ex = ex.InnerException;
									Log(ex.ToString());
								}
							}
						}
					}
				}

				// Timer sources call every enabled script bound to this exact receiver Id,
				// whatever its Callback, and scripts bound with -1 are not included. A bound
				// script whose Callback matched an earlier pass is therefore called twice for one
				// event.
				if (source.Type == "eventTimer")
				{
					var timerTasks = scripts.Values.
					Where(s =>
					{
						if (s.Enabled)
						{
							if (s.DataReceiverId.Equals(source.Id))
							{
								return true;
							}
						}
						return false;
					});
					foreach (ScriptState s in timerTasks)
					{
						lock (s)
						{
							try
							{
								using (LuaFunction func = state.GetFunction(s.FunctionName))
								{
									func.Call(source.Id.ToString(), e.Object as List<ResponseObject>);
								}
							}
							catch (Exception ex)
							{
								Log($"[LuaEngine] - Exception occurred while executing script {s.FunctionName} for EventTimer callback with data {JsonConvert.SerializeObject(e.Object)}");
								Log("[LuaEngine] - " + ex.ToString());
								while (ex.InnerException != null)
								{
									ex = ex.InnerException;
									Log(ex.ToString());
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// With an identifier, this is the firing end of a delayed update. It goes ahead only if
		/// the identifier's timer is still in activeTimers, removes it (up to three tries, 15 ms
		/// apart) and disposes it. A missing identifier means the update was cancelled, so the
		/// method returns. Without an identifier the update is applied at once.
		/// </summary>
		public void SetMetadataTable(int Id, LuaTable table, string identifier = null)
		{
			// The table is disposed when this call ends, so a caller must not use it afterwards;
			// delayed calls keep it alive until their timer fires and this runs.
			using (table)
			{
				if (identifier != null)
				{
					if (activeTimers.TryGetValue(identifier, out var existingTimer))
					{
						int total = 3;
						for (; total > 0; total--)
						{
							if (activeTimers.TryRemove(identifier, out var value))
							{
								break;
							}
							Thread.Sleep(concurrentDictionaryWaitMs);

						}
						// The loop leaves total at 0 only when all three TryRemove attempts
						// failed; a success breaks with total still above 0.
						if (total == 0)
						{
							Logger?.Warn("[LuaEngine] - SetMetadataTable unable to remove timer with identifier " + identifier);
						}
						existingTimer?.Dispose();

					}
					else
					{
						Logger?.Warn($"[LuaEngine] - Set MetadataTable cancelled for Packager:{Id} because timer not found for identifier ({identifier})");
						return;
					}
				}
				if (packagers.TryGetValue(Id, out IPackager pack))
				{
					// Keys and values are converted with ToString before the packager sees them,
					// so Lua numbers arrive in their string form.
					var dict = state.GetTableDict(table);
					pack.SetMetadata(dict.ToDictionary(k => k.Key?.ToString(), k => k.Value?.ToString()));
				}
				else
				{
					Logger?.Warn($"[LuaEngine] - SetMetdataTable called couldn't find Packager with ID {Id}");
				}
			}
		}

		/// <summary>
		/// The public entry registered for Lua; the private method does the scheduling and is
		/// reused by SetMetadataTableByTime.
		/// </summary>
		public void SetMetadataTableWithDelay(int Id, LuaTable table, int delay, string identifier = null)
		{
			Logger?.Info($"[LuaEngine] - Setting MetaTable with delay {delay}ms {JsonConvert.SerializeObject(table)} with id {identifier}");
			setMetadataTableWithDelay(Id, table, delay, identifier);
		}

		private void setMetadataTableWithDelay(int Id, LuaTable table, int delay, string identifier = null)
		{
			Logger?.Info($"[LuaEngine] - Setting MetaTable with delay {delay}ms {JsonConvert.SerializeObject(table)} with id {identifier}");
			// A null identifier gets a fresh GUID, giving the update its own slot that no caller
			// can name later.
			identifier = identifier ?? Guid.NewGuid().ToString();

			// The timer is created disarmed and only started once it is in activeTimers; if it
			// fired first, SetMetadataTable would find no entry and drop the update. Its callback
			// takes the state's lock and skips the update once the engine is disposed, because
			// reading the Lua table needs the live state.
			Timer timer = new Timer(_ => { lock (state) { if (!disposed) SetMetadataTable(Id, table, identifier); } }, null, Timeout.Infinite, Timeout.Infinite);

			// Scheduling again under an identifier replaces the pending timer, so only the latest
			// update for that identifier fires.
			if (activeTimers.TryGetValue(identifier, out var existingTimer))
			{
				existingTimer.Dispose();
				Logger?.Info("[LuaEngine] - Disposing of previously delayed setmetadata with Identifier " + identifier);
			}

			activeTimers.AddOrUpdate(identifier, timer, (key, _) => timer);
			// One-shot, because the period is Infinite. Negative delays, such as a due time
			// already past, are clamped to 0 and fire at once.
			timer.Change(Math.Max(0, delay), Timeout.Infinite);
		}

		public void SetMetadataTableByTime(int Id, LuaTable table, DateTime DueTime, string identifier = null)
		{
			Logger?.Info($"[LuaEngine] - Setting MetaTable with duetime {DueTime.ToString("o")} {JsonConvert.SerializeObject(table)} with id {identifier}");

			// The due time becomes a delay from local now: a DueTime 2.5 s ahead gives 2500 ms,
			// and one 1 s in the past gives -1000, which is clamped to 0 when the timer starts.
			setMetadataTableWithDelay(Id, table, (int)DueTime.Subtract(DateTime.Now).TotalMilliseconds, identifier);
		}

		/// <summary>
		/// Same identifier gate as SetMetadataTable: a firing timer calls this with its identifier,
		/// and a Lua call that passes an identifier with no pending timer is ignored.
		/// </summary>
		public void SetMetadata(int Id, string Key, string Value, string identifier = null)
		{
			if (identifier != null)
			{
				if (activeTimers.TryGetValue(identifier, out var existingTimer))
				{
					int total = 3;
					for (; total > 0; total--)
					{
						if (activeTimers.TryRemove(identifier, out var value))
						{

							break;
						}
						Thread.Sleep(concurrentDictionaryWaitMs);

					}
					if (total == 0)
					{
						Logger?.Warn($"[LuaEngine] - SetMetadata unable to remove timer with identifier {identifier}");
					}
					existingTimer.Dispose();
				}
				else
				{
					Logger?.Warn($"[LuaEngine] - Set Metadata cancelled for Packager:{Id} {Key}:{Value} because timer not found for identifier ({identifier})");
					return;
				}
			}

			if (packagers.TryGetValue(Id, out IPackager pack))
			{
				pack.SetMetadata(Key, Value);
			}
			else
			{
				Logger?.Warn($"[LuaEngine] - SetMetdata called couldn't find Packager with ID {Id}");
			}
		}

		public void SetMetadataWithDelay(int id, string Key, string Value, int delay, string identifier = null)
		{
			Logger?.Info($"[LuaEngine] - Setting Metadata with delay {delay}ms {Key}:{Value} with id {identifier}");

			setMetadataWithDelay(id, Key, Value, delay, identifier);
		}

		private void setMetadataWithDelay(int id, string Key, string Value, int delay, string identifier = null)
		{
			identifier = identifier ?? Guid.NewGuid().ToString();

			// Created disarmed for the same reason as in setMetadataTableWithDelay; the callback
			// captures the key, value and identifier.
			Timer timer = new Timer(_ => { SetMetadata(id, Key, Value, identifier); }, null, Timeout.Infinite, Timeout.Infinite);
			if (activeTimers.TryGetValue(identifier, out var existingTimer))
			{
				existingTimer.Dispose();
				Logger?.Info("[LuaEngine] - Disposing of previously delayed setmetadata with Identifier " + identifier);
			}

			activeTimers.AddOrUpdate(identifier, timer, (key, _) => timer);
			timer.Change(Math.Max(0, delay), Timeout.Infinite);
		}

		public void SetMetadataByTime(int id, string Key, string Value, DateTime DueTime, string identifier = null)
		{
			Logger?.Info($"[LuaEngine] - Setting Metadata with duetime {DueTime.ToString("o")} {Key}:{Value} with id {identifier}");

			// Same due-time-to-delay conversion as SetMetadataTableByTime.
			setMetadataWithDelay(id, Key, Value, (int)DueTime.Subtract(DateTime.Now).TotalMilliseconds, identifier);
		}


		/// <summary>
		/// Removing the identifier is what cancels the update: a timer that still fires then finds
		/// no entry, and its SetMetadata call returns without applying anything. Unknown
		/// identifiers are ignored.
		/// </summary>
		public void CancelSetMetadataWithDelay(string identifier)
		{
			if (activeTimers.TryGetValue(identifier, out var existingTimer))
			{
				int total = 3;
				for (; total > 0; total--)
				{
					if (activeTimers.TryRemove(identifier, out var value))
					{
						break;
					}
					Thread.Sleep(concurrentDictionaryWaitMs);
				}
				if (total == 0)
				{
					Logger?.Warn("[LuaEngine] - CancelSetMetadataWithDelay unable to remove timer with identifier " + identifier);
				}

				existingTimer.Dispose();
			}
		}

		/// <summary>
		/// Reads pins from the first receiver of the checked type. With no such receiver, or no
		/// entry for the port, it returns five true values rather than failing.
		/// </summary>
		public bool[] GetGPI(int port)
		{
			var arx = dataChannelReceives.Values.FirstOrDefault(arx => arx.GetType() == typeof(AxiaRxDataChannel)) as AxiaRxDataChannel;
			if (arx != null)
			{
				if (arx.GPIs.ContainsKey(port))
				{
					return arx.GPIs[port].Pins;
				}
			}

			return new bool[] { true, true, true, true, true };
		}

		public bool[] GetGPO(int port)
		{
			var arx = dataChannelReceives.Values.FirstOrDefault(arx => arx.GetType() == typeof(AxiaRxDataChannel)) as AxiaRxDataChannel;
			if (arx != null)
			{
				if (arx.GPOs.ContainsKey(port))
				{
					return arx.GPOs[port].Pins;
				}
			}

			return new bool[] { true, true, true, true, true };
		}

		/// <summary>
		/// Returns the subscribed address for the port, or an empty string when it is unknown.
		/// </summary>
		public string GetCFGGPO(int port)
		{
			var arx = dataChannelReceives.Values.FirstOrDefault(arx => arx.GetType() == typeof(AxiaRxDataChannel)) as AxiaRxDataChannel;
			if (arx != null)
			{
				if (arx.GPOSubscriptions.ContainsKey(port))
				{
					return arx.GPOSubscriptions[port].address;
				}
			}

			return "";
		}

		/// <summary>
		/// Sends script messages to both the log and any LuaDebugMessage listener; the dispatch
		/// code also uses it to report script errors.
		/// </summary>
		public void Log(object message)
		{
			Logger?.Info(message);
			LuaDebugMessage?.Invoke(this, message);
		}

		/// <summary>
		/// Only raises EmailEvent; sending is left to whatever handler subscribes, and with none
		/// the call does nothing.
		/// </summary>
		public void Email(string Subject, string MessageBody, string ToAddress)
		{
			EmailEvent?.Invoke(this, new EmailEventArgs
			{
				Subject = Subject,
				MessageBody = MessageBody,
				ToAddress = ToAddress
			});
		}

		/// <summary>
		/// Finds the encoder by Name rather than by Id as the Rds methods do, and returns 0 when
		/// none matches.
		/// </summary>
		public int GetProcessorLatency(string id)
		{
			var encoder = encoders.Values.FirstOrDefault(device => device.Name == id);
			if (encoder != null)
			{
				return encoder.GetProcessorLatency();
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Converts samples to milliseconds at a fixed 48000 Hz with integer division: 4800 samples
		/// give 100 ms, and anything under 48 samples gives 0.
		/// </summary>
		public long GetProcessorLatencyMs(string id)
		{
			var samples = GetProcessorLatency(id);
			var sampleRate = 48000;
			return (samples * 1000L) / sampleRate;
		}

		/// <summary>
		/// Reads, overwrites or creates a variable by name among records that are not deleted. With
		/// value null, an existing variable is returned as is, and a null stored value reads as "".
		/// A non-null value overwrites the stored one and records its type name. A missing variable
		/// is created with a new GUID Id and the given value, or with "" of type String when none
		/// is given.
		/// </summary>
		public object LoadOrCreatePersistantVariable(string name, object value = null)
		{
			using (var db = new LiteDB.LiteDatabase(databaseFilePath))
			{
				var collection = db.GetCollection<PersistantVariable>("persistantVariables");
				var persistantVariable = collection.FindOne(v => v.Name == name && v.DeletedAt == null);
				if (persistantVariable != null)
				{
					if (value == null)
					{
						return persistantVariable.Value != null ? persistantVariable.Value : "";
					}
					else
					{
						persistantVariable.Value = value;
						persistantVariable.UpdatedAt = DateTime.UtcNow;
						persistantVariable.DataType = value.GetType().Name;
						collection.Update(persistantVariable);
						return persistantVariable.Value;
					}
				}
				else
				{
					var now = DateTime.UtcNow;
					persistantVariable = new PersistantVariable()
					{
						Name = name,
						CreatedAt = now,
						UpdatedAt = now,
						Id = Guid.NewGuid().ToString(),
						Value = value ?? "",
						DataType = value != null ? value.GetType().Name : "String"
					};
					collection.Insert(persistantVariable);
					return persistantVariable.Value;
				}

			}
		}

		/// <summary>
		/// Because newValue is a string, DataType is recorded as String here. A missing name falls
		/// through to creation with newValue.
		/// </summary>
		public void UpdatePersistantVariable(string name, string newValue)
		{
			using (var db = new LiteDB.LiteDatabase(databaseFilePath))
			{
				var collection = db.GetCollection<PersistantVariable>("persistantVariables");
				var persistantVariable = collection.FindOne(v => v.Name == name && v.DeletedAt == null);
				if (persistantVariable != null)
				{
					persistantVariable.Value = newValue;
					persistantVariable.UpdatedAt = DateTime.UtcNow;
					persistantVariable.DataType = newValue != null ? newValue.GetType().Name : "String";
					collection.Update(persistantVariable);
				}
				else
				{
					db.Dispose(); // LoadOrCreatePersistantVariable opens the file itself
					LoadOrCreatePersistantVariable(name, newValue);
				}
			}
		}

		/// <summary>
		/// Soft delete: the record stays with DeletedAt set, so name lookups skip it and a later
		/// LoadOrCreatePersistantVariable with the same name creates a fresh record. Deleting an
		/// unknown name does nothing.
		/// </summary>
		public void DeletePersistantVariable(string name)
		{
			// Create a new instance of LiteDB database
			using (var db = new LiteDB.LiteDatabase(databaseFilePath))
			{
				// Get the "persistantVariables" collection
				var collection = db.GetCollection<PersistantVariable>("persistantVariables");

				// Find the existing persistant variable 'name'
				var persistantVariable = collection.FindOne(v => v.Name == name && v.DeletedAt == null);

				// If the persistant variable exists, set its deletion time
				if (persistantVariable != null)
				{
					persistantVariable.DeletedAt = DateTime.UtcNow;
					collection.Update(persistantVariable);
				}
			}
		}


		/// <summary>
		/// The three Rds methods forward to the encoder with this Id and only log a warning when it
		/// is absent.
		/// </summary>
		public void SetRdsPs(int encoderId, string text, bool now)
		{
			if (encoders.TryGetValue(encoderId, out IAudioDevice device))
			{
				device.SetRdsPs(text, now);
			}
			else
			{
				Logger?.Warn($"[LuaEngine] - SetRdsPs called couldn't find Encoder with ID {encoderId}");
			}
		}

		public void SetRdsRt(int encoderId, bool on, string text, bool now)
		{
			if (encoders.TryGetValue(encoderId, out IAudioDevice device))
			{
				device.SetRdsRt(on, text, now);
			}
			else
			{
				Logger?.Warn($"[LuaEngine] - SetRdsRt called couldn't find Encoder with ID {encoderId}");
			}
		}

		public void SetRdsTa(int encoderId, bool tp, bool ta)
		{
			if (encoders.TryGetValue(encoderId, out IAudioDevice device))
			{
				device.SetRdsTa(tp, ta);
			}
			else
			{
				Logger?.Warn($"[LuaEngine] - SetRdsTa called couldn't find Encoder with ID {encoderId}");
			}
		}

	}

}
