/*
 * Fetches the monitoring configuration from a web server on localhost and returns it as JSON.
 * ReadConfigAsJson first asks for the current configuration id. Only when that id differs from the
 * caller's previous one does it download the text and parse it line by line into ConfigFilter and
 * Tag objects inside an ExtensionConfig. The port is read from the registry once per instance, and
 * both HTTP calls are waited on synchronously through Result.
 */
using AgentRestApi.Interfaces;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AgentRestApi.Configurator
{
    internal class Configurator : IConfigurator
    {
        private readonly HttpClient _httpClient = new HttpClient();
        private string webServerPort = "";

        /// <summary>
        /// Reads the WebServerPort value from a subkey under HKEY_LOCAL_MACHINE whose last segment
        /// comes from the RegistryKey app setting.
        /// </summary>
        public Configurator()
        {
            string registryKeyName = ConfigurationManager.AppSettings["RegistryKey"];
            string path = @"Software\Lanleno\" + registryKeyName;
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(path);
            webServerPort = registryKey.GetValue("WebServerPort").ToString();
        }

        /// <summary>
        /// Returns null when the id is unchanged and a serialized ExtensionConfig when it changed.
        /// When the id call fails, ReadConfigId returns an "Error: ..." string and int.Parse
        /// throws; the result is then an otherwise empty object holding an "error" entry with the
        /// exception text.
        /// </summary>
        public JObject ReadConfigAsJson(int prevConfigId)
        {
            JObject configJson = new JObject();
            try
            {
                int curConfigId = int.Parse(ReadConfigId().Result);
                if (curConfigId != prevConfigId)
                {
                    // A failed download yields an empty string, which parses to a config with this
                    // id and no filters.
                    var rawConfig = ReadConfigContent();
                    var detailedConfig = ParseConfigContent(curConfigId, rawConfig.Result);
                    configJson = JObject.FromObject(detailedConfig);
                }
                else
                {
                    configJson = null;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    configJson?.Add("error", ex.ToString());
                }
                catch (Exception)
                {
                }
            }

            return configJson;
        }

        private async Task<string> ReadConfigContent()
        {            
            // Any failure, including a non-success status caught by EnsureSuccessStatusCode, is
            // swallowed and shows up as an empty body.
            var configUri = new Uri("http://localhost:"+webServerPort+"/wbm/config");
            var httpResponseBody = "";
            try
            {
                HttpResponseMessage httpResponse = await _httpClient.GetAsync(configUri);
                httpResponse.EnsureSuccessStatusCode();
                httpResponseBody = await httpResponse.Content.ReadAsStringAsync();
            }
            catch (Exception)
            {
            }

            return httpResponseBody;
        }

        private async Task<string> ReadConfigId()
        {
            var configIdUri = new Uri("http://localhost:"+webServerPort+"/wbm/id");
            var configId = "";
            try
            {
                HttpResponseMessage httpResponse= await _httpClient.GetAsync(configIdUri);
                httpResponse.EnsureSuccessStatusCode();
                configId = await httpResponse.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                // The error text is returned rather than thrown, so the caller's int.Parse of it
                // fails and lands in the caller's catch.
                configId = "Error: " + e.HResult.ToString("X") + " Message: " + e.Message;
            }
            return configId;
        }

        private void WriteFile(string line)
        {
            string[] file = { line };
            File.AppendAllLines(@"C:\Users\Public\pglogs\test.txt", file);
        }

        /// <summary>
        /// Groups consecutive lines whose third dot-separated segment is the same into one
        /// ConfigFilter; for "x.y.shop.Host = server:8080" the filter is "shop" and the host is
        /// "server". Any exception, such as an unparsable number or a tag index out of range, drops
        /// all progress and returns an empty filter list with the given id.
        /// </summary>
        private static ExtensionConfig ParseConfigContent(int configId, string configContent)
        {
            try
            {
                var filterConfigs = new List<ConfigFilter>();
                var lines = configContent.Split('\n');

                for (var i = 0; i < lines.Length; i++)
                {
                    var filterName = Regex.Match(lines[i], @"[^.]*\.[^.]*\.([^.]*)\.").Groups[1].Value;
                    if (filterName == "")
                        continue;
                    filterConfigs.Add(
                        new ConfigFilter(filterName, new List<string>(), new List<Tag>())
                    );
                    var lineIndex = i;
                    // The loop runs one step past the last line and uses an empty name there, so
                    // the final block also ends through the break below.
                    while (lineIndex <= lines.Length)
                    {
                        var lineFilterName = lineIndex < lines.Length
                            ? Regex.Match(lines[lineIndex], @"[^.]*\.[^.]*\.([^.]*)\.").Groups[1].Value
                            : "";
                        if (filterName != lineFilterName)
                        {
                            // The for loop's increment then moves i to the first line of the next
                            // filter.
                            i = lineIndex - 1;
                            break;
                        }

                        // For "x.y.shop.tag2.regexp = ..." the number is 2; a line without TAG and
                        // digits keeps 0.
                        var tagNumberValue = Regex.Match(lines[lineIndex].ToUpper(), @"TAG([0-9]*)").Groups[1].Value;
                        int tagNumber = 0;
                        if (tagNumberValue != "")
                        {
                            tagNumber = int.Parse(tagNumberValue);
                        }

                        if (lines[lineIndex].ToUpper().Contains("HOST"))
                        {
                            var host = Regex.Match(lines[lineIndex], @"= ([^:]*)").Groups[1].Value;
                            filterConfigs[filterConfigs.Count - 1].AddHost(host);
                        }

                        // A tag is appended on an ".ID =" line, or when the tag number is ahead of
                        // the tags created so far. Its name, everything after "= ", is stored at
                        // index tagNumber - 1, so tags are expected to be numbered from 1 in
                        // order.
                        if (lines[lineIndex].ToUpper().Contains(".ID =") || filterConfigs[filterConfigs.Count - 1].Tags.Count < tagNumber)
                        {
                            var tagName = Regex.Match(lines[lineIndex], @"= ([\w\W]*)").Groups[1].Value;
                            filterConfigs[filterConfigs.Count - 1].Tags.Add(new Tag(new List<string>()));
                            filterConfigs[filterConfigs.Count - 1].Tags[tagNumber - 1].TagName = tagName;
                        }

                        if (lines[lineIndex].ToUpper().Contains("REGEXP"))
                        {
                            string regexp = "";
                            if(lines[lineIndex].ToUpper().Contains("URL"))
                            {
                                // The greedy match runs to the last comma, so only the text after
                                // it is kept: "= a,b,^/cart" yields "^/cart".
                                regexp = Regex.Match(lines[lineIndex], @"= [\w\W]*,([\w\W]*)").Groups[1].Value;
                            }
                            else
                            {
                                regexp = Regex.Match(lines[lineIndex], @"= ([\w\W]*)").Groups[1].Value;
                            }
                            filterConfigs[filterConfigs.Count - 1].Tags[tagNumber - 1].RegExp.Add(regexp);
                        }

                        // INITIALTIMEOUT contains TIMEOUT, so it is excluded here and handled by
                        // the next check.
                        if (lines[lineIndex].ToUpper().Contains("TIMEOUT") && !lines[lineIndex].ToUpper().Contains("INITIALTIMEOUT"))
                        {
                            var timeout = int.Parse(Regex.Match(lines[lineIndex], @"= ([\d]*)").Groups[1].Value);
                            filterConfigs[filterConfigs.Count - 1].Timeout = timeout;
                        }

                        if (lines[lineIndex].ToUpper().Contains("INITIALTIMEOUT"))
                        {
                            var initialTimeout = int.Parse(Regex.Match(lines[lineIndex], @"= ([\d]*)").Groups[1].Value);
                            filterConfigs[filterConfigs.Count - 1].InitialTimeout = initialTimeout;
                        }

                        lineIndex++;
                    }
                }

                return new ExtensionConfig(configId, filterConfigs);
            }
            catch (Exception)
            {
                return new ExtensionConfig(configId, new List<ConfigFilter>());
            }
        }
    }
}
