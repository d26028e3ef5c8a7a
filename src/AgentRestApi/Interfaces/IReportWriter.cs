/*
 * Contract for sending one ReportContent measurement, with no result returned.
 */
using AgentRestApi.Report;

namespace AgentRestApi.Interfaces
{
    internal interface IReportWriter
    {
        void WriteReport(ReportContent reportContent);
    }
}
