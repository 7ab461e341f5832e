/*
 * Resolves the product's folder layout from one changeable root, which defaults to
 * MeldaRix\StorageCenter under the machine-wide common application data folder.
 */
using System;
using System.IO;

namespace MeldaRix.StorageCenter.Common.Infrastructure;

public static class CommonAppFolders
{
    private static string _root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "MeldaRix",
        "StorageCenter");

    private static string Root => _root;

    /// <summary>
    /// Each folder property recombines from the current root on every read, so later reads follow
    /// the new path; values already captured elsewhere keep the old one.
    /// </summary>
    public static void SetRoot(string path)
    {
        _root = path;
    }

    public static string LogsFolder => Path.Combine(Root, "logs");

    public static string ConfigsFolder => Path.Combine(Root, "configs");

    public static string ConfigsPreviousVersionFolder => Path.Combine(ConfigsFolder, "previousVersion");

    public static string ConfigsBackupFolder => Path.Combine(Root, "backups");

    public static string TempFolder => Path.Combine(Root, "temp");

    public static string StatsFolder => Path.Combine(Root, "stats");
}
