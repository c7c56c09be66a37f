namespace ManicTime.Client.Win.Migrator.CommandLineParsing
{
    /// <summary>
    /// Command line parameter.
    /// </summary>
    public class CommandLineParameter
    {
        /// <summary>
        /// Compared ignoring case against the raw argument, so it must include its leading dash.
        /// </summary>
        private readonly string _name;

        /// <summary>
        /// When true, the parser reads the following argument as this parameter's value; when
        /// false, it is a presence-only flag.
        /// </summary>
        private readonly bool _hasValue;

        /// <summary>
        /// Initializes new instance of the <see cref="CommandLineParameter"/> class.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="hasValue">Indicates whether parameter has value.</param>
        public CommandLineParameter(string name, bool hasValue)
        {
            _name = name;
            _hasValue = hasValue;
        }

        #region Public properties

        /// <summary>
        /// Parameter name.
        /// </summary>
        public string Name => _name;

        /// <summary>
        /// Gets whether parameter has value.
        /// </summary>
        public bool HasValue => _hasValue;

        #endregion // Public properties
    }
}
