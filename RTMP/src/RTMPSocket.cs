/*
 * Client-side RTMP publisher that connects, handshakes through RTMPHandshake, runs the command
 * sequence connect, then releaseStream/FCPublish/createStream, then publish, and then streams
 * audio and metadata. Outgoing messages are queued on three transmit chunk streams (2 control, 3
 * commands, 4 media) and written by a dedicated thread woken through a shared AutoResetEvent.
 * Incoming bytes are cut into chunks in the MessageReceived callback, put back together per chunk
 * stream, and each complete message goes to HandleChunk. Replies to commands move the State
 * machine forward. Failures go through Reconnect and Disconnect, which tear down and schedule
 * Connect on a timer.
 */
using CalsaNiaPrototypes;
using FDKAAC;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RTMP
{
	public partial class RTMPSocket
	{
		/// <summary>
		/// Normal publishing order is START, HANDSHAKED, RELEASING, FCPUBLISH, CONNECTING, READY,
		/// PUBLISHING; DELETING is used only while a graceful Disconnect waits.
		/// </summary>
		public enum ClientState
		{
			STATE_DELETING = -1,
			STATE_STOPPED = 0,
			STATE_START = 1,
			STATE_HANDSHAKED = 2,
			STATE_RELEASING = 3,
			STATE_FCPUBLISH = 4,
			STATE_CONNECTING = 5,
			STATE_READY = 6,
			STATE_PLAYING = 7,
			STATE_PUBLISHING = 8
		}

		internal void SetSpecificConfig(byte[] audioSpecificConfig)
		{
			AudioSpecificConfig = audioSpecificConfig;
		}
		/// <summary>
		/// Packs two AudioSpecificConfig bytes: object type 2 in the top five bits (4096 = 2
		/// &lt;&lt; 11), the rate index at bit 7, and channels at bit 3. If the map gives index 4
		/// for 2 channels: 0x1000 | 0x200 | 0x10 = 0x1210, so the bytes are 0x12, 0x10.
		/// </summary>
		internal void SetSpecificConfig(AACModes mode, int sampleRate, int channels)
		{
			int config = 4096 | Common.AACSampleRateMap[sampleRate] << 7 | channels << 3;
			AudioSpecificConfig = new byte[2] { (byte)(config >> 8), (byte)(config & 255) };
		}

		/// <summary>
		/// User control event types, taken from the first two payload bytes in big-endian order.
		/// </summary>
		private enum EventType
		{
			StreamBegin = 0,
			StreamEOF = 1,
			StreamDry = 2,
			SetBufferLength = 3,
			StreamIsRecorded = 4,
			PingRequest = 6,
			PingResponse = 7
		}
		/// <summary>
		/// Limit type byte of Set Peer Bandwidth; Unset means no such message has arrived yet on
		/// this socket.
		/// </summary>
		private enum LimitType
		{
			Hard = 0,
			Soft = 1,
			Dynamic = 2,
			Unset = -1
		}

		byte[] AudioSpecificConfig;
		/// <summary>
		/// receivedSinceAck is checked against WindowAcknowledgmentSize and reset by SendAck;
		/// receivedTotal is the running uint count that the Ack reports.
		/// </summary>
		private uint receivedSinceAck = 0;
		private uint receivedTotal = 0;
		// what a receive left unread: the start of a chunk header, or the payload still to come of a chunk on rxStream
		private byte[] rxCarry = new byte[0];
		/// <summary>
		/// The chunk stream whose payload is being read; rxPayloadLeft counts the bytes of its
		/// current chunk still to come, and 0 means the next byte starts a header.
		/// </summary>
		private RTMPChunkStream rxStream;
		private int rxPayloadLeft = 0;
		/// <summary>
		/// Adobe auth fields parsed from the server's _error description; Disconnect clears them.
		/// </summary>
		private string authMode = null;
		private string salt = null;
		private string opaque = null;
		private string challenge1 = null;
		/// <summary>
		/// SendConnect sets this to 1 and later commands pre-increment it, so releaseStream,
		/// FCPublish and createStream get 2, 3 and 4. The RELEASING case in HandleCommandMessage
		/// relies on createStream being 4.
		/// </summary>
		private int lastTransactionIndex = 0;
		public int Id { get; set; } = -1;
		private uint streamId = 0;

		Thread txThread;
		CancellationTokenSource cancellationTokenSource;
		TcpClient tcpClient;
		/// <summary>
		/// Audio timestamp in milliseconds, advanced by each frame's duration in SendAudio.
		/// </summary>
		uint timestamp = 0;

		/// <summary>
		/// Guards the replacement of _reconnectTimer between Connect, Disconnect and timer
		/// callbacks.
		/// </summary>
		private object _reconnectMutex = new object();
		System.Threading.Timer _reconnectTimer;
		static readonly int ConnectionRetryTimeout = 10;
		/// <summary>
		/// The transmit streams are created once in the constructor and only cleared on disconnect.
		/// The receive streams are created by the first full-header chunk of each id, and Connect
		/// clears them.
		/// </summary>
		private Dictionary<uint, RTMPChunkStream> TxChunkStreams = new Dictionary<uint, RTMPChunkStream>();
		private Dictionary<uint, RTMPChunkStream> RxChunkStreams = new Dictionary<uint, RTMPChunkStream>();
		/// <summary>
		/// Maps a transaction id to the command sent, so _error and _result replies can be matched
		/// to their request.
		/// </summary>
		private Dictionary<int, Command> sentCommands = new Dictionary<int, Command>();

		private DateTime start;

		/// <summary>
		/// Passed to every transmit chunk stream. Send waits on it, and Connect and Disconnect set
		/// it so the thread wakes and notices cancellation.
		/// </summary>
		private AutoResetEvent autoResetEvent;
		private LimitType lastLimitType = LimitType.Unset;

		private bool _audioSpecificConfigSet = false;
		/// <summary>
		/// 128 is the RTMP default chunk size, used in both directions until a Set Chunk Size
		/// changes it.
		/// </summary>
		private int maxChunkSizeOut = 128;
		private int maxChunkSizeIn = 128;
		/// <summary>
		/// Starts at int.MaxValue so no acknowledgement is sent until the server announces a
		/// window.
		/// </summary>
		private uint WindowAcknowledgmentSize = int.MaxValue;
		private uint PeerBandwidth = int.MaxValue;
		/// <summary>
		/// When it reaches 0, the next AAC frame is preceded by the config packet.
		/// </summary>
		private int AudioChunksTillConfig = 0;

		public event EventHandler<EventArgs> StateChanged;
		private readonly object stateLock = new object();
		private ClientState state;
		public ClientState State
		{
			get { return state; }
			// StateChanged handlers run on whichever thread sets the state and while stateLock is
			// held.
			private set
			{
				lock (stateLock)
				{
					state = value;
					StateChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}
		public string Name { get; set; }
		public string Host { get; set; }
		/// <summary>
		/// Host, Port and PublishPath form the connect URL, and Username and Password feed
		/// GenerateAuthHash.
		/// </summary>
		public string PublishPath { get; set; }
		public string StreamName { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }

		/// <summary>
		/// Replaced with an empty dictionary on each Connect; SendMetadata locks this instance
		/// while copying it.
		/// </summary>
		public Dictionary<string, string> Metadata { get; internal set; }
		public Dictionary<string, object> CodecMetaData { get; set; } = new Dictionary<string, object>();

		public int Port { get; set; } = 1935;

		/// <summary>
		/// Chunk stream 2 carries protocol control, 3 commands and 4 the publish stream's media and
		/// data.
		/// </summary>
		public RTMPSocket()
		{
			autoResetEvent = new AutoResetEvent(false);
			TxChunkStreams.Add(2, new RTMPChunkStream(2, autoResetEvent));
			TxChunkStreams.Add(3, new RTMPChunkStream(3, autoResetEvent));
			TxChunkStreams.Add(4, new RTMPChunkStream(4, autoResetEvent));
		}

		public bool AudioSpecificConfigSet
		{
			get { return _audioSpecificConfigSet; }
			set
			{
				_audioSpecificConfigSet = value;
			}
		}

		/// <summary>
		/// Builds the FLV audio tag byte: the high nibble is the format (0xA AAC, 0x2 MP3), 0x0C
		/// the 44 kHz rate, 0x02 16-bit and 0x01 stereo. For AAC, 16-bit stereo gives
		/// 0xA0|0x0C|0x02|0x01 = 0xAF. Profiles ordered below CodecProfile.MP3 count as AAC.
		/// </summary>
		internal static byte AudioControlByte(NAudio.Wave.WaveFormat sourceStream, CodecProfile profile)
		{
			byte audioCtrlByte = 0x00;

			if (profile < CodecProfile.MP3)
			{
				audioCtrlByte = 0xA0; // AAC
			}
			else
			{
				audioCtrlByte = 0x20; // MP3
			}

			switch (sourceStream.SampleRate)
			{
				case 44000:
					audioCtrlByte |= 0x0C;
					break;
				default:
					audioCtrlByte |= 0x0C;
					break;
			}

			audioCtrlByte |= (byte)(sourceStream.BitsPerSample == 16 ? 0x02 : 0x00);
			audioCtrlByte |= (byte)(sourceStream.Channels == 2 ? 0x01 : 0x00);

			return audioCtrlByte;
		}

		public void Connect()
		{

			Metadata = new Dictionary<string, string>();

			// Resets every per-connection counter, including the receive parser, so a reconnect
			// starts with no stale partial chunk.
			lastTransactionIndex = 0;
			AudioChunksTillConfig = 0;
			maxChunkSizeOut = 128;
			maxChunkSizeIn = 128;
			receivedSinceAck = 0;
			receivedTotal = 0;
			rxCarry = new byte[0];
			rxPayloadLeft = 0;
			RxChunkStreams.Clear();

			start = DateTime.UtcNow;

			// Cancel comes before Set so the woken transmit thread sees the cancellation and
			// exits; Join then ensures two transmit threads never write at once.
			cancellationTokenSource?.Cancel();
			autoResetEvent.Set();
			txThread?.Join();

			lock (_reconnectMutex)
			{
				_reconnectTimer?.Dispose();
				_reconnectTimer = null;
				State = ClientState.STATE_START;
			}

            tcpClient?.Dispose();

			// Created after the Join because the new transmit thread reads this source when it
			// starts.
			cancellationTokenSource = new CancellationTokenSource();
			try
			{
				// A synchronous failure, such as a refused connection in the TcpClient
				// constructor, lands in the catch; later failures arrive through HandShakeEnded.
				RTMPHandshake.BeginHandshake(Host, Port, start, HandShakeEnded, Name, null);
			}
			catch (Exception ex)
			{
				RTMPPackager.Logger?.Warn("Failed to begin handshake with exception", ex);
				RTMPPackager.Logger?.Info($"{this} connection failed, retrying in {ConnectionRetryTimeout}s");
				Reconnect(ConnectionRetryTimeout);
			}
		}

		public void Reconnect(int reconnect = 10)
		{
			Disconnect(true, reconnect);
		}

		/// <summary>
		/// When a stream may be set up, sends FCUnpublish (where applicable) and deleteStream, sets
		/// DELETING, and 5 s later sets STOPPED and calls itself again, which then takes the
		/// default branch. Otherwise it tears down at once. With reconnect, Connect is scheduled
		/// reconnectTimer seconds later.
		/// </summary>
		public void Disconnect(bool reconnect = false, int reconnectTimer = 10)
		{
			RTMPPackager.Logger?.Info($"{this} disconnect called on socket");

			authMode = null;
			salt = null;
			opaque = null;
			challenge1 = null;



			switch (State)
			{
				case ClientState.STATE_CONNECTING:
				case ClientState.STATE_READY:
				case ClientState.STATE_PUBLISHING:
					SendFCUnPublish();
					goto case ClientState.STATE_RELEASING;
				case ClientState.STATE_RELEASING:
				case ClientState.STATE_FCPUBLISH:
					{
						State = ClientState.STATE_DELETING;
						SendDeleteStream();

						lock (_reconnectMutex)
						{
							_reconnectTimer?.Dispose();
							// One-shot timer; on the repeat call the state is STOPPED, so it
							// reaches the teardown with the same reconnect arguments.
							_reconnectTimer = new System.Threading.Timer((e) =>
							{
								State = ClientState.STATE_STOPPED;
								Disconnect(reconnect, reconnectTimer);

							}, null, 5000, Timeout.Infinite);
						}

					}
					break;
				case ClientState.STATE_STOPPED:
					lock (_reconnectMutex)
					{
						_reconnectTimer?.Dispose();
					}
					goto default;
				default:
					State = ClientState.STATE_STOPPED;
					// Together with Set, this wakes the transmit thread so its loop sees the
					// cancellation and stops.
					cancellationTokenSource?.Cancel(); // ends the transmit thread
					autoResetEvent.Set();
					sentCommands?.Clear();
					tcpClient?.Close();
					tcpClient?.Dispose();

					foreach (RTMPChunkStream ts in TxChunkStreams.Values)
					{
						ts.Clear();
					}
					if (reconnect)
					{
						// For example, reconnectTimer 10 schedules one Connect after 10000 ms.
						_reconnectTimer = new System.Threading.Timer((e) =>
						{
							Connect();
						}, null, reconnectTimer * 1000, Timeout.Infinite);
					}
					break;
			}
		}


		/// <summary>
		/// Runs as the handshake callback; EndHandshake rethrows handshake failures into the catch.
		/// Reading and the transmit thread start before SendConnect so the connect reply can be
		/// received and the queued command written.
		/// </summary>
		private void HandShakeEnded(IAsyncResult ar)
		{
			try
			{
				tcpClient = RTMPHandshake.EndHandshake(ar);
				State = ClientState.STATE_HANDSHAKED;
				BeginChunkTransmission();

				SendConnect();
			}
			catch (Exception e)
			{

				RTMPPackager.Logger?.Error(this + " exception performing handshake", e);
				RTMPPackager.Logger?.Info($"{this} connection failed, retrying in {ConnectionRetryTimeout}s");

				State = ClientState.STATE_STOPPED;
				Reconnect(ConnectionRetryTimeout);
			}
		}

		/// <summary>
		/// The challenge is random bytes, as many as the salt string has characters, encoded in
		/// base64. Response: base64(md5(user+salt+password)), then append opaque if present or else
		/// the server's challenge, then append our challenge, and finally take base64(md5(...)) of
		/// the whole string.
		/// </summary>
		private string GenerateAuthHash(out string challenge)
		{
			//generate challenge
			byte[] ch_bytes = new byte[salt.Length];
			using (var rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(ch_bytes); //we can use these bytes to generate our response field.
			}
			challenge = Convert.ToBase64String(ch_bytes);

			string response;
			using (var md5 = new MD5CryptoServiceProvider())
			{
				response = Convert.ToBase64String(md5.ComputeHash(Encoding.ASCII.GetBytes(Username + salt + Password)));
				if(opaque != null)
				{
					response += opaque;
				}else if(challenge1 != null)
				{
					response += challenge1;
				}
				response += challenge;
				response = Convert.ToBase64String(md5.ComputeHash(Encoding.ASCII.GetBytes(response)));
			}

			return response;
		}

		/// <summary>
		/// Starts the receive loop on the handshaken socket, then a thread that keeps calling Send
		/// until cancellation.
		/// </summary>
		private void BeginChunkTransmission()
		{
			byte[] buf = new byte[tcpClient.Client.ReceiveBufferSize];
			tcpClient.Client.BeginReceive(buf, 0, buf.Length, SocketFlags.None, MessageReceived, buf);

			txThread = new Thread(new ThreadStart(() =>
			{
				var cancellationToken = cancellationTokenSource.Token;
				try
				{
					while (!cancellationToken.IsCancellationRequested)
					{
						Send();
					}
				}
				catch (Exception ex)
				{
					RTMPPackager.Logger?.Error("An error occurred in transmission", ex);
				}
			}));
			txThread.Start();
		}
		/// <summary>
		/// After each wake-up, every pass takes at most one chunk from each transmit stream, so
		/// control, commands and media interleave. Passes repeat until one collects nothing.
		/// </summary>
		private void Send()
		{
			try
			{
				RTMPPackager.Logger?.Info(this + " tx thread starting");
				while (!cancellationTokenSource.IsCancellationRequested)
				{
					autoResetEvent.WaitOne();
					// ready to send

					List<byte> output;
					do
					{
						output = new List<byte>();
						foreach (RTMPChunkStream cs in TxChunkStreams.Values)
						{
							lock (cs)
							{
								if (cs.Count > 0)
								{
									RTMPChunk chunk = cs.Dequeue();
									if (chunk != null)
									{ 
										// Uses the outgoing chunk size current at the time of
										// sending.
										output.AddRange(chunk.GetBytes(maxChunkSizeOut)); 
									}
									else
									{
										RTMPPackager.Logger?.Debug(this + " failed to dequeue, chunkstream " + cs.Id + " count = " + cs.Count + " empty");
									}
								}
							}
						}

						tcpClient.Client?.Send(output.ToArray());
					} while (output.Count > 0);
				}
				RTMPPackager.Logger?.Info(this + " tx thread stopping");
			}
			catch (Exception ex)
			{
				// Once cancellation is requested, errors from the closed socket are expected and
				// end the loop silently.
				if (ex.GetType() == typeof(ThreadAbortException) || cancellationTokenSource.IsCancellationRequested) { return; }
				RTMPPackager.Logger?.Error(this + " exception sending message. Restarting socket", ex);
				Reconnect(10);
			}
		}

		/// <summary>
		/// The parser alternates between reading a chunk header and reading payload. For example,
		/// with maxChunkSizeIn 128, a receive ending 50 bytes into a payload leaves rxPayloadLeft
		/// at 78, and the next receive continues that payload with no header.
		/// </summary>
		private void MessageReceived(IAsyncResult ar)
		{
			try
			{
				if(tcpClient.Client == null)
				{
					return;
				}

				int reccount = tcpClient.Client.EndReceive(ar);
				// A zero-byte read means the peer closed the connection.
				if (reccount == 0)
					throw new RTMPException("Connection closed by the server");
				byte[] buf = (byte[])ar.AsyncState;

				receivedSinceAck += (uint)reccount;
				receivedTotal += (uint)reccount;

				byte[] data = rxCarry.Concat(buf.Take(reccount)).ToArray();
				int offset = 0;
				while (data.Length - offset > 0)
				{
					if (rxPayloadLeft == 0)
					{
						int start = offset;
						RTMPChunk chunk;
						try
						{
							chunk = RTMPChunk.FromBytes(data, ref offset, data.Length);
							rxStream = RxChunkStreams.TryGetValue(chunk.ChunkStream, out var known) ? known : null;
							// A fmt 3 header carries an extended timestamp only if its stream's
							// previous header did, and only the known stream records that, hence
							// the lookup first.
							if (chunk.MessageHeader.Format == RTMPChunkType0.TYPE_3_CONTINUATION && rxStream != null && rxStream.Extended)
								chunk.ReadExtendedTimestamp(data, ref offset, data.Length);
						}
						catch (RTMPException)
						{
							// Rewinding puts the partial header into rxCarry, so it is parsed
							// whole once more bytes arrive.
							offset = start; // the header is cut short: read it whole with the next receive
							break;
						}
						if (rxStream != null)
						{
							rxStream.ProcessRx(chunk);
						}
						else
						{
							// chunk stream doesn't yet exist. Must be fmt 0 to succeed
							if (chunk.MessageHeader.Format == RTMPChunkType0.TYPE_0_FULL)
							{
								rxStream = RxChunkStreams[chunk.ChunkStream] = new RTMPChunkStream(chunk);
							}
							else
							{
								// problem: its payload length is unknown, so nothing after it can be read
								throw new RTMPException("Chunk for unknown chunk stream " + chunk.ChunkStream);
							}
						}
						// Payload bytes this chunk carries: the rest of the message, capped at
						// maxChunkSizeIn.
						rxPayloadLeft = rxStream.ChunkPayloadLength(maxChunkSizeIn);
					}

					int payloadLength = Math.Min(rxPayloadLeft, data.Length - offset);
					RTMPChunk message = rxStream.AddPayload(data, offset, payloadLength);
					offset += payloadLength;
					rxPayloadLeft -= payloadLength;

					// AddPayload returns a message only once it is complete. A false from
					// HandleChunk means a reconnect is underway, so this socket is no longer read.
					if (message != null && !HandleChunk(message))
						return;
				}
				rxCarry = data.Skip(offset).ToArray();
				// Acknowledges once the server's window is reached; for example, with a window of
				// 2500000 the Ack follows the receive that crosses that count.
				if (receivedSinceAck >= WindowAcknowledgmentSize)
				{
					SendAck();
				}
				if (tcpClient.Client != null && state != ClientState.STATE_STOPPED) //we can receive messages after losing connection - if we do, don't restart
					tcpClient.Client.BeginReceive(buf, 0, buf.Length, SocketFlags.None, MessageReceived, buf);

			}
			catch (Exception ex)
			{
				// Errors after STOPPED come from the teardown itself and are ignored.
				if (state == ClientState.STATE_STOPPED) { return; }
				if(ex.GetType() == typeof(RTMPException))
				{
					RTMPPackager.Logger?.Warn(this + " " + ex.Message);
				}
				else
				{
					RTMPPackager.Logger?.Error(this + " exception receiving message. Restarting socket", ex);
				}
				Reconnect(10);
			}
		}

		private void SendAck()
		{
			RTMPPackager.Logger?.Debug(this + " Acknowledging received bytes");
			// BitConverter produces the host's little-endian bytes; the reverse makes the 4-byte
			// total big-endian.
			byte[] bytestosend = BitConverter.GetBytes(receivedTotal);
			receivedSinceAck = 0;
			Array.Reverse(bytestosend);
			RTMPChunk chunk = new RTMPChunk { MessageTypeId = (int)MessageType.MT_ACKNOWLEDGEMENT, Payload = bytestosend };
			TxChunkStreams[2].Enqueue(chunk, true);
		}
		private void SendPingResponse(byte[] request)
		{
			RTMPPackager.Logger?.Debug(this + " Responding to Ping");
			// Bytes 0-1 hold the event type (0, 7), and bytes 2-5 copy the timestamp from the ping
			// request.
			byte[] bytestosend = new byte[6]; // event type 7, then the request's timestamp
			bytestosend[1] = (byte)EventType.PingResponse;
			Buffer.BlockCopy(request, 2, bytestosend, 2, 4);
			RTMPChunk chunk = new RTMPChunk { MessageTypeId = (int)MessageType.MT_USER_CONTROL, Payload = bytestosend };
			TxChunkStreams[2].Enqueue(chunk, true);
		}

		private void SendConnect()
		{
			// The first attempt has no query. After the adobe rejection it is
			// "?authmod=adobe&user=U", and once a salt is known, challenge, response and optional
			// opaque are appended. The query goes into both tcUrl and app.
			string authstring = "";
			if (authMode == "adobe")
			{
				authstring += "?authmod=adobe&user=" + Username;
			}

			if(salt != null)
			{
				string challenge;
				string response = GenerateAuthHash(out challenge);
				authstring += "&challenge=" + challenge + "&response=" + response + (opaque == null ? "" : "&opaque=" + opaque);
			}

			string connectString = string.Format("rtmp://{0}:{1}/{2}{3}", Host, Port, PublishPath, authstring);
			RTMPPackager.Logger?.Debug(this + " Sending connect to " + connectString);


			// setup connect command
			Command command = new connect()
			{
				CommandObject = new ConnectObject()
				{
					tcUrl = connectString,
					app = PublishPath + authstring
				}
			};


			SendCommand(command, true);
			// Later commands pre-increment from here, giving 2, 3 and 4.
			lastTransactionIndex = 1;
		}

		private void SendReleaseStream()
		{
			Command command = new releaseStream()
			{
				PlayPath = StreamName,
				TransactionID = ++lastTransactionIndex
			};
			SendCommand(command, false);
		}

		private void SetChunkSizeOut(int size)
		{
			// For example, 10240 is sent as the big-endian bytes 00 00 28 00.
			RTMPChunk chunk = new RTMPChunk()
			{
				MessageTypeId = (int)MessageType.MT_SET_CHUNK_SIZE,
				Payload = BitConverter.GetBytes(size).Reverse().ToArray()
			};
			TxChunkStreams[2].Enqueue(chunk, false);
			// Updated as soon as the message is queued, so chunks serialised after this use the
			// new size.
			maxChunkSizeOut = size;
		}

		private void SendFCPublish()
		{
			Command command = new FCPublish()
			{
				PlayPath = StreamName,
				TransactionID = ++lastTransactionIndex
			};
			SendCommand(command, false);
		}

		private void SendPublish()
		{
			// Sent on chunk stream 4 under the stream id from createStream, and recorded in
			// sentCommands under transaction 0.
			Command publishCommand = new publish()
			{
				PlayPath = StreamName,
				TransactionID = 0
			};
			RTMPChunk publishChunk = new RTMPChunk
			{
				MessageStreamId = streamId,
				MessageTypeId = (int)MessageType.MT_INV_COMMAND,
				Payload = publishCommand.Serialize()
			};
			sentCommands[publishCommand.TransactionID] = publishCommand;

			TxChunkStreams[4].Enqueue(publishChunk, true);
		}


		private void SendCreateStream()
		{
			Command command = new createStream()
			{
				TransactionID = ++lastTransactionIndex
			};
			SendCommand(command, true);
		}

		internal void SendAudio(byte[] input, int byteCount, byte AudioControlByte, uint frameTime)
		{
			// Frames arriving before NetStream.Publish.Start are dropped.
			if (state == ClientState.STATE_PUBLISHING)
			{
				// Advanced before use, so the first frame is stamped with its own duration.
				timestamp += frameTime;

				// 160 is 0xA0, the AAC format nibble.
				bool AACPacket = (AudioControlByte & 0xF0) == 160;

				byte[] outputBuffer;
				RTMPChunk outputChunk;
				// The AAC sequence header [ctrl, 0x00, two config bytes] is sent before the first
				// frame and then every 20 frames: it is set to 20, and this frame's decrement
				// brings it to 19. Non-AAC frames only count it down below zero.
				if (AudioChunksTillConfig == 0 & AACPacket)
				{
					//Insert AAC audio Specific Config
					outputBuffer = new byte[4];
					outputBuffer[0] = AudioControlByte;
					outputBuffer[1] = 0x00;
					// Copies exactly two bytes, as SetSpecificConfig(mode, ...) produces, so the
					// config must be at least two bytes long.
					Buffer.BlockCopy(AudioSpecificConfig, 0, outputBuffer, 2, 2);

					outputChunk = new RTMPChunk()
					{
						MessageStreamId = streamId,
						TimeStamp = timestamp,
						MessageTypeId = (int)MessageType.MT_AUDIO,
						Payload = outputBuffer
					};
					TxChunkStreams[4].Enqueue(outputChunk, false);
					AudioChunksTillConfig = 20; //send every 20 chunks (should be about a second when not VAD
				}

				// AAC frames get [ctrl, 0x01, data] and other formats get [ctrl, data].
				outputBuffer = new byte[byteCount + (AACPacket ? 2 : 1)];
				outputBuffer[0] = AudioControlByte;
				if (AACPacket)
				{
					outputBuffer[1] = 0x01;
				}
				Buffer.BlockCopy(input, 0, outputBuffer, AACPacket ? 2 : 1, byteCount);

				outputChunk = new RTMPChunk()
				{
					MessageStreamId = streamId,
					TimeStamp = timestamp,
					MessageTypeId = (int)MessageType.MT_AUDIO,
					Payload = outputBuffer
				};
				TxChunkStreams[4].Enqueue(outputChunk, true);

				AudioChunksTillConfig--;
			}
		}


		internal void SendMetadata(bool includesetHeader = false)
		{
			lock (Metadata)
			{
                metaDataFrame metaframe = new metaDataFrame() { includesetHeader = includesetHeader, metaData = new Dictionary<string, object>() };

				// Codec entries are copied first, so Metadata values replace codec values under
				// the same key.
				if (includesetHeader)
				{
					foreach (var kvp in CodecMetaData)
					{
						metaframe.metaData[kvp.Key] = kvp.Value;
					}
				}
				foreach (var kvp in Metadata)
				{
                    metaframe.metaData[kvp.Key] = kvp.Value;
				}
				RTMPPackager.Logger?.Info(this + " sending metadata " + JsonConvert.SerializeObject(metaframe.metaData));

				RTMPChunk metachunk = new RTMPChunk()
				{
					MessageStreamId = streamId,
					MessageTypeId = (int)MessageType.MT_DATA,
					Payload = metaframe.Serialize()
				};

				TxChunkStreams[4].Enqueue(metachunk, false);
			}
		}

		private void SendDeleteStream()
		{
			Command deletestream = new deleteStream()
			{
				StreamId = streamId,
				TransactionID = ++lastTransactionIndex
			};

			SendCommand(deletestream, true);
		}


		private void SendCommand(Command comm, bool SignalSocket)
		{
			// Recorded before queuing so a quick reply can still be matched.
			sentCommands[comm.TransactionID] = comm;
			RTMPChunk chunk = new RTMPChunk
			{
				MessageTypeId = (int)MessageType.MT_INV_COMMAND,
				Payload = comm.Serialize()
			};

			TxChunkStreams[3].Enqueue(chunk, SignalSocket);
		}

		private void SendFCUnPublish()
		{
			Command command = new FCUnpublish()
			{
				PlayPath = StreamName,
				TransactionID = ++lastTransactionIndex
			};
			SendCommand(command, false);
		}

		private bool HandleChunk(RTMPChunk chunk)
		{
			// Chunk stream 2 is read as protocol control whatever its type. On other streams only
			// command messages are acted on, and the rest are ignored.
			switch (chunk.ChunkStream)
			{
				case 2:
					HandleControlMessage(chunk);
					break;

				default:
					switch ((MessageType)chunk.MessageTypeId)
					{
						case MessageType.MT_INV_COMMAND:
							return HandleCommandMessage(chunk);

						default:
							break;
					}
					break;
			}
			return true;
		}

		private bool HandleCommandMessage(RTMPChunk chunk)
		{
			int offset = 0;
			Command c = Command.Deserialize(chunk.Payload, ref offset);
			if (c == null) return true;

			switch (c.CommandName)
			{
				case "_error":
					_error ec = (_error)c;
					if (sentCommands.TryGetValue(ec.TransactionID, out Command sentc))
					{
						sentCommands.Remove(ec.TransactionID);
						// Dispatches on the type name of the command that this error answers.
						switch (sentc.GetType().Name)
						{
							case "connect":
								if (ec.Information.GetType() == typeof(MessageObject) &&
									((MessageObject)ec.Information).KeyValues.TryGetValue("description", out object i))
								{
									if (i.GetType() == typeof(string))
									{
										// The description is split on ':'. An adobe rejection is
										// recognised by "authmod=adobe" in the second field. A
										// later rejection's third field holds &-separated pairs,
										// for example "?user=U&salt=S&challenge=C&opaque=O",
										// trimmed of spaces and '?'.
										string[] description = ((string)i).Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);

										// The first adobe rejection only sets the mode. Any string
										// description leads to the Connect below, even when
										// neither branch matches.
										if (authMode == null && description.Length > 1 && description[1].Contains("authmod=adobe"))
										{
											authMode = "adobe";
											RTMPPackager.Logger?.Info(this + " reconnecting with authmod set");
										}
										else if (description.Length > 2 && description[1].Contains("authmod=adobe"))
										{
											string[] fields = description[2].Trim(new char[] { ' ', '?' }).Split(new char[] { '&' });
											foreach (var field in fields)
											{
												string[] kvp = field.Split(new char[] { '=' }, 2);
												if (kvp.Length == 1)
												{
													RTMPPackager.Logger?.Warn(this + " reason string poorly formatted");
													RTMPPackager.Logger?.Warn(this + " UnHandled _error message received " + JsonConvert.SerializeObject(ec));
													Reconnect();
													return false;
												}
												switch (kvp[0].ToLower())
												{
													case "opaque":
														opaque = kvp[1];
														break;
													case "salt":
														salt = kvp[1];
														break;
													case "challenge":
														challenge1 = kvp[1];
														break;
													default:
														break;
												}
											}
											RTMPPackager.Logger?.Info(this + " reconnecting with auth fields configured");
										}
										// Starts a fresh handshake with the stored auth fields;
										// returning false stops reading the old socket.
										Connect();
										return false;
									}
								}
								break;

							case "releaseStream":
							case "FCPublish":
								// Errors for releaseStream or FCPublish are tolerated and the
								// sequence goes on.
								RTMPPackager.Logger?.Info(this + " _error message received for command " + sentc.GetType().Name + " " + JsonConvert.SerializeObject(ec));
								//soft failure, continue connection
								return true;
						}
					}
					// Any other error, including one with no matching transaction, triggers a
					// reconnect after the default 10 s.
					RTMPPackager.Logger?.Warn(this + " UnHandled _error message received " + JsonConvert.SerializeObject(ec));
					Reconnect();
					return false;

				case "_result":
					_result r = (_result)c;
					if (sentCommands.ContainsKey(r.TransactionID))
					{
						sentCommands.Remove(r.TransactionID);
					}

					switch (State)
					{
						// The connect result sets a 10240-byte chunk size and queues releaseStream
						// (2), FCPublish (3) and createStream (4) together.
						case ClientState.STATE_HANDSHAKED:
							SetChunkSizeOut(1024 * 10);
							SendReleaseStream();
							SendFCPublish();
							SendCreateStream();
							State = ClientState.STATE_RELEASING;
							break;
						case ClientState.STATE_RELEASING:
							// If createStream's result (4) arrives while still RELEASING, because
							// the earlier two got no _result, it is handled as the stream-id reply
							// immediately.
							if (r.TransactionID == 4)
							{
								State = ClientState.STATE_CONNECTING;
								goto case ClientState.STATE_CONNECTING;
							}
							else
							{
								State = ClientState.STATE_FCPUBLISH;
							}

							break;
						case ClientState.STATE_FCPUBLISH:
							State = ClientState.STATE_CONNECTING;
							break;
						case ClientState.STATE_CONNECTING:
							// The createStream result must carry a number and nothing else; the
							// exception reaches MessageReceived, which reconnects.
							if (r.Properties != null || r.Information.GetType() != typeof(double))
								throw new RTMPException("Unexpected _result command on CreateStream()");
							streamId = Convert.ToUInt32(r.Information);
							SendPublish();
							State = ClientState.STATE_READY;
							break;
					}
					break;

				case "onStatus":
					{
						onStatus s = (onStatus)c;
						// An error-level status throws, and MessageReceived's catch reconnects.
						if (s.InformationObj.level == "error")
						{
							throw new RTMPException("Server Error: " + s.InformationObj?.ToString());
						}
						switch (s.InformationObj?.code)
						{
							case "NetStream.Publish.Start":
								// Metadata goes out with the codec entries just before SendAudio
								// is allowed to queue frames.
								SendMetadata(true);
								//We now allow pushing of data  
								State = ClientState.STATE_PUBLISHING;
								break;
							case "NetStream.Unpublish.Success":
								State = ClientState.STATE_STOPPED;
								// Setting STOPPED first makes Disconnect take its immediate
								// teardown branch, with no reconnect.
								Disconnect(false);
								break;
						}
						break;
					}



			}
			return true;
		}

		private void HandleControlMessage(RTMPChunk chunk)
		{
			byte[] payload;

			switch (chunk.MessageTypeId)
			{
				case (int)MessageType.MT_SET_CHUNK_SIZE:
					//set chunk size
					payload = new byte[4];
					// These control payloads start with a 4-byte big-endian number that is
					// reversed for BitConverter on a little-endian host.
					Buffer.BlockCopy(chunk.Payload, 0, payload, 0, 4);
					Array.Reverse(payload);
					SetChunkSize((int)BitConverter.ToUInt32(payload, 0));
					break;
				case (int)MessageType.MT_ABORT:
					//abort message
					break;
				case (int)MessageType.MT_ACKNOWLEDGEMENT:
					//acknowledgement
					payload = new byte[4];
					Buffer.BlockCopy(chunk.Payload, 0, payload, 0, 4);
					Array.Reverse(payload);
					Acknowledged(BitConverter.ToUInt32(payload, 0));
					break;
				case (int)MessageType.MT_USER_CONTROL:
					//user control message
					HandleUserControlMessage(chunk.Payload);

					break;
				case (int)MessageType.MT_WINDOW_ACK_SIZE:
					//window acknowledgement size
					payload = new byte[4];
					Buffer.BlockCopy(chunk.Payload, 0, payload, 0, 4);
					Array.Reverse(payload);
					SetWindowAcknowlegementSize(BitConverter.ToUInt32(payload, 0));
					break;
				case (int)MessageType.MT_SET_PEER_BANDWIDTH:
					//Set peer bandwidth
					payload = new byte[4];
					Buffer.BlockCopy(chunk.Payload, 0, payload, 0, 4);
					Array.Reverse(payload);
					// The fifth payload byte holds the limit type.
					SetPeerBandWidth(BitConverter.ToUInt32(payload, 0), (LimitType)chunk.Payload[4]);
					break;
			}
		}

		private void HandleUserControlMessage(byte[] payload)
		{
			// For example, bytes 0x00 0x06 give 6, a ping request.
			EventType eventtype = (EventType)(payload[0] << 8 | payload[1]);
			switch (eventtype)
			{
				case EventType.StreamBegin:
					break;
				case EventType.StreamEOF:
					break;
				case EventType.StreamDry:
					break;
				case EventType.SetBufferLength:
					break;
				case EventType.StreamIsRecorded:
					break;
				case EventType.PingRequest:
					SendPingResponse(payload);
					break;
				case EventType.PingResponse:
					break;
			}
		}

		/// <summary>
		/// The first message is always taken. Hard replaces the value, Soft keeps the smaller one,
		/// and Dynamic counts only after a Hard and leaves lastLimitType unchanged. For example,
		/// 5000000 then Soft 2500000 gives 2500000, and a later Soft 8000000 keeps 2500000.
		/// </summary>
		private void SetPeerBandWidth(uint WindowSize, LimitType Type)
		{
			if (lastLimitType == LimitType.Unset)
			{
				PeerBandwidth = WindowSize;
				lastLimitType = Type;
				return;
			}

			switch (Type)
			{
				case LimitType.Hard:
					PeerBandwidth = WindowSize;
					lastLimitType = Type;
					break;
				case LimitType.Soft:
					PeerBandwidth = PeerBandwidth < WindowSize ? PeerBandwidth : WindowSize;
					lastLimitType = Type;
					break;
				case LimitType.Dynamic:
					if (lastLimitType == LimitType.Hard)
					{
						PeerBandwidth = WindowSize;
					}
					break;
			}
		}

		private void SetWindowAcknowlegementSize(uint WindowSize)
		{
			// MessageReceived sends an Ack each time receivedSinceAck reaches this value.
			WindowAcknowledgmentSize = WindowSize;
		}

		private void Acknowledged(uint v)
		{
			RTMPPackager.Logger?.Debug(this + $" acknowledgment of {v} received bytes");

		}

		private void SetChunkSize(int chunkSize)
		{
			if (chunkSize < 1)
			{
				// The exception propagates to MessageReceived, which logs it and reconnects.
				throw new RTMPException("Invalid chunk size " + chunkSize + " received");
			}
			// Later calls to ChunkPayloadLength use the new size to cap incoming chunk payloads.
			maxChunkSizeIn = chunkSize;
		}

        public override string ToString()
        {
            // Used as the prefix of every log line from this socket.
            return $"{Name} - {Host}:{Port}";
        }
    }
}
