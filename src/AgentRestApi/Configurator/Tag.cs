/*
 * Names one tag of a filter and collects the regular-expression strings the parser reads for it.
 */
using System.Collections.Generic;

namespace AgentRestApi.Configurator
{
    public class Tag
    {
        public Tag(List<string> regExp)
        {
            RegExp = regExp;
        }

        public string TagName { get; set; }
        public List<string> RegExp { get; }

        public void AddRegExp(string regExp)
        {
            RegExp.Add(regExp);
        }
    }
}
