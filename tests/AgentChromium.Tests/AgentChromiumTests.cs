/*
 * Runs AgentChromium.exe under mono once per message, writing a 4-byte length and UTF-8 JSON to
 * its stdin and reading a reply framed the same way. Server writes a fixed config to a temporary
 * file, pins its write time and launches WebCmProxy.exe on a free loopback port, which registers
 * that port for the agent. The tests check getConfig, sendData, exit and unknown commands, and a
 * message that arrives in two parts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

// the tests share one registry value, the WebCM Proxy server's port
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AgentChromium.Tests
{
	/// <summary>
	/// Runs AgentChromium.exe as Chrome does, against the WebCM Proxy stand-in from stubs/.
	/// </summary>
	public class AgentChromiumTests
	{
		private static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

		private const string Config =
			"wbm.filter.Shop.host1 = shop.example.com:443\n" +
			"wbm.filter.Shop.timeout = 30\n" +
			"wbm.filter.Shop.initialtimeout = 60\n" +
			"wbm.filter.Shop.tag1.id = Log in\n" +
			"wbm.filter.Shop.tag1.regexp = login\n" +
			"wbm.filter.Shop.tag1.url.regexp = GET,/account/login\n" +
			"wbm.filter.Shop.tag2.id = Pay\n" +
			"wbm.filter.Shop.tag2.url.regexp = GET,/pay\n" +
			"wbm.filter.Wiki.host1 = wiki.example.org:80\n" +
			"wbm.filter.Wiki.host2 = www.wiki.example.org:80\n" +
			"wbm.filter.Wiki.timeout = 20\n" +
			"wbm.filter.Wiki.initialtimeout = 40\n";

		/// <summary>
		/// The agent's expected reply for Config: ports are dropped from hosts, the method prefix
		/// is dropped from url.regexp, and a tag's regexp and url.regexp are merged into one RegExp
		/// list.
		/// </summary>
		private const string ParsedConfig = @"{'ConfigID': 1767225600, 'SitesToMonitor': [
			{'FilterName': 'Shop', 'URL': ['shop.example.com'], 'Timeout': 30, 'InitialTimeout': 60, 'Tags': [
				{'TagName': 'Log in', 'RegExp': ['login', '/account/login']}, {'TagName': 'Pay', 'RegExp': ['/pay']}]},
			{'FilterName': 'Wiki', 'URL': ['wiki.example.org', 'www.wiki.example.org'], 'Timeout': 20, 'InitialTimeout': 40, 'Tags': []}]}";

		[Fact]
		public void GetConfigRepliesTheParsedConfigOnlyWhenItsIdChanged()
		{
			using (var server = new Server())
			{
				Assert.Equal(JObject.Parse(ParsedConfig), Send("{'command':'getConfig'}")["data"], JToken.EqualityComparer);
				// Sending the current configId yields an empty object, while a different id such
				// as 5 yields the full config again.
				Assert.Equal(new JObject(), Send("{'command':'getConfig','data':{'configId':1767225600}}"), JToken.EqualityComparer);
				Assert.Equal(1767225600, Send("{'command':'getConfig','data':{'configId':5}}")["data"]["ConfigID"]);
			}
		}

		[Fact]
		public void GetConfigRepliesAnErrorWhenTheServerIsDown()
		{
			// Starting and disposing the server leaves its port in the registry with nothing
			// listening on it.
			new Server().Dispose();
			Assert.NotNull(Send("{'command':'getConfig'}")["data"]["error"]);
		}

		[Fact]
		public void SendDataReportsOneMeasurementOnlyWhenItNamesAFilter()
		{
			using (var server = new Server())
			{
				// A measurement without filterName is answered with an empty object.
				Assert.Equal(new JObject(), Send("{'command':'sendData','data':{'serverResponseTime':100}}"), JToken.EqualityComparer);
				Send("{'command':'sendData','data':{'filterName':'Shop.eu','serverResponseTime':250,'tagName':'Log in','browser':'Chromium'}}");
				// The filter name Shop.eu must reach the server as Shop_eu.
				var measure = Regex.Match(server.ReadLine(),
					"^measure filtername=Shop_eu tag=Log in timestamp=([0-9]+) responsetime=250 browser=Chromium$");
				Assert.True(measure.Success);
				// The reported timestamp must be a whole number of minutes: 120 passes, 125 fails.
				Assert.Equal(0, long.Parse(measure.Groups[1].Value) % 60);
			}
		}

		[Fact]
		public void ExitAndUnknownCommandsAreAnswered()
		{
			Assert.Equal("exit", Send("{'command':'exit'}")["data"]);
			Assert.Equal("that is not a command", Send("{'command':'reload'}")["data"]);
			// Non-ASCII data makes the byte length differ from the character count, and the split
			// write checks that the agent waits for the rest of the frame.
			Assert.Equal("exit", Send("{'command':'exit','data':'Grüße, 東京'}", inTwoReads: true)["data"]);
		}

		/// <summary>
		/// Writes one framed message to the program's stdin, keeping it open as Chrome does, and reads the framed reply.
		/// </summary>
		private static JObject Send(string message, bool inTwoReads = false)
		{
			using (var program = Start("AgentChromium.exe"))
			{
				var bytes = Encoding.UTF8.GetBytes(JObject.Parse(message).ToString());
				var frame = new byte[4 + bytes.Length];
				BitConverter.GetBytes(bytes.Length).CopyTo(frame, 0);
				bytes.CopyTo(frame, 4);
				var stdin = program.StandardInput.BaseStream;
				// A 30-byte frame is sent as 15 bytes, a pause, then the remaining 15.
				var half = inTwoReads ? frame.Length / 2 : frame.Length;
				stdin.Write(frame, 0, half);
				stdin.Flush();
				if (inTwoReads)
				{
					Task.Delay(500).Wait();
					stdin.Write(frame, half, frame.Length - half);
					stdin.Flush();
				}

				var reply = new BinaryReader(program.StandardOutput.BaseStream);
				var length = reply.ReadInt32();
				var json = Encoding.UTF8.GetString(reply.ReadBytes(length));
				// The agent must exit by itself after replying to one message.
				Assert.True(program.WaitForExit(60000));
				return JObject.Parse(json);
			}
		}

		private static Process Start(string exe, string arguments = "")
		{
			return Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(BinDir, exe)}\" {arguments}")
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true
			});
		}

		/// <summary>
		/// The WebCM Proxy stand-in on a free port, serving <see cref="Config"/>.
		/// </summary>
		private sealed class Server : IDisposable
		{
			private readonly string _configPath = Path.GetTempFileName();
			private readonly Process _process;

			public Server()
			{
				File.WriteAllText(_configPath, Config);
				// Fixing the write time fixes the value /wbm/id returns, which is the 1767225600
				// the tests expect.
				File.SetLastWriteTimeUtc(_configPath, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
				// Binding to port 0 makes the system choose an unused port, which is released
				// again so WebCmProxy.exe can bind it.
				var listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				var port = ((IPEndPoint) listener.LocalEndpoint).Port;
				listener.Stop();
				_process = Start("WebCmProxy.exe", $"{port} \"{_configPath}\"");
				// Waiting for the startup line means the port is registered and the listener is
				// running before the test sends anything.
				Assert.StartsWith("WebCM Proxy stand-in listening", ReadLine());
			}

			public string ReadLine()
			{
				// Reading on a task lets a silent server fail the test after 60 seconds instead of
				// blocking.
				var line = Task.Run(() => _process.StandardOutput.ReadLine());
				Assert.True(line.Wait(60000), "the server printed nothing");
				return line.Result;
			}

			public void Dispose()
			{
				// The server loops forever, so it has to be killed.
				_process.Kill();
				_process.WaitForExit();
				File.Delete(_configPath);
			}
		}
	}
}
