/*
 * Lists the three outcomes a scan can report.
 */
namespace Elnolin.DeviceOperations
{
	public enum ScanResult
	{
		Failed,
		Aborted,
		Succeeded
	}
}
