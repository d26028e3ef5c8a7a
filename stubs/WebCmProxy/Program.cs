// Stand-in for the WebCM Proxy server, which is not part of this project: it registers its port
// where AgentRestApi reads it and serves /wbm/id, /wbm/config and /wbm/measure on localhost.
// Usage: WebCmProxy.exe <port> <config file>
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;

namespace WebCmProxy
{
	internal static class Program
	{
		public static void Main(string[] args)
		{
			string port = args[0];
			string configPath = args[1];
			string path = @"Software\Lanleno\" + ConfigurationManager.AppSettings["RegistryKey"];
			using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(path))
			{
				registryKey.SetValue("WebServerPort", port);
			}

			var listener = new HttpListener();
			listener.Prefixes.Add("http://localhost:" + port + "/");
			listener.Start();
			Console.WriteLine("WebCM Proxy stand-in listening on port " + port);

			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				string body = null;
				switch (context.Request.Url.AbsolutePath)
				{
					case "/wbm/id":
						// the config's id changes whenever the file changes
						body = ((long) (File.GetLastWriteTimeUtc(configPath) - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
						break;
					case "/wbm/config":
						body = File.ReadAllText(configPath);
						break;
					case "/wbm/measure":
						var query = context.Request.QueryString;
						Console.WriteLine("measure filtername={0} tag={1} timestamp={2} responsetime={3} browser={4}",
							query["filtername"], query["tag"], query["timestamp"], query["responsetime"], query["browser"]);
						body = "";
						break;
					default:
						context.Response.StatusCode = 404;
						break;
				}

				if (body != null)
				{
					var bytes = Encoding.UTF8.GetBytes(body);
					context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				}
				context.Response.Close();
			}
		}
	}
}
