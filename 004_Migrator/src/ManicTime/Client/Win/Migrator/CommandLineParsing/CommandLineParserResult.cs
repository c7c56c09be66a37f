using System.Collections.Generic;

namespace ManicTime.Client.Win.Migrator.CommandLineParsing
{
    /// <summary>
    /// Result of the command line parsing.
    /// </summary>
    public class CommandLineParserResult
    {
        private readonly string _command;

        /// <summary>
        /// Keyed by the parameter's declared Name spelling, not the spelling typed on the command
        /// line.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _parameters;

        /// <summary>
        /// Initializes new instance of the <see cref="CommandLineParserResult"/> class.
        /// </summary>
        /// <param name="command">Program command.</param>
        /// <param name="parameters">Parameters: keys = parameter names, values = parameter values.</param>
        public CommandLineParserResult(string command, IReadOnlyDictionary<string, string> parameters)
        {
            // Command is never null here, because the parser returns no result at all for empty
            // arguments.
            _command = command;
            _parameters = parameters;
        }

        #region Public properties

        /// <summary>
        /// Command that was given at the command line.
        /// </summary>
        public string Command => _command;

        /// <summary>
        /// Dictionary with arguments: keys = parameter names, values = parameter values.
        /// </summary>
        public IReadOnlyDictionary<string, string> Parameters => _parameters;

        #endregion // Public properties
    }
}
