/*
 * Splits program arguments into a command and a map of known parameters: the first argument is the
 * command, and later ones are matched case-insensitively against the given definitions, with
 * unknown ones skipped and map keys taken from each definition's own name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ManicTime.Client.Win.Migrator.CommandLineParsing
{
    /// <summary>
    /// Command line parser.
    /// </summary>
    public class CommandLineParser
    {
        public static CommandLineParserResult Parse(string[] args, params CommandLineParameter[] commandLineParameters)
        {
            // With no arguments there is no command, so callers get null rather than an empty
            // result.
            if (args.Length < 1)
            {
                return null;
            }

            string command = null;
            var parameters = new Dictionary<string, string>();
            for (var i = 0; i < args.Length; i++)
            {
                if (i == 0)
                {
                    command = args[0];
                    continue;
                }

                var parameter = commandLineParameters.FirstOrDefault(p => p.Name.Equals(args[i], StringComparison.OrdinalIgnoreCase));
                if (parameter == null)
                {
                    continue;
                }

                string value = null;
                if (parameter.HasValue)
                {
                    // A value parameter consumes the next argument; if it is the last argument,
                    // value stays null and the parameter is dropped.
                    i++;

                    if (args.Length > i)
                    {
                        value = args[i];
                    }
                }
                else
                {
                    value = string.Empty;
                }

                if (value == null)
                {
                    continue;
                }

                // Only the first occurrence counts: for "migrate -dataDir a -DATADIR b" the map
                // holds only -dataDir = a.
                if (parameters.ContainsKey(parameter.Name))
                {
                    continue;
                }

                parameters.Add(parameter.Name, value);
            }

            return new CommandLineParserResult(command, parameters);
        }
    }
}
