/*
 * Command-line client that either prints a decoded data file or connects to a host, sends each
 * remaining argument as a message and prints up to that many replies as UTF-8 text. The connect
 * callbacks set a shared event, so the main thread can block until the connect outcome is known.
 */
using System;
using System.Text;
using System.Threading;

namespace Magma_B {
	public class Program {
		private const int TIMEOUT = 5000;

		public static int Main(string[] args) {
			if (args.Length == 2 && args[0] == "read") {
				Console.Write(Utils.ReadDataFile(args[1]));
				return 0;
			}
			if (args.Length < 4 || args[0] != "send") {
				Console.WriteLine("usage: send HOST PORT MSG... | read FILE");
				return 1;
			}

			var client = new RTClient();
			var done = new ManualResetEventSlim();
			bool connected = false;
			client.OnConnect = ok => { connected = ok; Console.WriteLine(ok ? "connected" : "connect timed out"); done.Set(); };
			client.OnError = e => { Console.WriteLine("error: " + e); done.Set(); };
			client.OnDisconnect = () => Console.WriteLine("disconnected");
			client.Connect(args[1], int.Parse(args[2]), TIMEOUT);
			// Waits up to twice the connect timeout; if an error fires instead or nothing arrives,
			// connected stays false and the run exits with 1.
			done.Wait(TIMEOUT * 2);
			if (!connected) {
				return 1;
			}

			for (int i = 3; i < args.Length; i++) {
				client.Send(args[i]);
			}
			// Prints at most one reply per sent message and stops early if none arrives within
			// TIMEOUT; for example, three messages give up to three lines.
			for (int i = 3; i < args.Length && SpinWait.SpinUntil(() => !client.IsEmpty(), TIMEOUT); i++) {
				Console.WriteLine(Encoding.UTF8.GetString(client.Dequeue()));
			}
			client.Close();
			return 0;
		}
	}
}
