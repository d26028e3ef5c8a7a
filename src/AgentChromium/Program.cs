/*
 * Handles one request per process run. It reads a length-prefixed UTF-8 JSON message from standard
 * input, passes it to the shared MessageProcessor, writes the reply to standard output with the
 * same framing, and exits with code 0. Exceptions are swallowed.
 */
using System;
using System.Text;
using AgentRestApi.AgentCommunication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AgentChromium
{
	internal static class Program
	{

		private static readonly MessageProcessor MessageProcessor = new MessageProcessor(new AgentRestAPILink());

		public static void Main(string[] args)
		{
			try
			{
				AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionTrapper;

				JObject data;
				if ((data = Read()) == null)
				{
					return;
				}

				var ret = MessageProcessor.ProcessMessage(data);
				if (ret != null)
				{
					Write(ret);
				}

				Environment.Exit(0);
			}
			catch (Exception)
			{
				// just ignore the exception and stop the program execution
			}
		}

		private static void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e)
		{
			// just ignore the exception and stop the program execution
			try
			{
				Environment.Exit(0);
			}
			catch (Exception)
			{
				// just ignore the exception and stop the program execution
			}
		}

		private static JObject Read()
		{
			var stream = Console.OpenStandardInput();
			var bytes = new byte[4];
			stream.Read(bytes, 0, 4);
			// BitConverter uses the machine's byte order, so on little-endian hardware the bytes
			// 10 00 00 00 give a length of 16.
			int length = BitConverter.ToInt32(bytes, 0);

			var buffer = new byte[length];
			int count = 0, read;
			// A read can return fewer bytes than asked for. The loop stops at the full length or
			// at end of input, and only count bytes are decoded.
			while (count < length && (read = stream.Read(buffer, count, length - count)) > 0)
			{
				count += read;
			}

			return JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(buffer, 0, count));
		}

		private static void Write(JToken data)
		{
			string json = data.ToString(Formatting.None);
			var bytes = Encoding.UTF8.GetBytes(json);
			var stream = Console.OpenStandardOutput();
			// The length is written least-significant byte first, so a 300-byte reply gets the
			// prefix 2C 01 00 00.
			stream.WriteByte((byte) ((bytes.Length >> 0) & 0xFF));
			stream.WriteByte((byte) ((bytes.Length >> 8) & 0xFF));
			stream.WriteByte((byte) ((bytes.Length >> 16) & 0xFF));
			stream.WriteByte((byte) ((bytes.Length >> 24) & 0xFF));
			stream.Write(bytes, 0, bytes.Length);
			stream.Flush();
		}


	}
}
