/*
 * Sends measurement reports to the web server on localhost as GET requests with query parameters.
 * WriteReport blocks its caller while retrying SendReport, which counts only HTTP 200 as success.
 * The port is read from the registry as in Configurator.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using AgentRestApi.Interfaces;
using Microsoft.Win32;

namespace AgentRestApi.Report
{
    internal class ReportWriter : IReportWriter
    {
        private readonly HttpClient _httpClient = new HttpClient();
        private string webServerPort = "";

        public ReportWriter()
        {
            string registryKeyName = ConfigurationManager.AppSettings["RegistryKey"];
            string path = @"Software\Lanleno\" + registryKeyName;
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(path);
            webServerPort = registryKey.GetValue("WebServerPort").ToString();
        }

        /// <summary>
        /// Stops after the first success or after 20 failures. The wait grows 1000, 1500, 2000 ms
        /// and so on, and it also runs once after a success. Twenty failures therefore wait 115
        /// seconds in all before returning, with no error raised.
        /// </summary>
        public void WriteReport(ReportContent reportContent)
        {
            bool success = false;
            int numTries = 0;
            int delay = 1000;

            while (!success && numTries < 20)
            {
                if (SendReport(reportContent).Result)
                    success = true;
                else
                    numTries++;
                Task.Delay(delay).Wait();
                delay += 500;
            }
        }

        private async Task<bool> SendReport(ReportContent reportContent)
        {
            var success = false;

            try
            {
                // UrlEncode leaves dots unchanged, so they are replaced with underscores:
                // "shop.cart" becomes "shop_cart". A null name gives null, which the interpolation
                // renders as empty.
                var encodedFilterName = WebUtility.UrlEncode(reportContent.FilterName)?.Replace(".", "_");
                var encodedTagName = WebUtility.UrlEncode(reportContent.TagName)?.Replace(".", "_");
                var query = $"filtername={encodedFilterName}&tag={encodedTagName}" +
                            $"&timestamp={reportContent.TimeStamp}" +
                            $"&responsetime={reportContent.ServerResponseTime}" +
                            $"&browser={WebUtility.UrlEncode(reportContent.Browser)}";
                var measureUri = new Uri("http://localhost:" + webServerPort + "/wbm/measure?" + query);
                var httpResponse = await _httpClient.GetAsync(measureUri);
                // Any other status, or an exception, counts as a failure.
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                    success = true;
            }
            catch (Exception)
            {
            }

            return success;
        }
    }
}
