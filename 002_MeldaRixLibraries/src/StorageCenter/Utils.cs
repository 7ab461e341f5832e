using Microsoft.Extensions.Primitives;
using MeldaRix.Api.Client;
using MeldaRix.Extensions.Security;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.Security.ZoneAuthentication;
using MeldaRix.Security.ZoneAuthentication.QueryEncryption;
using MeldaRix.Security.ZoneAuthentication.UrlSigning;
using MeldaRix.StorageCenter.Common.Configuration;
using System.Collections.Specialized;
using System.IO;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MeldaRix.Libraries.StorageCenter;

public static class Utils
{
    /// <summary>
    /// Sanitizes each folder name of a relative folder path as SanitizeFilename does and joins them
    /// again with the directory separator; names that sanitize to nothing (such as "..") are dropped.
    /// </summary>
    public static string SanitizeFolderPath(string folderPath)
    {
        if (string.IsNullOrEmpty(folderPath))
        {
            return string.Empty;
        }

        var names = folderPath
            .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
            .Select(SanitizeFilename)
            .Where(name => name.Length > 0);

        return string.Join(Path.DirectorySeparatorChar.ToString(), names);
    }

    /// <summary>
    /// Sanitizes /filename by remove trailing whitespaces and dots and all illegal
    /// characters. Also replaces the double-quote with a one-quote.
    /// </summary>
    /// <param name="filename">File name sent from client.</param>
    /// <returns>a illegal-characters free string suitable for file name.</returns>
    public static string SanitizeFilename(string filename)
    {
        // Only spaces and dots are trimmed, not other whitespace. A name made only of them becomes
        // empty.
        filename = filename.Trim('\x0020', '.');
        StringBuilder retVal = new StringBuilder(filename.Length);

        List<char> invalidChars = new List<char>();
        invalidChars.AddRange(Path.GetInvalidFileNameChars());

        foreach (char c in filename)
        {
            if (c == '"') // Replace double quote with a single quote.
            {
                retVal.Append('\'');
            }
            else if (!invalidChars.Contains(c))
            {
                retVal.Append(c);
            }
        }

        return retVal.ToString();
    }

    /// <summary>
    /// Only used for the destination field in the Request. All other fields must be sanitized before being called in here.
    /// Strips control characters from the path and trims the leading/trailing white spaces from the path.
    /// </summary>
    /// <param name="path">Destination field from Request</param>
    /// <returns>a control characters free string suitable for file name and path.</returns>
    public static string StripControlChars(string path)
    {
        // Unlike SanitizeFilename, this uses path-invalid characters, so separators such as '/'
        // and '\' are kept.
        path = path.Trim('\x0020', '.');
        StringBuilder retVal = new StringBuilder(path.Length);
        var invalidChars = new List<char>(Path.GetInvalidPathChars());
        foreach (char c in path)
        {
            if (c == '"') // Replace double quote with a single quote. This is to be in-sync with SanatizeFilename
            {
                retVal.Append('\'');
            }
            else if (!invalidChars.Contains(c))
            {
                retVal.Append(c);
            }
        }
        path = retVal.ToString();
        return path;
    }

    public static NameValueCollection GetUploadParamsFromQueryString(NameValueCollection serverParameters, NameValueCollection clientParameters)
    {
        return Utils.GetUploadParams(serverParameters, clientParameters, new NameValueCollection(), null);
    }

    /// <summary>
    /// Precedence runs formKeys, then server, then client, each Set replacing earlier values with
    /// the same key. Decrypted values then replace everything except keys in
    /// OverridableUploadEncParams, which fill in only when still missing. None of the three
    /// collections may be null.
    /// </summary>
    public static NameValueCollection GetUploadParams(NameValueCollection serverParameters, NameValueCollection clientParameters, NameValueCollection formKeys, string dedupeParamsPattern = null)
    {
        NameValueCollection retVal = new NameValueCollection();

        CopyParams(formKeys, retVal, dedupeParamsPattern);
        CopyParams(serverParameters, retVal, dedupeParamsPattern);
        CopyParams(clientParameters, retVal, dedupeParamsPattern);

        NameValueCollection encryptedParams = GetDecryptedEncParams(retVal);

        foreach (string key in encryptedParams)
        {
            // If the key is not overridable, just Set it
            if (!Configuration.OverridableUploadEncParams.Contains(key))
            {
                retVal.Set(key, encryptedParams[key]);
            }
            // If the key is overridable, but it is not present in the retVal then add it
            else if (retVal[key] == null)
            {
                retVal.Set(key, encryptedParams[key]);
            }
        }

        // "zsigz" and "unzip" are always dropped from the result, whatever source supplied them.
        retVal.Remove("zsigz");
        retVal.Remove("unzip");

        return retVal;
    }

