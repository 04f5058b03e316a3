using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

//Every test that reads EVSARIA2_SERVER or opens a window runs alone.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace M2Launcher.Tests
{
	/// <summary>stubs/server.py on a free port, with EVSARIA2_SERVER pointed at it.</summary>
	sealed class Stub : IDisposable
	{
		public static readonly string Stubs = FindStubs();
		readonly Process _server;

		public Stub()
		{
			// Binding port 0 lets the OS choose a free port. The listener is stopped so that
			// server.py can bind that port itself.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			_server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, "server.py") + "\" " + port) {
				UseShellExecute = false, RedirectStandardOutput = true });
			_server.StandardOutput.ReadLine(); //« stub server on … » : il écoute
			Environment.SetEnvironmentVariable("EVSARIA2_SERVER", "http://127.0.0.1:" + port);
		}

		/// <summary>
		/// Waits for the exit so the next test starts without this server.
		/// </summary>
		public void Dispose() { _server.Kill(); _server.WaitForExit(); }

		/// <summary>A server address where nothing listens.</summary>
		public static void Down() { Environment.SetEnvironmentVariable("EVSARIA2_SERVER", "http://127.0.0.1:9"); }

		public static string TempDir()
		{
			// A fresh GUID per call keeps tests from sharing folders. The folders are not deleted
			// here.
			string d = Path.Combine(Path.GetTempPath(), "m2tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(d);
			return d;
		}

		/// <summary>Pumps window messages until done() or 60 s; a dialog left open then closes.</summary>
		public static void Pump(Func<bool> done)
		{
			DateTime until = DateTime.Now.AddSeconds(60);
			using (var watchdog = new System.Windows.Forms.Timer { Interval = 500 }) {
				// A KDialog opened during DoEvents runs its own modal loop, so the while loop
				// can't return until the dialog closes. This tick still fires inside that loop and
				// closes it after the deadline.
				watchdog.Tick += (a, b) => {
					if (DateTime.Now > until)
						foreach (Form f in Application.OpenForms.OfType<KDialog>().ToList()) f.Close();
				};
				watchdog.Start();
				// The 10 ms sleep keeps the wait from spinning at full CPU.
				while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
			}
		}

		static string FindStubs()
		{
			// Walks up from the test output folder until it finds stubs/server.py.
			for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
				if (File.Exists(Path.Combine(d.FullName, "stubs", "server.py"))) return Path.Combine(d.FullName, "stubs");
			throw new DirectoryNotFoundException("stubs/server.py");
		}
	}
}
