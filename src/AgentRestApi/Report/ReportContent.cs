/*
 * Immutable values for one measurement that SendReport turns into query parameters: filter and tag
 * names, server response time, timestamp and browser.
 */
namespace AgentRestApi.Report
{
    public class ReportContent
    {
        public ReportContent(string filterName, ulong serverResponseTime, string tagName, ulong timeStamp,
            string browser)
        {
            FilterName = filterName;
            ServerResponseTime = serverResponseTime;
            TagName = tagName;
            TimeStamp = timeStamp;
            Browser = browser;
        }

        public string FilterName { get; }
        public ulong ServerResponseTime { get; }
        public string TagName { get; }
        public ulong TimeStamp { get; }
        public string Browser { get; }
    }
}
