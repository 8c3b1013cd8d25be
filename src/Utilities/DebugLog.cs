namespace BelsaLio.Utilities
{
	using System.Diagnostics;

	/// <summary>
	/// Debug log helper, centralizes debug logging
	/// so it is easy to configure logging destination
	/// </summary>
	public class DebugLog
	{
		/// <summary>
		/// Log manager instance
		/// </summary>
		private LogManager logMgr_;

		/// <summary>
		/// The debug log instance
		/// </summary>
		private static DebugLog instance_;

		/// <summary>
		/// Installs the log manager
		/// </summary>
		/// <param name="manager">Log manager instance</param>
		public void InstallLogManager(LogManager manager)
		{
			// Passing null uninstalls the manager, and later messages then go only to debug
			// output.
			this.logMgr_ = manager;
		}

		/// <summary>
		/// Logs an application message
		/// </summary>
		/// <param name="message">Message to log</param>
		public void LogApplication(string message)
		{
			// Send message to debug viewer (debug builds only):
			Debug.WriteLine(message);

			// Send message to log manager:
			if (isLogManagerInstalled())
			{
				// The prefix marks the message category, since all categories share the one
				// application log.
				this.logMgr_.writeApplicationLogLine("APP: " + message);
			}
		}

        /// <summary>
        /// Logs data message
        /// </summary>
        /// <param name="message">Message to log</param>
        public void LogData(string message)
        {
            // Send message to debug viewer (debug builds only):
            Debug.WriteLine(message);
        }

        /// <summary>
        /// Logs an exception message
        /// </summary>
        /// <param name="message">Message to log</param>
        public void LogException(string message)
        {
            // Send message to debug viewer (debug builds only):
            Debug.WriteLine(message);

            // Send message to log manager:
            if (isLogManagerInstalled())
            {
                // This goes to the same log as LogApplication and is told apart only by the "EXC:
                // " prefix.
                this.logMgr_.writeApplicationLogLine("EXC: " + message);
            }
        }

        /// <summary>
        /// Logs a terminal message
        /// </summary>
        /// <param name="message">Message to log</param>
        public void LogTerminal(string message)
        {
        }

        /// <summary>
        /// Logs a socket message
        /// </summary>
        /// <param name="message">Message to log</param>
        public void LogSocket(string message)
        {
            // Send message to debug viewer (debug builds only):
            Debug.WriteLine(message);

            // Send message to log manager:
            if (isLogManagerInstalled())
            {
                this.logMgr_.writeApplicationLogLine("SOCK: " + message);
            }
        }

		/// <summary>
		/// Gets if a log manager has been installed
		/// </summary>
		/// <returns>True if installed, false otherwise</returns>
		private bool isLogManagerInstalled()
		{
			// Messages logged before InstallLogManager are not kept for the log manager; they
			// reach debug output only.
			return this.logMgr_ != null;
		}

		/// <summary>
		/// Gets the instance of the debug log
		/// </summary>
		/// <value>The instance of the debug log</value>
		public static DebugLog Instance
		{
			get
			{
				// Created on first use, with no log manager until InstallLogManager is called.
				if (instance_ == null)
				{
					instance_ = new DebugLog();
				}

				return instance_;
			}
		}

		/// <summary>
		/// Prevents a default instance of the <see cref="DebugLog"/> class from being created.
		/// </summary>
		private DebugLog()
		{
			// Null means not installed; isLogManagerInstalled relies on it.
			this.logMgr_ = null;
		}
	}
}