    /// <summary>
    /// Set keeps one entry per key. For a repeated key, the indexer yields all values joined by
    /// commas, unless the key matches dedupeParamsPattern (case-insensitive), in which case only
    /// the first value is kept.
    /// </summary>
    private static void CopyParams(NameValueCollection source, NameValueCollection destination, string dedupeParamsPattern)
    {
        if (source == null || destination == null)
        {
            // Thrown without a parameter name, for either argument.
            throw new ArgumentNullException();
        }

        Regex dedupeExpressions = dedupeParamsPattern != null ? new Regex(dedupeParamsPattern, RegexOptions.IgnoreCase) : null;

        foreach (string key in source)
        {
            string value = source[key];
            if (dedupeExpressions != null && dedupeExpressions.IsMatch(key))
            {
                string[] values = source.GetValues(key);
                if (values != null)
                {
                    if (values.Length > 1)
                    {
                        value = values[0];
                    }
                }
            }
            destination.Set(key, value);
        }
    }

    /// <summary>
    /// Reads "encparams" from the merged set, so a client-supplied value decides what is decrypted.
    /// Returns an empty collection when the key is absent or decryption yields an empty string.
    /// </summary>
    private static NameValueCollection GetDecryptedEncParams(NameValueCollection retVal)
    {
        NameValueCollection decryptedData = new NameValueCollection();
        string encparams = retVal["encparams"];

        if (encparams != null)
        {
            // Extract the encparamsstring.
            // Handle both cases: when UploadUri contains it and when queryString contains it.
            if (encparams.StartsWith("&uploadtool=flash&encparams="))
            {
                // 28 is the length of "&uploadtool=flash&encparams=", so only the payload after
                // that prefix is kept.
                encparams = encparams.Substring(28);
            }
            if (encparams.StartsWith("encparams="))
            {
                // 10 is the length of "encparams=". Running after the longer prefix strip, this
                // also covers the upload-URI form.
                encparams = encparams.Substring(10);
            }

            string szl = OnPremise.GetZoneSecret();
            string zoneId = V6Config.Get<StorageCenterOptions>().ZoneId;
            IQueryDecrypter QueryDecrypter = Utils.GetQueryDecrypter(szl, zoneId);

            // The "zsid" value from the merged parameters is passed along with the zone id to the
            // decrypter.
            string decryptedEncParams = QueryDecrypter.Decrypt(encparams, zoneId, retVal["zsid"]);

            if (decryptedEncParams != "")
            {
                decryptedData = AuthenticatedQueryString.ParseQueryString(decryptedEncParams);
            }
        }
        return decryptedData;
    }

    /// <summary>
    /// The decrypted "encparams" of the set as a query string ("" when there is none).
    /// </summary>
    public static string GetDecryptedEncParamsString(NameValueCollection parameters, bool extraEncryption)
    {
        NameValueCollection decrypted = GetDecryptedEncParams(parameters);
        return string.Join("&", decrypted.AllKeys.Where(k => k != null).Select(k => k + "=" + Uri.EscapeDataString(decrypted[k] ?? string.Empty)));
    }

    /// <summary>
    /// The decrypted "encparams" of the set (see GetDecryptedEncParams above).
    /// </summary>
    public static NameValueCollection GetDecryptedEncParams(NameValueCollection parameters, bool canUseAes)
    {
        return GetDecryptedEncParams(parameters);
    }

