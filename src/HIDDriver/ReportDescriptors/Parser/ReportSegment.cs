namespace BelsaLio.HIDDriver.ReportDescriptors.Parser
{
	/// <summary>
	/// A segment of a report, handed to ReportScanCallback.
	/// </summary>
	public class ReportSegment
	{
	}
}
