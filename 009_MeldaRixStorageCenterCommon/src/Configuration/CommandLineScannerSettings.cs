/*
 * Describes how to run an external scanner and how its exit codes map to outcomes.
 */
using System;
using MeldaRix.StorageCenter.Common.Extensions;

namespace MeldaRix.StorageCenter.Common.Configuration;

public class CommandLineScannerSettings
{
    public string? FileToRun { get; init; }
    public string? CommandLineParameters { get; init; }
    public TimeSpan Timeout { get; init; }
    public string? ReturnCodesForCleanFile { get; init; }
    public string? ReturnCodesForInfectedFile { get; init; }
    public string? ReturnCodesForNotScannedFile { get; init; }

    /// <summary>
    /// ParseCSVStringInt turns "0, 1,x,,2" into [0, 1, 2] and null or blank text into an empty
    /// array.
    /// </summary>
    public int[] GetReturnCodesForCleanFile() => ReturnCodesForCleanFile.ParseCSVStringInt();

    public int[] GetReturnCodesForInfectedFile() => ReturnCodesForInfectedFile.ParseCSVStringInt();

    public int[] GetReturnCodesForNotScannedFile() => ReturnCodesForNotScannedFile.ParseCSVStringInt();
}
