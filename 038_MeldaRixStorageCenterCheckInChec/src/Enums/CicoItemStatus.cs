namespace MeldaRix.StorageCenter.CheckInCheckOutService.Enums
{
    /// <summary>
    /// Do not assign values to the CicoItemStatus as the underlying .NET code will cast the values to the Enum
    /// causing conversions if the underlying int values don't match with the values defined in the Enum.  I.e.
    /// opening and saving the lockinfo files on an older version of the code would result in the values
    /// being saved as 1, and 2 instead of the original 0, and 1, because these are the current values
    /// being defined by the Enum.
    ///
    /// It is safe to add more types to this enum, but it is dangerous to set the values.  The default Enum
    /// values are zero-index which works for us.
    /// </summary>
    public enum CicoItemStatus
    {
        /// <summary>
        /// Lock records store these as their position numbers; Locked is 0 and TemporarilyUnlocked
        /// is 1, so new members go only at the end.
        /// </summary>
        Locked,
        TemporarilyUnlocked,
        Unlocked
    }
}
