/*
 * Opens a TCP connection and runs the client side of the RTMP handshake, then hands the connected
 * TcpClient back through an AsyncResult, or fails it with a HandShakeException. BeginHandshake
 * builds the handshake, whose constructor connects synchronously. Connect then arms a 10-second
 * timeout, posts a receive and sends C0+C1. ReceivedData drives the state machine: once 1537 bytes
 * of S0+S1 are buffered it stores the server's timestamp and random bytes and answers with C2, and
 * once 1536 bytes of S2 follow it checks the echo and completes. Bytes not yet consumed wait in
 * leftover, and every failure goes through KillSocket and Dispose.
 */
using CalsaNiaPrototypes;
using System;
using System.Linq;
using System.Net.Sockets;

namespace RTMP
{
	public partial class RTMPSocket
	{
		/// <summary>
		/// Provides the standard RTMP handshake process
		/// </summary>
		private class RTMPHandshake : IDisposable
		{
			/// <summary>
			/// ReceivedData switches on this value to decide which server packet it is waiting for
			/// next.
			/// </summary>
			private enum RTMPStateEnum
			{
				Uninitialized,
				VersionSent,
				VersionReceived,
				AckSent,
				Done
			}

			/// <summary>
			/// Length of each of C1, S1, C2 and S2; S0 adds one byte, so the first server read
			/// needs 1537 bytes.
			/// </summary>
			static int handshake1Length = 1536;

			/// <summary>
			/// Epoch supplied by the caller; the timestamps written into C1 and C2 are milliseconds
			/// elapsed since it.
			/// </summary>
			private DateTime start;
			private TcpClient tcpClient;

			private RTMPStateEnum HandshakeState;

			private uint sTimestamp;
			/// <summary>
			/// Saved when C1 is built so ReceiveS2 can compare it with the timestamp the server
			/// echoes.
			/// </summary>
			private uint cTimeStamp;

			private AsyncResult<TcpClient> asyncResult;

			/// <summary>
			/// C0 is the single version byte 3, and ReceiveS0S1 compares S0 against it; each read
			/// allocates a new array.
			/// </summary>
			private byte[] C0 { get { return new byte[] { 3 }; } }
			private byte[] C1
			{
				get
				{
					byte[] handshakePacket = new byte[handshake1Length];
					// For example, C1 built 250.7 ms after the epoch gives 250, because the cast
					// drops the fraction.
					cTimeStamp = (uint)(DateTime.Now - start).TotalMilliseconds; //1ms precision minimum
					// BlockCopy copies the uint's raw bytes, so they land in the host's byte
					// order; bytes 4-7 stay zero.
					Buffer.BlockCopy(new uint[] { cTimeStamp }, 0, handshakePacket, 0, 4); //put in client timestamp
					// remaining to bytes 0
					Buffer.BlockCopy(randomData, 0, handshakePacket, 8, randomData.Length); // put random data in
					return handshakePacket;
				}
			}
			private byte[] C2
			{
				get
				{
					byte[] handshakePacket = new byte[handshake1Length];
					// C2 layout: bytes 0-3 hold the server's S1 timestamp, bytes 4-7 the current
					// client time, and bytes 8 onward echo the server's 1528 random bytes.
					Buffer.BlockCopy(new uint[] { sTimestamp }, 0, handshakePacket, 0, 4); //put in server timestamp
					uint cts = (uint)(DateTime.Now - start).TotalMilliseconds; //1ms precision minimum
					Buffer.BlockCopy(new uint[] { cts }, 0, handshakePacket, 4, 4); //put in calculated client timestamp
					// remaining to bytes 0
					Buffer.BlockCopy(sRandomData, 0, handshakePacket, 8, sRandomData.Length); // send back random data from server
					return handshakePacket;
				}
			}

			/// <summary>
			/// 1528 = 1536 minus the 8 timestamp bytes that precede the random part of each packet.
			/// </summary>
			private byte[] randomData = new byte[1528];
			private byte[] sRandomData = new byte[1528];

			/// <summary>
			/// Received bytes the current state has not consumed yet; ReceivedData puts them in
			/// front of the next receive.
			/// </summary>
			byte[] leftover = new byte[0];
			private bool disposedValue;
			private readonly string tostr;
			private System.Threading.Timer timeoutTimer;

			/// <summary>
			/// The TcpClient constructor connects synchronously, so an unreachable host throws out
			/// of BeginHandshake instead of completing the async result.
			/// </summary>
			private RTMPHandshake(string host, int port, DateTime epoch, AsyncResult<TcpClient> ar, string name)
			{
				tcpClient = new TcpClient(host, port);
				tostr = $"{name} - {host}:{port}";

				start = epoch;
				asyncResult = ar;
				//initialise data
				Random rand = new Random();
				rand.NextBytes(randomData); //media server doesn't seem to care what you send
			}

