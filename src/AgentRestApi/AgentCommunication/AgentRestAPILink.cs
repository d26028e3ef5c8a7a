using AgentRestApi.Report;
using System;
using Newtonsoft.Json.Linq;

namespace AgentRestApi.AgentCommunication
{
	class AgentRestAPILink : IAgentCommunicationLink
	{
		private AgentRestApiFacade _agentRestApi = new AgentRestApiFacade();

		public JObject ReadConfig(int prevConfigId)
		{
			return _agentRestApi.ReadConfigAsJson(prevConfigId);
		}

		public void WriteReportData(JToken reportData)
		{
			// we don't use nanoseconds, because we need timestamps for the same request to be equal
			var ticks = (UInt64) (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;

			// reports are grouped by period (60 seconds)
			// so we align on current period here
			if (ticks % 60 != 0)
			{
				ticks -= ticks % 60;
			}

			var reportContent = new ReportContent(
				(string)reportData["filterName"],
				(UInt64)reportData["serverResponseTime"],
				(string)reportData["tagName"],
				ticks,
				(string)reportData["browser"]);

			// Blocks until the report is sent or the retries run out.
			_agentRestApi.WriteReport(reportContent);
		}
	}
}
