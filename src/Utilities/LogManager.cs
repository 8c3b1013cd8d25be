namespace BelsaLio.Utilities
{
	using System;
	using System.IO;

	/// <summary>
	/// Writes the application log. Lines may come from several threads at once.
	/// </summary>
	public class LogManager
	{
		/// <summary>
		/// Full path of the application log file
		/// </summary>
		private string applicationLogFile_;

		/// <summary>
		/// Guards writes to the log file
		/// </summary>
		private readonly object lock_ = new object();

		/// <summary>
		/// Creates the log folder and names the application log file in it.
		/// </summary>
		/// <param name="folder">The log folder</param>
		public void initialize(string folder)
		{
			Directory.CreateDirectory(folder);
			applicationLogFile_ = Path.Combine(folder, string.Format("ApplicationLog_{0:yyyyMMdd_HHmmss}.txt", DateTime.Now));
		}

		/// <summary>
		/// Appends a line, with a time stamp, to the application log
		/// </summary>
		/// <param name="line">The line</param>
		public void writeApplicationLogLine(string line)
		{
			lock (lock_)
			{
				File.AppendAllText(applicationLogFile_, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, line, Environment.NewLine));
			}
		}
	}
}
