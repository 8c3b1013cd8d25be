namespace BelsaLio.HIDDriver.ReportDescriptors.Parser
{
	/// <summary>
	/// Called for each segment while scanning a report buffer.
	/// </summary>
	public delegate void ReportScanCallback(byte[] buffer, int bitOffset, ReportSegment segment);
}
