/*
 * xUnit tests that drive RTClient against loopback sockets to check its framing, callbacks, error
 * reporting and reconnection, and that check Utils.ReadDataFile. Each network test binds port 0 to
 * get a free port, connects the client, and waits on ManualResetEventSlim events set from the
 * client's callbacks. Received frames are polled through Next, which spins until the queue is
 * non-empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace Magma_B {
	public class Tests {
		/// <summary>
		/// Fails the test if no frame is queued within five seconds, then takes the oldest frame.
		/// </summary>
		private static byte[] Next(RTClient client) {
			Assert.True(SpinWait.SpinUntil(() => !client.IsEmpty(), 5000));
			return client.Dequeue();
		}

		[Fact]
		public void RoundTrip() {
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var client = new RTClient();
			var connected = new ManualResetEventSlim();
			var gone = new ManualResetEventSlim();
			bool success = false;
			client.OnConnect = ok => { success = ok; connected.Set(); };
			client.OnDisconnect = () => gone.Set();
			client.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 5000);
			var peer = listener.AcceptTcpClient();
			Assert.True(connected.Wait(5000) && success);

			var stream = peer.GetStream();
			stream.ReadTimeout = 5000;
			Assert.True(client.Send("hi"));
			Assert.True(client.Send((Int16)0x0102, new byte[] { 9 }));
			// Each expected frame is a two-byte big-endian length followed by the payload: "hi"
			// gives 0,2,h,i, and the Int16 overload puts the id bytes 1,2 before the payload 9, so
			// its length is 3.
			var wire = new byte[9];
			stream.ReadExactly(wire);
			Assert.Equal(new byte[] { 0, 2, (byte)'h', (byte)'i', 0, 3, 1, 2, 9 }, wire);

			// Three frames in one write; the last one declares two bytes but carries only 5, so it
			// must stay buffered until the 6 written below completes it.
			stream.Write(new byte[] { 0, 1, 7, 0, 1, 8, 0, 2, 5 });
			Assert.Equal(new byte[] { 7 }, Next(client));
			Assert.Equal(new byte[] { 8 }, Next(client));
			stream.Write(new byte[] { 6 });
			Assert.Equal(new byte[] { 5, 6 }, Next(client));
			// Dequeue on an empty queue is expected to return null rather than block or throw.
			Assert.Null(client.Dequeue());
			Assert.True(client.IsEmpty());

			peer.Close();
			Assert.True(gone.Wait(5000));
			listener.Stop();
		}

		[Fact]
		public void BadHeaderClosesAndReconnects() {
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			var client = new RTClient();
			var error = new ManualResetEventSlim();
			client.OnError = e => error.Set();
			client.Connect("127.0.0.1", port, 5000);
			// A header declaring 65535 bytes is expected to raise OnError; the same client then
			// connects again to the same listener.
			listener.AcceptTcpClient().GetStream().Write(new byte[] { 0xFF, 0xFF });
			Assert.True(error.Wait(5000));
			// Pauses so that the failed connection's teardown can finish before reconnecting.
			Thread.Sleep(100);

			client.Connect("127.0.0.1", port, 5000);
			listener.AcceptTcpClient().GetStream().Write(new byte[] { 0, 1, 7 });
			Assert.Equal(new byte[] { 7 }, Next(client));
			client.Close();
			listener.Stop();
		}

		[Fact]
		public void ConnectRefusedReportsError() {
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			// Stopping the listener leaves a port with nothing listening, so the connect is
			// refused.
			listener.Stop();
			var client = new RTClient();
			var error = new ManualResetEventSlim();
			client.OnError = e => error.Set();
			client.Connect("127.0.0.1", port, 5000);
			Assert.True(error.Wait(5000));
			Assert.False(client.IsConnect());
		}

		[Fact]
		public void ConnectTimesOut() {
			var server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			server.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			// With a backlog of 0, the four pending connects below aim to fill the accept queue,
			// so that the client's 300 ms connect timeout fires and it reports OnConnect(false).
			server.Listen(0);
			var backlog = new List<Socket>();
			for (int i = 0; i < 4; i++) {
				var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				s.ConnectAsync(server.LocalEndPoint);
				backlog.Add(s);
			}
			var client = new RTClient();
			var done = new ManualResetEventSlim();
			bool? success = null;
			client.OnConnect = ok => { success = ok; done.Set(); };
			client.Connect("127.0.0.1", ((IPEndPoint)server.LocalEndPoint).Port, 300);
			Assert.True(done.Wait(5000));
			Assert.False(success);
			backlog.ForEach(s => s.Close());
			server.Close();
		}

		[Fact]
		public void ReadDataFileReturnsText() {
			string text = "first line\nsecond line\n";
			var gz = new MemoryStream();
			using (var zip = new GZipStream(gz, CompressionMode.Compress)) {
				zip.Write(Encoding.UTF8.GetBytes(text));
			}
			// Builds the file in the form ReadDataFile is expected to undo: gzip the text, encrypt
			// it with 3DES using this key and IV, then Base64-encode the result.
			var des = TripleDES.Create();
			des.Key = Encoding.UTF8.GetBytes("YOUR_3DES_KEY_16");
			des.IV = Convert.FromBase64String("zroGGDZijaA=");
			byte[] data = gz.ToArray();
			string path = Path.GetTempFileName();
			File.WriteAllText(path, Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length)));
			Assert.Equal(text, Utils.ReadDataFile(path));
			File.Delete(path);
		}
	}
}
