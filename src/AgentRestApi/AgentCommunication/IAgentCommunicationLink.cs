using Newtonsoft.Json.Linq;

namespace AgentRestApi.AgentCommunication
{
	/// <summary>
	/// Represents the data exchange API with the WebCM Proxy server.
	/// </summary>
	public interface IAgentCommunicationLink
	{
		/// <summary>
		/// Reads the User Request and used Agent Filters configuration
		/// or returns null if the configuration has not been changed.
		/// </summary>
		/// <param name="prevConfigId">Id of configuration, that was read by the client previously</param>
		/// <returns>User Request and used Agent Filters configuration</returns>
		JObject ReadConfig(int prevConfigId);

		/// <summary>
		/// Writes the performance data to the WebCM Proxy Server
		/// </summary>
		/// <param name="reportData">Performance data to write</param>
		void WriteReportData(JToken reportData);
	}
}
