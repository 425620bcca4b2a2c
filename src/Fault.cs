namespace BRIVAZA
{
    /// <summary>
    /// The Class defines the Fault object
    /// </summary>
    internal class Fault
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Fault"/> class.
        /// </summary>
        public Fault()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Fault"/> class.
        /// </summary>
        /// <param name="origin">The origin.</param>
        /// <param name="returnCode">The return code.</param>
        /// <param name="debugStatusText">The debug status text.</param>
        /// <param name="statusText">The status text.</param>
        /// <param name="debugMessage">The debug message.</param>
        /// <param name="debugStackTrace">The debug stack trace.</param>
        public Fault(string origin = null, string returnCode = null, string debugStatusText = null, string statusText = null, string debugMessage = null, string debugStackTrace = null)
        {
            // Every value is optional, so a Fault may be built with any subset of fields set and
            // the rest left null.
            Origin = origin;
            ReturnCode = returnCode;
            DebugStatusText = debugStatusText;
            StatusText = statusText;
            DebugMessage = debugMessage;
            DebugStackTrace = debugStackTrace;
        }

        /// <summary>
        /// Gets or sets the origin.
        /// </summary>
        /// <value>
        /// The origin.
        /// </value>
        public string Origin { get; set; }

        /// <summary>
        /// Gets or sets the return code.
        /// </summary>
        /// <value>
        /// The return code.
        /// </value>
        public string ReturnCode { get; set; }

        /// <summary>
        /// Gets or sets the debug status text.
        /// </summary>
        /// <value>
        /// The debug status text.
        /// </value>
        public string DebugStatusText { get; set; }

        /// <summary>
        /// Gets or sets the status text.
        /// </summary>
        /// <value>
        /// The status text.
        /// </value>
        public string StatusText { get; set; }

        /// <summary>
        /// Gets or sets the debug message.
        /// </summary>
        /// <value>
        /// The debug message.
        /// </value>
        public string DebugMessage { get; set; }

        /// <summary>
        /// Gets or sets the debug stack trace.
        /// </summary>
        /// <value>
        /// The debug stack trace.
        /// </value>
        public string DebugStackTrace { get; set; }
    }
}
