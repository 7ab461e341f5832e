/*
 * Resolves, checks and changes file-share paths for the connector. Paths travel as encrypted ids.
 * GetEncryptedPath and GetFileId encrypt a path with the key from NSOnPremise and encode it.
 * GetDecryptedFolderPathById reverses that, then expands user placeholders through
 * FillPathPlaceholders, which also rejects local drives. Before an item is opened,
 * CheckIfPathAllowed tests it against the configured black and white lists, and several
 * file-system reads run through the shared AuthService impersonation. FileUtilityWrapper exposes a
 * subset of the static members as instance methods behind IFileUtility.
 */
using MeldaRix.Api.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.Security.Cryptography;
using Microsoft.Extensions.Logging;
using System.DirectoryServices;
using System.Net;
using System.Security.Principal;
using System.Text.RegularExpressions;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Security;
using File = System.IO.File;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

public class FileUtility
{
    /// <summary>
    /// Placeholder tokens that FillPathPlaceholders expands; the is...Path checks below find them
    /// ignoring case.
    /// </summary>
    private const string VAR_USERNAME = "%username%";
    private const string VAR_USERDOMAIN = "%userdomain%";
    private const string VAR_HOMEDRIVE = "%HomeDrive%";
    private const string VAR_TSHOMEDRIVE = "%TSHomeDrive%";

    /// <summary>
    /// Shared by both ThrowExceptionOn...Exists methods; {0} is filled twice with the kind, e.g.
    /// "Cannot create a file when that file already exists."
    /// </summary>
    private const string VAR_ASSETALREADYEXISTS_MSG_FORMAT = "Cannot create a {0} when that {0} already exists.";

    private static readonly Microsoft.Extensions.Logging.ILogger<FileUtility> _logger = new SzcLogger<FileUtility>();
    /// <summary>
    /// One AuthService instance serves every RunImpersonated call in this class.
    /// </summary>
    private static readonly IAuthService _authService = new AuthService();

    protected FileUtility()
    {
    }

    /// <summary>
    /// A path passes only if it has a value, matches no blacklist entry and matches a whitelist
    /// entry. An entry matches when it is "*", equals the path, or is a parent folder of it, after
    /// both sides are normalised the same way.
    /// </summary>
    public static bool CheckIfPathAllowed(string pathToCheck)
    {
        // Both lists come from NetworkShareConnectorOptions as comma-separated text; a missing
        // value gives an empty list, and an empty whitelist denies every path.
        var blackList = ParseCsvList(V6Config.Get<NetworkShareConnectorOptions>().BlackList);
        var whiteList = ParseCsvList(V6Config.Get<NetworkShareConnectorOptions>().WhiteList);

        // The HasValue test runs first, so a path that fails it never reaches the Uri parsing in
        // IsInList.
        var i = pathToCheck.HasValue() && !(IsInList(blackList)) && IsInList(whiteList);
        _logger.LogDebug($"BW Check IsPathAllowed: {i}, Path: {pathToCheck}");

        return i;

        bool IsInList(List<string> list)
        {
            var pathUri = Uri.UnescapeDataString(new Uri(pathToCheck).AbsoluteUri).TrimEnd('/');
            return list.Any(x => x == "*") || list.Select(str => Uri.UnescapeDataString(new Uri(str).AbsoluteUri).TrimEnd('/')).Any(x => pathUri.Equals(x, StringComparison.CurrentCultureIgnoreCase) || pathUri.StartsWith(x + "/", StringComparison.CurrentCultureIgnoreCase));
        }
    }

    /// <summary>
    /// Entry point for resolving a raw path to a DirectoryInfo or FileInfo. An empty path, and any
    /// failure other than an ODataException, are reported as 404 with the exception message.
    /// </summary>
    public static FileSystemInfo Get(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            _logger.LogError("Missing 'id' or 'path' parameter.");
            throw new ODataException(HttpStatusCode.NotFound, "File path could not be resolved.");
        }

