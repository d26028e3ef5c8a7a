/*
 * Contract for reading configuration as JSON, given the last-seen id.
 */
using Newtonsoft.Json.Linq;

namespace AgentRestApi.Interfaces
{
    internal interface IConfigurator
    {
        JObject ReadConfigAsJson(int prevConfigId);
    }
}
