/*
 * Contract for thumbnail work. It covers generating from a local file by extension, checking
 * supported extensions, reporting generation time, and reading file bytes and large icons. It also
 * handles compound thumbnails, which are parsed from bytes into an ArrayList. It supplies a query
 * decrypter built from a zone secret and a zone id.
 */
using System;
using System.Collections;
using MeldaRix.Security.ZoneAuthentication.QueryEncryption;

namespace MeldaRix.StorageCenter.BusinessLogic.Services.ThumbnailService;

public interface IThumbnailService
{
    void WriteSentinel(string localFile);
    void ReportThumbnailGenerationTime(bool success, string requestURI, DateTime thumbGenerationTime);
    long GenerateThumbnail(string localFile, string localThumbFile, string extension);
    bool IsThumbnailExtensionSupported(string extension);
    IQueryDecrypter GetQueryDecryptor(string zoneSecret, string zoneId);
    byte[] GetFileBytes(string localFilename);
    byte[] GetLargeThumbnailIcon(string serverPath, string extension);
    ArrayList GetCompoundThumbnails(byte[] data);
    bool IsCompoundThumbnailExists(string filename, ArrayList items);
    byte[] GetCompoundThumbnail(string filename, ArrayList items);
}
