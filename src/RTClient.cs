/*
 * Runs a TCP client whose messages carry a two-byte big-endian length prefix. Connect starts an
 * asynchronous connect and a thread-pool wait that fires when it completes or times out. On
 * success ConnectedCallback sets timeouts, marks the link live, raises OnConnect and starts the
 * receive loop. RecvCallback cuts whole frames from the incoming bytes and queues their payloads
 * for Dequeue. Socket failures reach OnNetworkClose, which raises OnError and calls Close, and
 * Close swaps in a fresh socket.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Magma_B {
	public class RTClient {
		private const int RESSIZE = 2;
		/// <summary>
		/// Receive buffer size; a frame whose header plus payload reaches this is rejected, so
		/// payloads stay at or below 12285 bytes.
		/// </summary>
		private const int PACKETSIZE = 12288;

		private Socket m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		private byte[] m_recvDataBuffer = new byte[PACKETSIZE];
		private int m_nDataLen;
		private List<byte> m_bufDataRecv = new List<byte>();
		private Queue<byte[]> m_queue = new Queue<byte[]>();
		private object m_queueSync = new Object();
		private int m_TimeOut = 5000;
		private RegisteredWaitHandle m_cookie;
		private object m_cookieSync = new Object();
		/// <summary>
		/// ConnectedCallback sets this to 1 and Disconnect swaps it to 0, so shutdown and
		/// OnDisconnect run once per connection.
		/// </summary>
		private int m_isConnected;

		public delegate void OnConnectDelegate(bool success);
		public delegate void OnErrorDelegate(string sError);
		public delegate void OnDisconnectDelegate();
		public OnConnectDelegate OnConnect;
		public OnErrorDelegate OnError;
		public OnDisconnectDelegate OnDisconnect;

		public bool IsConnect() {
			return m_sock.Connected;
		}

		public byte[] Dequeue() {
			lock (m_queueSync) {
				if (m_queue.Count == 0) {
					return null;
				} else {
					return m_queue.Dequeue();
				}
			}
		}

		public bool IsEmpty() {
			return (0 == m_queue.Count);
		}

		public void Connect(string hostname, int port, int timeout) {
			// A pending connect keeps m_cookie set until WatcherCallback clears it, so repeat
			// calls are ignored.
			if (IsConnect() || m_cookie != null) {
				return;
			}
			m_TimeOut = timeout;
			m_bufDataRecv.Clear();
			m_nDataLen = 0;

			var result = m_sock.BeginConnect(hostname, port, ConnectedCallback, this);
			lock (m_cookieSync) {
				// Fires once, either when the connect completes or after timeout milliseconds with
				// timedOut true.
				m_cookie = ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle, WatcherCallback, this, timeout, true);
			}
		}

		public void Disconnect() {
			try {
				if (1 == Interlocked.Exchange(ref m_isConnected, 0)) {
					if (m_sock.Connected) {
						m_sock.Shutdown(SocketShutdown.Both);
					}
					if (OnDisconnect != null) {
						OnDisconnect();
					}
				}
			} catch (SocketException) {
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Handlers are cleared first so only OnDisconnect fires during teardown; callers must
		/// assign handlers again before reconnecting.
		/// </summary>
		public void Close() {
			OnError = null;
			OnConnect = null;

			Disconnect();
			OnDisconnect = null;
			m_sock.Close();
			m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		}

		public bool Send(string msg) {
			return Send(Encoding.UTF8.GetBytes(msg));
		}

		public bool Send(byte[] data) {
			List<byte> buf = new List<byte>();
			byte[] pkgSize = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)data.Length));
			buf.AddRange(pkgSize);
			buf.AddRange(data);

			try {
				m_sock.Send(buf.ToArray());
			} catch (SocketException ex) {
				OnNetworkClose(ex.ToString());
				return false;
			}
			return true;
		}

		public bool Send(Int16 msgID, byte[] data) {
			List<byte> buf = new List<byte>();
			// The length field also counts the message ID: 10 data bytes give a header of 12.
			byte[] pkgSize = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)(data.Length + RESSIZE)));
			buf.AddRange(pkgSize);
			byte[] msgid = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(msgID));
			buf.AddRange(msgid);
			buf.AddRange(data);

			try {
				m_sock.Send(buf.ToArray());
			} catch (SocketException ex) {
				OnNetworkClose(ex.ToString());
				return false;
			}
			return true;
		}

		private void BeginReceive() {
			try {
				m_sock.BeginReceive(m_recvDataBuffer, 0, PACKETSIZE, SocketFlags.None, RecvCallback, this);
			} catch (SocketException ex) {
				OnNetworkClose(ex.ToString());
			}
		}

		private void ConnectedCallback(IAsyncResult ar) {
			try {
				m_sock.EndConnect(ar);
				m_sock.SendTimeout = m_TimeOut;
				m_sock.ReceiveTimeout = m_TimeOut;
				Interlocked.Exchange(ref m_isConnected, 1);
				if (OnConnect != null) {
					OnConnect(true);
				}
				BeginReceive();
			} catch (SocketException ex) {
				OnNetworkClose(string.Format("{0} {1}", ex.ErrorCode, ex.ToString()));
			} catch (Exception ex) {
				OnNetworkClose(ex.ToString());
			}
		}

		private void RecvCallback(IAsyncResult ar) {
			int nRecvLen = 0;
			try {
				nRecvLen = m_sock.EndReceive(ar);
			} catch (SocketException ex) {
				OnNetworkClose(string.Format("{0} {1}", ex.ErrorCode, ex.ToString()));
				return;
			} catch {
				OnNetworkClose("RecvCallback");
				return;
			}

			if (nRecvLen > 0) {
				byte[] recvData = new byte[nRecvLen];
				Array.Copy(m_recvDataBuffer, recvData, nRecvLen);
				m_bufDataRecv.AddRange(recvData);
				m_nDataLen += nRecvLen;

				int startPos = 0;
				int packetLen = 0;
				// Example: 8 buffered bytes 00 03 a b c 00 05 x give packetLen 3 and queue abc,
				// leaving m_nDataLen 3 and startPos 5. The next header says 5, but only 1 payload
				// byte is present, so the loop breaks.
				while (RESSIZE <= m_nDataLen) {
					packetLen = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(m_bufDataRecv.ToArray(), startPos));
					// A negative or oversized length counts as a framing error and closes the
					// connection.
					if (packetLen < 0 || PACKETSIZE <= packetLen + RESSIZE) {
						OnNetworkClose("packet header error");
						return;
					}
					if (packetLen > m_nDataLen - RESSIZE) {
						break;
					}

					lock (m_queueSync) {
						m_queue.Enqueue(m_bufDataRecv.GetRange(startPos + RESSIZE, packetLen).ToArray());
					}
					m_nDataLen -= RESSIZE + packetLen;
					startPos += RESSIZE + packetLen;
				}

				// Unconsumed bytes from startPos move to the front, so the next callback parses
				// from offset 0.
				if (0 < m_nDataLen) {
					byte[] dataLeft = new byte[m_nDataLen];
					m_bufDataRecv.CopyTo(startPos, dataLeft, 0, m_nDataLen);
					m_bufDataRecv.Clear();
					m_bufDataRecv.AddRange(dataLeft);
				} else {
					m_bufDataRecv.Clear();
				}
				BeginReceive();
			} else {
				// Zero bytes received means the peer closed the connection.
				Close();
			}
		}

		private void OnNetworkClose(string sError) {
			if (OnError != null) {
				OnError(sError);
			}
			Close();
		}

		private void WatcherCallback(object state, bool timedOut) {
			lock (m_cookieSync) {
				if (m_cookie != null) {
					m_cookie.Unregister(null);
					m_cookie = null;
				}
			}
			// On success this only clears the wait, which lets Connect run again later;
			// ConnectedCallback handles the connection.
			if (timedOut) {
				if (OnConnect != null) {
					OnConnect(false);
				}
				Close();
			}
		}
	}
}
