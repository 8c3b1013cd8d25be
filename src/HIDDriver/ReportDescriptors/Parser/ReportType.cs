namespace BelsaLio.HIDDriver.ReportDescriptors.Parser
{
	/// <summary>
	/// Defines the different types of
	/// reports (Section 6.2.2.4).
	/// </summary>
	public enum ReportType
	{
		/// <summary>
		/// These are ordinal only. They are not wire values.
		/// </summary>
		Input,
		Output,
		Feature
	}
}
