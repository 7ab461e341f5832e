/*
 * Upload stages; Error is listed first, so an unset Phase reads as Error.
 */
namespace DocumentumConnector.Uploaders
{
	public enum Phase
	{
		Error,
		Prep,
		Downloading,
		Done
	}
}