			/// <summary>
			/// Only the AsyncResult is returned. The handshake object stays alive through its
			/// pending socket callbacks and its timer.
			/// </summary>
			public static IAsyncResult BeginHandshake(string host, int port, DateTime Epoch, AsyncCallback callback, string name, object State)
			{
				AsyncResult<TcpClient> ar = new AsyncResult<TcpClient>(callback, State);
				RTMPHandshake handshake = new RTMPHandshake(host, port, Epoch, ar, name);
				handshake.Connect();
				return ar;
			}

			/// <summary>
			/// RTMPSocket.HandShakeEnded calls this and treats any exception thrown here as a
			/// failed handshake.
			/// </summary>
			public static TcpClient EndHandshake(IAsyncResult asyncResult)
			{
				return ((AsyncResult<TcpClient>)asyncResult).EndInvoke();
			}


			public void Connect()
			{
				// One-shot timer that fires 10 s after Connect. Dispose disposes it, so a
				// handshake that finishes or fails earlier stops it.
				timeoutTimer = new System.Threading.Timer((o) =>
				{
					KillSocket("Handshake exceeded timeout period");
				}, null, 10 * 1000, System.Threading.Timeout.Infinite);


				//process is, C0 + C1, S0 + S1, S2, C2

				//set up callback
				byte[] buf = new byte[tcpClient.Client.ReceiveBufferSize];
				// The receive is posted before C0C1 is sent so a pending read is ready for the
				// reply; the buffer travels as AsyncState so ReceivedData can read it.
				tcpClient.Client.BeginReceive(buf, 0, buf.Length, SocketFlags.None, ReceivedData, buf);

				RTMPPackager.Logger?.Debug(tostr + " - Handshake: Attempting handshake");
				SendC0C1();
			}

			private void SendCallback(IAsyncResult ar)
			{
				try
				{
					tcpClient.Client.EndSend(ar);
				}
				catch (Exception ex)
				{
					// AsyncState here is the label string passed to BeginSend, such as "sending
					// C0C1".
					KillSocket(ToString() + "- Handshake: Exception occured " + (string)ar.AsyncState, ex);
				}
			}

			private void ReceivedData(IAsyncResult ar)
			{
				try
				{
					int reccount = tcpClient.Client.EndReceive(ar);
					// For example, 1000 leftover bytes plus 700 new ones give a 1700-byte working
					// buffer.
					byte[] buf = new byte[leftover.Length + reccount];
					Buffer.BlockCopy(leftover, 0, buf, 0, leftover.Length);
					Buffer.BlockCopy((byte[])ar.AsyncState, 0, buf, leftover.Length, reccount);
					int offset = 0;
					switch (HandshakeState)
					{
						case RTMPStateEnum.Uninitialized:
							break; //not sure how we got here
						case RTMPStateEnum.VersionSent:
							// Needs S0 and S1 whole, 1 + 1536 = 1537 bytes, before anything is
							// parsed.
							if ((buf.Length - offset) >= (handshake1Length + 1))
							{
								ReceiveS0S1(buf, reccount, ref offset);
								// On a version mismatch ReceiveS0S1 calls KillSocket, which
								// disposes; this check keeps C2 from being sent after that.
								if (!disposedValue)
								{
									SendC2();
								}
							}
							// An offset of 0 means S0S1 was not yet read. Otherwise the remaining
							// bytes go straight to the S2 check. For example, 3073 bytes leave
							// 1536 after S0S1, so S2 is handled in the same call.
							if (offset == 0 || (buf.Length - offset) <= 0)
							{
								break; //didn't get all the data we expected, wait for next packet
							}
							goto case RTMPStateEnum.AckSent; //fall through to save waiting for a second receive

						case RTMPStateEnum.AckSent:
							if ((buf.Length - offset) >= handshake1Length)
							{
								ReceiveS2(buf, reccount, ref offset);
								if (!disposedValue)
								{
									if (HandshakeState == RTMPStateEnum.Done)
									{
										RTMPPackager.Logger?.Debug(tostr + " - Handshake: Complete");
										// Hands the live client to the caller. The Dispose that
										// follows leaves tcpClient open because the state is
										// already Done.
										asyncResult.SetAsCompleted(tcpClient, null);
										Dispose();
									}
								}
							}
							break; //and we're done!
					}
					// Whatever this state did not consume is carried into the next call.
					leftover = buf.Skip(offset).ToArray();
				}
				catch (Exception ex)
				{
					KillSocket(ToString() + "- Handshake: Exception on receive", ex);
				}
				// Reads are re-armed only while the handshake is alive; once it ends, the next
				// reader of the socket is the code that received the TcpClient.
				if (!disposedValue)
				{
					byte[] buf = new byte[tcpClient.Client.ReceiveBufferSize];
					tcpClient.Client.BeginReceive(buf, 0, buf.Length, SocketFlags.None, ReceivedData, buf);
				}
			}


