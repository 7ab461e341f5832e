/*
 * Event data for zip progress; BytesRemaining is TotalFileBytes minus BytesZipped.
 */
using System;
namespace MeldaRix.StorageCenter.BusinessLogic.Models.Download;

public class ZipProgressArgs : EventArgs
{
    public long BytesZipped { get; set; }
    public long TotalFileBytes { get; set; }

    public long BytesRemaining => TotalFileBytes - BytesZipped;
}
