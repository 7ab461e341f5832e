using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Security.Cryptography;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using IResumableUpload = MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels.IResumableUpload;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

public class UploadLogic
{
    /// <summary>
    /// Gives "fi" plus an 8-digit number from 10000000 to 99999998, since GetInt32's upper bound is
    /// exclusive. The name carries nothing of the client's file name.
    /// </summary>
    public static void SetFileNameAndStreamProperties(ResumableUploadBase upload)
    {
        // generate obfuscated random file name for stream encrypted upload
        upload.NewFileName = "fi" + RandomNumberGenerator.GetInt32(10000000, 99999999);
    }

    /// <summary>
    ///     Loads the UploadParams from the passed form fields.
    /// </summary>
    /// <param name="data"></param>
    public static Connector.Web.Shared.Uploaders.UploadParams GetUploadParams(NameValueCollection data)
    {
        var p = new Connector.Web.Shared.Uploaders.UploadParams();
        var uploadId = data["uploadid"];
        // A missing id gets 32 hex digits without the "rsu-" prefix.
        if (string.IsNullOrEmpty(uploadId))
            uploadId = Guid.NewGuid().ToString("n");

        p.UploadId = uploadId;
        p.ParentId = data["parentid"] ?? string.Empty;

        // Accepts only the exact strings "true" and "1", with case mattering. IsOverwrite, by
        // contrast, trims the value and ignores case.
        p.ZeroByte = data["zerobyte"] != null && (data["zerobyte"] == "true" || data["zerobyte"] == "1");
        p.Raw = data["raw"] != null && (data["raw"] == "true" || data["raw"] == "1");

        p.FileName = data["filename"] ?? string.Empty;
        p.Overwrite = IsOverwrite(data["overwrite"]);

        p.OutputFormat = data["fmt"] ?? string.Empty;

        return p;
    }

    /// <summary>
    ///     Goes through all the folders and sub folders and collects the file objects so that they can be uploaded
    /// </summary>
    public static int RecursiveIteratePath(string localPath, Hashtable files)
    {
        var c = 0;
        // Add all the sub directories
        foreach (var directory in Directory.GetDirectories(localPath))
        {
            // Subdirectories are walked first, so their files are added before this directory's.
            // Keys are full paths and values are sanitized names. The returned count covers files
            // only.
            c += RecursiveIteratePath(directory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                files);
        }


        // Add all the files in the current directory
        foreach (var file in Directory.GetFiles(localPath))
        {
            var fileName = global::MeldaRix.Libraries.StorageCenter.Utils.SanitizeFilename(Path.GetFileName(file));
            files.Add(file, fileName);
            c++;
        }

        return c;
    }

    /// <summary>
    ///     Counts the folders and files below the given path.
    /// </summary>
    /// <param name="localPath"></param>
    /// <returns></returns>
    public static int RecursiveClearAttributes(string localPath)
    {
        // Counts each subdirectory plus every file beneath it. For example, a root holding one
        // file and one subdirectory with two files gives 4.
        var c = 0;
        // Add all the sub directories
        foreach (var directory in Directory.GetDirectories(localPath))
            c += RecursiveClearAttributes(directory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar) +
                 1;

        // Add all the files in the current directory
        var allFiles = Directory.GetFiles(localPath);
        c += allFiles.Length;
        return c;
    }

    private static bool IsOverwrite(string overwrite)
    {
        // Null or empty means no overwrite.
        if (!string.IsNullOrEmpty(overwrite))
        {
            overwrite = overwrite.Trim();
            if (overwrite.ToLower().Equals("true") || overwrite.Equals("1"))
                return true;
        }

        return false;
    }
}
