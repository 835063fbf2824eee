/*
 * Turns multi-line text of name=value pairs into a dictionary, where a line without an equals sign
 * continues the previous value and \= stands for a literal equals sign.
 */
using System.Collections.Generic;
using System.Linq;
namespace Dynamics365Extension
{
    public class MultilineParameters
    {
        /// <summary>
        /// provide flexibility to use multiple lines per query.
        /// </summary>
        /// <param name="processedParams">List of all params in the query.</param>
        public static Dictionary<string, string> ExtractParameters(string processedParams)
        {
            var parameters = new Dictionary<string, string>();
            // Escaped equals signs are swapped for a placeholder before any split, so they never
            // count as the separator, and the placeholder is turned back into "=" inside each
            // value.
            processedParams = processedParams.Replace("\\=", "[[equals]]");

            if (!string.IsNullOrWhiteSpace(processedParams))
            {
                var paramsList = processedParams.Split('\n');

                var paramName = "";

                for (int i = 0; i < paramsList.Length; i++)
                {
                    if (paramsList[i].Contains('='))
                    {
                        // The name ends at the first '=', so for "a = b=c" the name is "a" and the
                        // value is "b=c".
                        var nextParamName = paramsList[i].Substring(0, paramsList[i].IndexOf('=')).Trim();
                        var paramValue = paramsList[i].Substring(paramsList[i].IndexOf('=') + 1, paramsList[i].Length - paramsList[i].IndexOf('=') - 1)
                                    .TrimStart(' ').TrimEnd('\r').Replace("[[equals]]", "=");
                        paramValue = paramValue.Replace("<text>", "").Replace("</text>", "");
                        // Add throws if the same name appears on two lines.
                        parameters.Add(nextParamName, paramValue);
                        paramName = nextParamName;
                    }
                    else if (!string.IsNullOrWhiteSpace(paramName))
                    {
                        // Lines that come before the first name are dropped; for "a=x\ny" the
                        // result maps "a" to "x\ny".
                        parameters[paramName] += "\n" + paramsList[i].TrimStart(' ').TrimEnd('\r').Replace("[[equals]]", "=").Replace("<text>", "").Replace("</text>", "");
                    }
                }
            }

            return parameters;
        }
    }
}
