namespace CICOHostLibrary.CicoCache
{
    /// <summary>
    /// Lock records store these as their position numbers, so new members go only at the end.
    /// </summary>
    public enum CicoItemStatus
    {
        Locked,
        TemporarilyUnlocked,
        Unlocked
    }
}
