namespace MeldaRix.Libraries.StorageCenter
{
    /// <summary>
    /// Receives progress of a long copy or reconstruction.
    /// </summary>
    public interface IStatusUpdater
    {
        /// <summary>
        /// Both amounts share one unit; progress is amountComplete divided by amountTotal.
        /// </summary>
        void Update(long amountComplete, long amountTotal);
    }
}
