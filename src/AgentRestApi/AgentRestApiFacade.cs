/*
 * Public entry point that forwards configuration reads and report writes to its own Configurator
 * and ReportWriter instances.
 */
using AgentRestApi.Configurator;
using AgentRestApi.Report;
using Newtonsoft.Json.Linq;
using AgentRestApi.Interfaces;

namespace AgentRestApi
{
    public class AgentRestApiFacade : IConfigurator, IReportWriter
    {
        /// <summary>
        /// Both fields are created along with the facade, so both constructors' registry reads run
        /// when the facade is built.
        /// </summary>
        private readonly IConfigurator _configurator = new Configurator.Configurator();
        private readonly IReportWriter _reportWriter = new ReportWriter();

        public JObject ReadConfigAsJson(int prevConfigId) => _configurator.ReadConfigAsJson(prevConfigId);

        public void WriteReport(ReportContent reportContent) => _reportWriter.WriteReport(reportContent);
    }
}