    /// <summary>
    /// The inverse of the AES query decrypter: "encparams=" + URL-safe base64 of IV (16 bytes) + AES-CBC (PKCS7) of the
    /// UTF-8 query, the key being SHA-256 of the zone secret's bytes (the secret is base64).
    /// </summary>
    public static string EncryptQueryParameter(string query, string zoneSecret, string zoneId, bool canUseAes)
    {
        using (var sha = SHA256.Create())
        using (var aes = Aes.Create())
        {
            aes.Key = sha.ComputeHash(Convert.FromBase64String(zoneSecret));
            aes.GenerateIV();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            byte[] plain = Encoding.UTF8.GetBytes(query ?? string.Empty);
            byte[] cipher;
            using (var encryptor = aes.CreateEncryptor())
            {
                cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }
            return "encparams=" + Convert.ToBase64String(aes.IV.Concat(cipher).ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    public static string GetNewFileName()
    {
        // "fi" replaces the first two hex digits, so the name stays 36 characters long.
        return "fi" + Guid.NewGuid().ToString().Substring(2);
    }

    /// <summary>
    /// Only PathAndQuery is hashed, so scheme and host do not affect the result. The path and query
    /// are also written to the log.
    /// </summary>
    public static string Sign(string uri)
    {
        Uri tempUri = new Uri(uri);
        string pathAndQuery = tempUri.PathAndQuery;

        LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, pathAndQuery);

        // return the signed string.
        return Utils.GetSecureHash(pathAndQuery);
    }

    /// <summary>
    /// Returns an empty string when the zone secret is empty. Otherwise the secret must be Base64
    /// and is used as the HMAC-SHA256 key over the UTF-8 bytes of the input. The result is a
    /// 44-character Base64 string.
    /// </summary>
    public static string GetSecureHash(string input)
    {
        string zoneSecret = OnPremise.GetZoneSecret();

        if (zoneSecret == "")
        {
            return zoneSecret;
        }

        // Create a new Cryptographic Hash provider
        HMACSHA256 hash = new HMACSHA256(Convert.FromBase64String(zoneSecret));

        // Compute the hash
        byte[] foo = hash.ComputeHash(new UTF8Encoding().GetBytes(input));
        // convert to string
        return Convert.ToBase64String(foo);
    }

    public static string GetAuthURL(string Url, NameValueCollection serverParameters, NameValueCollection clientParameters, NameValueCollection formKeys)
    {
        StorageCenterOptions szc = V6Config.Get<StorageCenterOptions>();

        IZoneSecretFinder repository = new ZoneSecretFinder(new ZoneSecretRepository(szc.ZoneId, OnPremise.GetZoneSecret()));
        IClock clock = new Clock();
        IUrlSigner signer = new UrlSigner(repository, clock);

        NameValueCollection parameters = Utils.GetUploadParams(serverParameters, clientParameters, formKeys);

        // Expiry comes from Configuration.UrlTimeout, and "zuid" comes from the merged upload
        // params, which may be null.
        return signer.Sign(new Uri(Url), szc.ZoneId, Configuration.UrlTimeout, null, parameters["zuid"]).ToString();
    }

    public static string GetPathAndQuery(string url)
    {
        string pathAndQuery = null;
        string[] parts = url.Split('/');
        if (parts.Length > 3)
        {
            pathAndQuery = "/" + String.Join("/", parts, 3, parts.Length - 3);
        }
        return pathAndQuery;
    }

    public static string DecodeQuotedPrintable(string quotedPrintStr)
    {
        System.Net.Mail.Attachment decoded = System.Net.Mail.Attachment.CreateAttachmentFromString(String.Empty, quotedPrintStr);
        // The quoted-printable text is passed as the attachment name, and the Name property
        // returns it decoded.
        return decoded.Name;
    }

    public static string GetRandomString(int length)
    {
        using (var cryptoProvider = new RNGCryptoServiceProvider())
        {
            // Base64 gives 8 characters per 6 bytes, so the byte count is rounded up to a whole
            // 8-character group. For example, length 10 gives 12 bytes, which encode to 16
            // characters, cut to 10. Output may contain '+' and '/'. A negative length gives a
            // negative array size and throws.
            var buffer = new byte[(length % 8 == 0) ? length * 6 / 8 : (length / 8 + 1) * 6];

            cryptoProvider.GetBytes(buffer);
            return Convert.ToBase64String(buffer).Substring(0, length);
        }
    }

    public static void UpdateSupportedCultures(this IMeldaRixClient sfClient, StringValues headerValueCollection)
    {
        // An empty header leaves the existing SupportedCultures untouched. Otherwise the list is
        // replaced, even if every entry fails to parse and it ends up empty.
        if (headerValueCollection.Count > 0)
        {
            List<CultureInfo> supportedCultures = new();
            foreach (var headerValue in headerValueCollection)
            {
                try
                {
                    supportedCultures.Add(new CultureInfo(headerValue));
                }
                catch (CultureNotFoundException ex)
                {
                    LogManager.WriteLog(LogLevel.Normal, LogMessageType.Warning, ex.ToString());
                }
            }

            sfClient.Configuration.SupportedCultures = supportedCultures;
        }
    }

    /// <summary>
    /// Same as the StringValues overload, but the quality weights are ignored and a null collection
    /// is treated as empty.
    /// </summary>
    public static void UpdateSupportedCultures(this IMeldaRixClient sfClient, HttpHeaderValueCollection<StringWithQualityHeaderValue> headerValueCollection)
    {
        if (headerValueCollection != null && headerValueCollection.Count > 0)
        {
            List<CultureInfo> supportedCultures = new();
            foreach (var headerValue in headerValueCollection)
            {
                try
                {
                    supportedCultures.Add(new CultureInfo(headerValue.Value));
                }
                catch (CultureNotFoundException ex)
                {
                    LogManager.WriteLog(LogLevel.Normal, LogMessageType.Warning, ex.ToString());
                }
            }
            sfClient.Configuration.SupportedCultures = supportedCultures;
        }
    }

    public static void SetSzcProxy(this HttpWebRequest request) 
    {
		IWebProxy proxyObject = OnPremise.GetProxyObject();

		// A null proxy object leaves the request's existing Proxy unchanged.
		if (proxyObject != null)
		{
            request.Proxy = proxyObject;
        }
	}

    private static IQueryDecrypter GetQueryDecrypter(string zoneSecret, string zoneId)
    {
        IZoneSecretFinder repository = new ZoneSecretFinder(new ZoneSecretRepository(zoneId, zoneSecret));
        return new AesQueryDecrypter(repository);
    }
}
