using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Tests
{
	/// <summary>
	/// A fresh temp folder as the working directory, and the DSML endpoint's stand-in
	/// (stubs/DsmlServer) started in it on a free loopback port when asked.
	/// </summary>
	sealed class Workspace : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		public readonly int Port = FreePort();
		readonly string previousDirectory = Environment.CurrentDirectory;
		Process server;

		public Workspace()
		{
			Directory.CreateDirectory(Folder);
			Environment.CurrentDirectory = Folder;
		}

		public string Url(string path) => "http://127.0.0.1:" + Port + path;

		/// <summary>Starts the stand-in, after writing a dsmlv2.config that names configuredUrl unless it is null.</summary>
		public Workspace StartStandIn(string configuredUrl = "/dsml/adssoap.dll")
		{
			if (configuredUrl != null)
				File.WriteAllText("dsmlv2.config", "<extensionConfiguration><virtualDirectory url=\"" + configuredUrl + "\"/></extensionConfiguration>");
			string exe = Path.Combine(Path.GetDirectoryName(typeof(Workspace).Assembly.Location), "DsmlServer.exe");
			server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Port)
			{
				WorkingDirectory = Folder,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			});
			// It prints one line once it accepts requests, or nothing when it could not start.
			if (server.StandardOutput.ReadLine() == null)
				throw new Exception(server.StandardError.ReadToEnd());
			return this;
		}

		static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public void Dispose()
		{
			if (server != null)
			{
				server.Kill();
				server.WaitForExit();
			}
			Environment.CurrentDirectory = previousDirectory;
			Directory.Delete(Folder, true);
		}
	}
}