			private void SendC0C1()
			{
				// 1 version byte plus 1536 bytes of C1 gives a 1537-byte packet.
				byte[] firstPacket = new byte[C0.Length + handshake1Length];
				Buffer.BlockCopy(C0, 0, firstPacket, 0, C0.Length);
				Buffer.BlockCopy(C1, 0, firstPacket, C0.Length, handshake1Length);

				// The state is set before sending so that even a very fast reply is parsed as
				// S0S1.
				HandshakeState = RTMPStateEnum.VersionSent;
				// This overload reports an immediate socket error through errorCode instead of
				// throwing.
				tcpClient.Client.BeginSend(firstPacket, 0, firstPacket.Length, SocketFlags.None, out SocketError errorCode, SendCallback, "sending C0C1");
				RTMPPackager.Logger?.Debug(tostr + " - Handshake: Sending COC1");
				if (errorCode != SocketError.Success)
				{
					KillSocket(ToString() + $"- Handshake: Socket Error({errorCode} - {(int)errorCode}) occured sending C0C1 ");
				}
			}

			/// <summary>
			/// Receives 32bit timestamp + 32bit 0input + packet of size (handshake1length -8)
			/// </summary>
			/// <param name="data"></param>
			/// <param name="receivedCount"></param>
			private void ReceiveS0S1(byte[] data, int receivedCount, ref int offset)
			{
				// The offset moves past S0 even on a mismatch.
				if (data[offset++] != C0[0])
				{
					KillSocket(ToString() + $"- Handshake: RTMP version mismatch S{data[offset - 1]} C{C0[0]}");
					return;
				}
				// Read with BitConverter in host byte order, the same way C1 wrote its timestamp,
				// and sent back unchanged in C2.
				sTimestamp = BitConverter.ToUInt32(data, offset);
				offset += 4;
				uint returned0 = BitConverter.ToUInt32(data, offset);
				offset += 4;
				if (returned0 != 0)
				{
					RTMPPackager.Logger?.Warn(ToString() + "- Handshake: S1 zero bytes not 0");
				}
				// Keeps the server's 1528 random bytes so that C2 can echo them.
				Buffer.BlockCopy(data, offset, sRandomData, 0, sRandomData.Length);
				offset += sRandomData.Length;

				RTMPPackager.Logger?.Debug(tostr + " - Handshake: Received S0S1");
			}

			private void SendC2()
			{
				byte[] ACKPacket = C2;

				// The state is set before the send so that an S2 arriving right away finds
				// AckSent.
				HandshakeState = RTMPStateEnum.AckSent;
				tcpClient.Client.BeginSend(ACKPacket, 0, ACKPacket.Length, SocketFlags.None, out SocketError errorCode, SendCallback, "sending C2");
				RTMPPackager.Logger?.Debug(tostr + " - Handshake: Sending C2");
				if (errorCode != SocketError.Success)
				{
					KillSocket(ToString() + $"- Handshake: Socket Error({errorCode} - {(int)errorCode}) occured sending C2");
				}
			}

			/// <summary>
			/// A wrong echoed timestamp or random block only logs a warning; the handshake still
			/// reaches Done.
			/// </summary>
			private void ReceiveS2(byte[] data, int receivedCount, ref int offset)
			{
				//host timestamp
				if (BitConverter.ToUInt32(data, offset) != cTimeStamp)
				{
					RTMPPackager.Logger?.Warn(ToString() + "- Handshake: S2 Timestamp doesn't match c1");
				}
				offset += 4;

				//host timestamp2
				uint serverLastRTT = BitConverter.ToUInt32(data, offset);
				offset += 4;

				{ //handle random data
					// Stops at the first differing byte, so at most one warning is logged.
					for (int i = 0; i < randomData.Length; i++)
					{
						if (data[offset + i] != randomData[i])
						{
							RTMPPackager.Logger?.Warn(ToString() + "- Handshake: S2 echo doesn't match c1 data");
							break;
						}
					}
				}

				HandshakeState = RTMPStateEnum.Done;
			}

			/// <summary>
			/// Completes the caller's result with a HandShakeException that wraps the reason and
			/// any inner exception, then tears down.
			/// </summary>
			private void KillSocket(string reason, Exception e = null)
			{
				asyncResult.SetAsCompleted(null, new HandShakeException(reason, e));
				Dispose();
			}

			protected virtual void Dispose(bool disposing)
			{
				if (!disposedValue)
				{
					// The client is disposed only if the handshake did not finish; on success the
					// caller owns it.
					if (disposing && HandshakeState != RTMPStateEnum.Done)
					{
						tcpClient.Dispose();
					}

					randomData = null;
					sRandomData = null;
					disposedValue = true;
				}
			}

			public void Dispose()
			{
				// The timer is disposed first so the timeout cannot fire against a handshake that
				// is being torn down.
				timeoutTimer?.Dispose();
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			public override string ToString()
			{
				return tostr;
			}
		}

		


	}



}
