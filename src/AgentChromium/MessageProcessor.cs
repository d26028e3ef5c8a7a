/*
 * Dispatches one decoded request on its "command" string, calling the communication link to read
 * configuration or write report data. Each branch sets at most the reply's "data" property, so a
 * reply can be an empty object.
 */
using Newtonsoft.Json.Linq;
using AgentRestApi.AgentCommunication;


namespace AgentChromium
{
	public class MessageProcessor
	{
		private readonly IAgentCommunicationLink _agentLink;

		public MessageProcessor(IAgentCommunicationLink agentLink)
		{
			_agentLink = agentLink;
		}



		public JObject ProcessMessage(JObject data)
		{
			string command = data["command"].Value<string>();
			var ret = new JObject();
			switch (command)
			{
				case "getConfig":
				{
					var configData = data["data"];
					if (configData != null && configData["configId"] != null)
					{
						var config = _agentLink.ReadConfig(data["data"]["configId"].Value<int>());
						// A null configuration leaves "data" unset, so the caller gets an empty
						// object.
						if (config != null)
						{
							ret["data"] = config;
						}
					}
					else
					{
						// With no configId given, 0 is passed as the previous configuration id.
						ret["data"] = _agentLink.ReadConfig(0);
					}
					break;
				}

				case "sendData":
				{
					var reportData = data["data"];
					if (reportData["filterName"] != null)
					{
						_agentLink.WriteReportData(reportData);
					}
					break;
				}

				case "exit":
					ret["data"] = "exit";
					break;

				default:
					ret["data"] = "that is not a command";
					break;
			}

			return ret;
		}
	}
}
