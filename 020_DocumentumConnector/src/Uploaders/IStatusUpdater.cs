/*
 * Receives progress reports as an amount completed out of a total.
 */
namespace DocumentumConnector.Uploaders
{
	public interface IStatusUpdater
	{
		void Update(long amountComplete, long amountTotal);
	}
}