        try
        {
            return GetItem(path);
        }
        catch (ODataException)
        {
            // OData errors, such as the 403 from GetItem or the 404 from IsFolder, keep their own
            // status.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred");
            throw new ODataException(HttpStatusCode.NotFound, ex.Message);
        }
        finally
        {
            _logger.LogDebug("Get Exit.");
        }
    }

    /// <summary>
    /// Builds the ids the client sees for a path after the allow-list check. StreamID is always the
    /// encoded, encrypted path. Id equals it for folders, but for files it also covers the last
    /// write time.
    /// </summary>
    public static Item GetEncryptedPath(string path)
    {
        Item item = new Item();
        if (!CheckIfPathAllowed(path))
        {
            throw new ODataException(HttpStatusCode.Forbidden, "Path not allowed.");
        }

        var encryptionKey = NSOnPremise.GetEncryptionKey();
        var hashedId = ConnectorUtils.EncodeId(EncryptionService.Instance.EncryptToBase64(path, encryptionKey));
        if (IsFolder(path))
        {
            item.Id = hashedId;
        }
        else
        {
            // The time is appended directly to the path before encryption, so a file's Id changes
            // whenever the file is rewritten while its StreamID stays the same.
            var ticks = File.GetLastWriteTimeUtc(path).ToString();
            item.Id = ConnectorUtils.EncodeId(EncryptionService.Instance.EncryptToBase64(path + ticks, encryptionKey));
        }

        item.StreamID = hashedId;
        return item;
    }

    /// <summary>
    /// Undoes the id encoding in reverse order: decode, then decrypt with the cached key, then
    /// expand placeholders. An id from GetFileId decrypts to "path?time", and the '?' cut in
    /// FillPathPlaceholders drops the time.
    /// </summary>
    public static string GetDecryptedFolderPathById(string id)
    {
        string decodedPath = ConnectorUtils.DecodeId(id);
        string encryptionKey = NSOnPremise.GetEncryptionKey();
        return FillPathPlaceholders(EncryptionService.Instance.DecryptFromBase64(decodedPath, encryptionKey));
    }

    /// <summary>
    /// Expands the %username%, %userdomain%, %HomeDrive% and %TSHomeDrive% tokens in turn, then
    /// strips any '?' suffix, then refuses local paths. Each token that is present but cannot be
    /// resolved raises 404, and so does a local result. Null or empty input is returned unchanged.
    /// </summary>
    public static string FillPathPlaceholders(string decryptedPath)
    {
        if (string.IsNullOrEmpty(decryptedPath)) return decryptedPath;

        // Determine current user and domain name
        string domainName = null;
        string userName = null;
        if (isVariablePath(decryptedPath))
        {
            // The identity is read only when some token is present, inside RunImpersonated. A name
            // without a backslash yields a domain but no user, so %username% and both home-drive
            // tokens then fail.
            var identityName = _authService.RunImpersonated(() => WindowsIdentity.GetCurrent().Name);
            if (identityName != null)
            {
                var parts = identityName.Split('\\');
                if (parts.Length > 0) domainName = parts[0];
                if (parts.Length > 1) userName = parts[1];
            }
        }

        //Replace %username%
        if (isUserNamePath(decryptedPath))
        {
            if (string.IsNullOrEmpty(userName))
                throw new ODataException(HttpStatusCode.NotFound, VAR_USERNAME + " variable in path could not be resolved.");

            // The token contains no regex metacharacters, so the pattern matches it literally,
            // ignoring case, and replaces every occurrence.
            decryptedPath = Regex.Replace(decryptedPath, VAR_USERNAME, userName, RegexOptions.IgnoreCase);
        }


        //Replace %userdomain%
        if (isUserDomainPath(decryptedPath))
        {
            if (string.IsNullOrEmpty(domainName))
                throw new ODataException(HttpStatusCode.NotFound, VAR_USERDOMAIN + " variable in path could not be resolved.");

            decryptedPath = Regex.Replace(decryptedPath, VAR_USERDOMAIN, domainName, RegexOptions.IgnoreCase);

        }


        //Replace %HomeDrive%
        if (isHomeDrivePath(decryptedPath))
        {
            string value = null;

            // Both name parts are needed. With configured domain controllers, the HomeDirectory
            // property is fetched through them; otherwise it is read from the WinNT directory
            // entry for domain and user.
            if (!string.IsNullOrEmpty(domainName) && !string.IsNullOrEmpty(userName))
            {
                var propertyName = "HomeDirectory";
                var domainControllers = MeldaRix.Libraries.StorageCenter.Configuration.DomainControllers;

                if (domainControllers.Count() > 0)
                {
                    value = MeldaRix.Libraries.StorageCenter.OnPremise.GetUserPropertyFromDomainController(domainControllers, userName, propertyName);
                }
                else
                {
                    var propertyValueCol = new DirectoryEntry($"WinNT://{domainName}/{userName}").Properties[propertyName];
                    if (propertyValueCol != null && propertyValueCol.Value != null)
                    {
                        value = propertyValueCol.Value.ToString();
                    }
                }
            }

            // An unset or empty property gives the same 404 as a missing identity.
            if (string.IsNullOrEmpty(value))
                throw new ODataException(HttpStatusCode.NotFound, VAR_HOMEDRIVE + " variable in path could not be resolved.");

            decryptedPath = Regex.Replace(decryptedPath, VAR_HOMEDRIVE, value, RegexOptions.IgnoreCase);

        }


        //Replace %TSHomeDrive%
        if (isTSHomeDrivePath(decryptedPath))
        {
            string tsvalue = null;

            if (!string.IsNullOrEmpty(domainName) && !string.IsNullOrEmpty(userName))
            {

                string userParams = null;
                var propertyName = "Parameters";
                var domainControllers = MeldaRix.Libraries.StorageCenter.Configuration.DomainControllers;

                if (domainControllers.Count() > 0)
                {
                    userParams = MeldaRix.Libraries.StorageCenter.OnPremise.GetUserPropertyFromDomainController(domainControllers, userName, propertyName);
                }
                else
                {
                    var propertyValueCol = new DirectoryEntry($"WinNT://{domainName}/{userName}").Properties[propertyName];
                    if (propertyValueCol != null && propertyValueCol.Value != null)
                    {
                        userParams = propertyValueCol.Value.ToString();
                    }
                }

                // CtxWFHomeDir is extracted from the Parameters text by GetUserParamsValue; a
                // parse exception is logged here and then surfaces as the 404 below.
                if (userParams != null)
                {
                    try
                    {
                        tsvalue = GetUserParamsValue(userParams, "CtxWFHomeDir");
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "An error occurred");
                    }
                }
            }

            if (string.IsNullOrEmpty(tsvalue))
                throw new ODataException(HttpStatusCode.NotFound, VAR_TSHOMEDRIVE + " variable in path could not be resolved.");

            decryptedPath = Regex.Replace(decryptedPath, VAR_TSHOMEDRIVE, tsvalue, RegexOptions.IgnoreCase);

        }


        //Make sure we don't append '\user\desktop' (e.g: mystorage=\\unc\user)
        var pathQIdx = decryptedPath.IndexOf('?');
        // Only a '?' after the first character cuts the path, so "\\srv\share\f.txt?123" becomes
        // "\\srv\share\f.txt".
        if (pathQIdx > 0)
        {
            decryptedPath = decryptedPath.Substring(0, pathQIdx);
        }

        //Make sure the path is not a local path
        if (IsLocalPath(decryptedPath))
        {
            throw new ODataException(HttpStatusCode.NotFound, "Invalid Path: " + decryptedPath);
        }

        return decryptedPath;
    }

    /// <summary>
    /// True only for an absolute, non-UNC path whose drive is not a network drive. For example,
    /// "C:\data" on a fixed disk is local, while a UNC path or a mapped network drive is not. Empty
    /// input gives false.
    /// </summary>
    public static bool IsLocalPath(string path)
    {
        bool retVal = false;

        if (!string.IsNullOrEmpty(path))
        {
            // The Uri constructor throws on a relative path, so callers must pass absolute paths.
            Uri uri = new Uri(path);

            //Not referencing UNC so make sure drive is not local
            if (!uri.IsUnc)
            {
                var root = Path.GetPathRoot(path);
                if (!string.IsNullOrEmpty(root))
                {
                    DriveInfo info = new DriveInfo(root);
                    retVal = info.DriveType != DriveType.Network;
                }
            }
        }

        return retVal;
    }

    /// <summary>
    /// Pulls a named value out of user-parameters text. It finds the name's character index,
    /// re-encodes the whole text as UTF-16 bytes, and reads the value as hex-digit pairs that start
    /// right after the name. Returns null when the name is absent.
    /// </summary>
    public static string GetUserParamsValue(string userParametersText, string propertyName, bool isInteger = false)
    {
        int startIndex = userParametersText.IndexOf(propertyName);

        if (startIndex < 0)
        {
            return null;
        }

        byte[] userByteArray = System.Text.Encoding.Unicode.GetBytes(userParametersText);

        // Byte offsets are twice the character index because each UTF-16 character is two bytes.
        int hexStringStartIndex = (startIndex + propertyName.Length) * 2;

        // The value length is taken from the low byte of the character two places before the name.
        // A name found at index 0 or 1 makes this index negative and throws.
        ushort expectedHexLen = Convert.ToUInt16(userByteArray[(startIndex * 2) - 4]);

        List<byte> tempList = new();

        // integer!
        if (isInteger)
        {
            // Integer mode reads up to expectedHexLen bytes, two per step, parses each pair as a
            // decimal number, and reads the first four resulting bytes as a little-endian UInt32.
            for (int j = hexStringStartIndex; j <= Convert.ToInt32(hexStringStartIndex + (expectedHexLen - 1)); j = j + 2)
            {
                string hexstr = "" + (char)userByteArray[j] + (char)userByteArray[j + 1];
                tempList.Add(Convert.ToByte(int.Parse(hexstr)));
            }

            return BitConverter.ToUInt32(tempList.ToArray(), 0).ToString();
        }
        else // regular
        {
            // Text mode reads each character's two bytes as two hex digits making one byte. For
            // example, a character whose bytes are '4' and '1' yields 0x41, 'A'. With length 6 the
            // loop runs for offsets h and h+2, giving two bytes of ASCII.
            for (int j = hexStringStartIndex; j <= Convert.ToInt32(hexStringStartIndex + (expectedHexLen - 3)); j = j + 2)
            {
                int num = Convert.ToInt32("" + (char)userByteArray[j] + (char)userByteArray[j + 1], 16);

                tempList.Add(Convert.ToByte(num));
            }

            return System.Text.Encoding.ASCII.GetString(tempList.ToArray());
        }
    }

    /// <summary>
    /// Shared by Get and GetSearchResults. It applies the allow list first (403 when refused), then
    /// builds the info object under impersonation. IsFolder decides the type and raises 404 if the
    /// path's attributes cannot be read.
    /// </summary>
    private static FileSystemInfo GetItem(string path)
    {
        _logger.LogDebug("GetItem Enter.");

        if (!CheckIfPathAllowed(path))
        {
            throw new ODataException(HttpStatusCode.Forbidden, "Path not allowed.");
        }

        // Normal path
        if (IsFolder(path))
        {
            return _authService.RunImpersonated(() => new DirectoryInfo(path));
        }

        return _authService.RunImpersonated(() => new FileInfo(path));
    }

    /// <summary>
    /// Unlike GetEncryptedPath, it joins path and UTC write time with '?' before encryption, which
    /// lets FillPathPlaceholders strip the time again on decryption.
    /// </summary>
    public static string GetFileId(string fileSystemPath)
    {
        var writeTime = _authService.RunImpersonated(() => new FileInfo(fileSystemPath).LastWriteTimeUtc, null);

        string encryptionKey = NSOnPremise.GetEncryptionKey();

        return ConnectorUtils.EncodeId(EncryptionService.Instance.EncryptToBase64(fileSystemPath + "?" + writeTime.ToString(), encryptionKey));
    }

    /// <summary>
    /// Resolves a name inside an encrypted parent folder to a full path, e.g. folder
    /// "\\srv\share\a" and name "b.txt" give "\\srv\share\a\b.txt". A name such as "..\b.txt"
    /// resolves outside the folder, and AssertPathWithinRoot throws. The check is skipped only when
    /// the folder path is empty.
    /// </summary>
    public static string GetDecryptedFileId(string encryptedParentId, string fileName)
    {
        string decryptedFolderPath = GetDecryptedFolderPathById(encryptedParentId).TrimEnd(System.IO.Path.DirectorySeparatorChar);
        string filePath = $"{decryptedFolderPath}{Path.DirectorySeparatorChar}{fileName}";
        if (!string.IsNullOrEmpty(decryptedFolderPath))
        {
            AssertPathWithinRoot(decryptedFolderPath, filePath);
        }
        return filePath;
    }

    /// <summary>
    /// Reads attributes under impersonation; any failure, including a path that doesn't exist,
    /// becomes 404 instead of false.
    /// </summary>
    public static bool IsFolder(string path)
    {
        try
        {
            return _authService.RunImpersonated(() => (File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check folder");
            throw new ODataException(HttpStatusCode.NotFound, ex.Message);
        }
    }

    /// <summary>
    /// True if any of the four tokens appears; null or empty is false, and the single-token checks
    /// below require a non-null path.
    /// </summary>
    public static bool isVariablePath(string path)
    {
        return !string.IsNullOrEmpty(path) && (isUserNamePath(path) || isUserDomainPath(path) || isHomeDrivePath(path) || isTSHomeDrivePath(path));
    }

    public static bool isUserNamePath(string path)
    {
        return path.IndexOf(VAR_USERNAME, StringComparison.OrdinalIgnoreCase) > -1;
    }

    public static bool isUserDomainPath(string path)
    {
        return path.IndexOf(VAR_USERDOMAIN, StringComparison.OrdinalIgnoreCase) > -1;
    }

    public static bool isHomeDrivePath(string path)
    {
        return path.IndexOf(VAR_HOMEDRIVE, StringComparison.OrdinalIgnoreCase) > -1;
    }

    public static bool isTSHomeDrivePath(string path)
    {
        return path.IndexOf(VAR_TSHOMEDRIVE, StringComparison.OrdinalIgnoreCase) > -1;
    }

    /// <summary>
    /// Recursively copies a file or directory into an existing target and returns the new directory
    /// or copied file. A directory source gets a subdirectory of its own name under the target. If
    /// the target is a file, that file is replaced by a same-named directory when overwrite is set;
    /// otherwise the copy fails with 409.
    /// </summary>
    public static FileSystemInfo Copy(FileSystemInfo source, FileSystemInfo target, bool overwrite = false)
    {
        if (!target.Exists)
        {
            throw new ODataException(HttpStatusCode.NotFound, "Target folder not found");
        }

        if ((source.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
        {
            DirectoryInfo targetDirInfo = null;
            if ((target.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
            {
                // if target is file create child directory in the file folder (include the file into the new folder)
                targetDirInfo = ((FileInfo)target).Directory;
                if (overwrite)
                {
                    string name = target.Name;
                    // The file is deleted before the directory is created, because a directory
                    // cannot share a path with an existing file.
                    target.Delete();

                    target = targetDirInfo.CreateSubdirectory(name);

                }
                else
                {
                    throw new ODataException(HttpStatusCode.Conflict, string.Format("Cannot create directory: a file named {0} already exists", target.Name));
                }
            }
            else
            {
                // if target is directory than simply create a new child directory in it
                targetDirInfo = (DirectoryInfo)target;
            }

            DirectoryInfo subDirInfo = targetDirInfo.CreateSubdirectory(source.Name);

            IEnumerable<FileSystemInfo> enumerateFileSystemInfos = ((DirectoryInfo)source).EnumerateFileSystemInfos();
            foreach (FileSystemInfo systemInfo in enumerateFileSystemInfos)
            {
                // Children are copied with the default overwrite of false, so only the top-level
                // call can replace an existing file.
                Copy(systemInfo, subDirInfo);
            }

            return subDirInfo;
        }
        else
        {
            // The destination is built with a literal backslash plus the source name; overwrite
            // decides whether an existing file there is replaced.
            string destinationPath = target.FullName + "\\" + source.Name;
            return ((FileInfo)source).CopyTo(destinationPath, overwrite);
        }
    }

    /// <summary>
    /// Computes the child's id the same way GetEncryptedPath builds a folder id. When the parent id
    /// is known and the child is not, the child is mapped to the parent's entry. The same container
    /// is changed in place and returned.
    /// </summary>
    public static KnownRootsContainer SetCookiesForV1Call(string parentid, FileSystemInfo fsi, KnownRootsContainer knownRoots)
    {
        var encryptionKey = NSOnPremise.GetEncryptionKey();

        var id = ConnectorUtils.EncodeId(EncryptionService.Instance.EncryptToBase64(GetFullNameWithImpersonation(fsi), encryptionKey));

        if (!string.IsNullOrEmpty(id) && knownRoots.ContainsKey(parentid) && !knownRoots.ContainsKey(id))
        {
            var rr = knownRoots[parentid];
            knownRoots.Add(id, rr);
        }

        return knownRoots;
    }

    /// <summary>
    /// Checks characters only, against the platform's invalid file-name set.
    /// </summary>
    public static bool IsValidFilename(string fileName)
    {
        // test for a valid file name
        return fileName.IndexOfAny(Path.GetInvalidFileNameChars()) == -1;
    }

    /// <summary>
    /// Turns arbitrary text into a file name. Separators, ':' and '|' become '-', '"' becomes a
    /// single quote, other reserved characters are dropped, and trailing spaces and periods are
    /// removed. For example, "a/b:c?.. " becomes "a-b-c".
    /// </summary>
    public static string FormatForFileSystem(string input)
    {
        input = input.Replace("\\", "-");
        input = input.Replace("/", "-");
        input = input.Replace(":", "-");
        input = input.Replace("*", "");
        input = input.Replace("?", "");
        input = input.Replace("\"", "'");
        input = input.Replace("<", "");
        input = input.Replace(">", "");
        input = input.Replace("|", "-");

        // Removes any remaining platform-invalid characters, such as control characters, that the
        // explicit replacements above did not cover.
        string invalidRegStr = string.Format("[{0}]+",
        System.Text.RegularExpressions.Regex.Escape(new string(Path.GetInvalidFileNameChars())));

        input = System.Text.RegularExpressions.Regex.Replace(input, invalidRegStr, "");

        // Remove trailing spaces and periods
        do
        {
            // The loop repeats because removing periods can expose spaces, e.g. "name . ." becomes
            // "name . " and then "name", one pass at a time.
            input = input.Trim().TrimEnd('.');
        } while (
            input.Length > 0 && char.IsWhiteSpace(input[input.Length - 1])
        );
        return input;
    }

    /// <summary>
    /// Finds matching directories and files under a folder, listing directories first. A quoted
    /// query is used as the exact pattern, e.g. "\"a.txt\"" becomes a.txt. Anything else is wrapped
    /// in wildcards, e.g. "report" becomes "*report*". Each hit goes through GetItem, so a single
    /// disallowed hit fails the whole search with 403.
    /// </summary>
    public static List<FileSystemInfo> GetSearchResults(string folderPath, string query, bool recursive = true)
    {
        List<FileSystemInfo> items = new();
        query = query.Trim();
        // Length above 1 keeps a lone '"' from being treated as an empty quoted query; it is
        // wrapped in wildcards instead.
        if (query.Length > 1 && query.StartsWith("\"") && query.EndsWith("\""))
        {
            query = query.Substring(1, query.Length - 2);
        }
        else
        {
            if (!query.StartsWith("*"))
            {
                query = "*" + query;
            }

            if (!query.EndsWith("*"))
            {
                query = query + "*";
            }
        }

        var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        var dirs = Directory.GetDirectories(folderPath, query, option);
        var files = Directory.GetFiles(folderPath, query, option);

        foreach (var d in dirs)
        {
            items.Add(GetItem(d));
        }

        foreach (var f in files)
        {
            items.Add(GetItem(f));
        }

        return items;
    }

    /// <summary>
    /// Reads FullName under impersonation and, if that throws, logs the error and reads it again
    /// directly.
    /// </summary>
    public static string GetFullNameWithImpersonation(FileSystemInfo info)
    {
        try
        {
            return _authService.RunImpersonated(() => info.FullName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetFullNameWithImpersonation error");
            return info.FullName;
        }
    }


    /// <summary>
    /// Raises 409 before a create when a directory is already at the path.
    /// </summary>
    public static void ThrowExceptionOnDirectoryExists(string path)
    {
        //If directory already exists throw exception
        if (Directory.Exists(path))
        {
            throw new ODataException(HttpStatusCode.Conflict, string.Format(VAR_ASSETALREADYEXISTS_MSG_FORMAT, "directory"));
        }
    }

    /// <summary>
    /// Raises 409 before a create when a file is already at the path.
    /// </summary>
    public static void ThrowExceptionOnFileExists(string path)
    {
        //If File already exists throw exception
        if (File.Exists(path))
        {
            throw new ODataException(HttpStatusCode.Conflict, string.Format(VAR_ASSETALREADYEXISTS_MSG_FORMAT, "file"));
        }
    }

    /// <summary>
    /// Verify that <paramref name="resolvedFilePath"/> is rooted inside
    /// <paramref name="rootPath"/>.  Throws
    /// <see cref="UnauthorizedAccessException"/> otherwise.
    /// </summary>
    public static void AssertPathWithinRoot(string rootPath, string resolvedFilePath)
    {
        // The appended separator stops a sibling such as "\\srv\share\ab" from passing as inside
        // "\\srv\share\a". A path equal to the root itself lacks that separator and is rejected.
        var normalizedRoot = Path.GetFullPath(rootPath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        var normalizedResolved = Path.GetFullPath(resolvedFilePath);

        if (!normalizedResolved.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException(
                $"Resolved write path '{normalizedResolved}' escapes storage root '{normalizedRoot}'.");
        }
    }

    /// <summary>
    /// Splits on commas, drops empty entries and trims each one, e.g. "x, y" gives ["x","y"]; null
    /// gives an empty list.
    /// </summary>
    internal static List<string> ParseCsvList(string listItemsCSV)
    {
        var list = listItemsCSV?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
        return list ?? new List<string>();
    }
}

/// <summary>
/// Instance wrapper around the static <see cref="FileUtility"/> helpers so
/// callers can depend on <see cref="IFileUtility"/>.
/// </summary>
public class FileUtilityWrapper : IFileUtility
{
    public string GetDecryptedFolderPathById(string id) => FileUtility.GetDecryptedFolderPathById(id);

    public FileSystemInfo Get(string path) => FileUtility.Get(path);

    public KnownRootsContainer SetCookiesForV1Call(string parentid, FileSystemInfo fsi, KnownRootsContainer knownRoots)
        => FileUtility.SetCookiesForV1Call(parentid, fsi, knownRoots);

    public Item GetEncryptedPath(string path) => FileUtility.GetEncryptedPath(path);

    public string FormatForFileSystem(string input) => FileUtility.FormatForFileSystem(input);

    public bool IsFolder(string path) => FileUtility.IsFolder(path);

    public FileSystemInfo Copy(FileSystemInfo source, FileSystemInfo target, bool overwrite = false)
        => FileUtility.Copy(source, target, overwrite);

    public bool IsVariablePath(string path) => FileUtility.isVariablePath(path);

    public void ThrowExceptionOnDirectoryExists(string path) => FileUtility.ThrowExceptionOnDirectoryExists(path);

    public void ThrowExceptionOnFileExists(string path) => FileUtility.ThrowExceptionOnFileExists(path);

    public bool IsValidFilename(string fileName) => FileUtility.IsValidFilename(fileName);

    public string GetDecryptedFileId(string encryptedParentId, string fileName)
        => FileUtility.GetDecryptedFileId(encryptedParentId, fileName);

    public string GetFullNameWithImpersonation(FileSystemInfo info)
        => FileUtility.GetFullNameWithImpersonation(info);

    public List<FileSystemInfo> GetSearchResults(string folderPath, string query, bool recursive = true)
        => FileUtility.GetSearchResults(folderPath, query, recursive);
}
