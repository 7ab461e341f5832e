/*
 * Holds the credentials for SDK calls: either an AuthId, or a zone ID and base64 zone secret used
 * to sign URLs. It also carries the operation ID and a host built from the subdomain.
 */
using System.Security.Cryptography;
using System.Text;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API;

  public class SFContext
  {
    public const string DefaultDomain = "meldarix.com";

    public string AuthId { get; set; }
    public string ZoneId { get; set; }
    public string ZoneSecret { get; set; }
    public string OperationId { get; set; }

    private string _Subdomain;
    /// <summary>
    /// A value with no dot gets the default domain appended, so "acme" becomes "acme.meldarix.com".
    /// Null or blank values are stored unchanged.
    /// </summary>
    public string Subdomain
    {
      get => _Subdomain;
      set
      {
        _Subdomain = value;
        if (_Subdomain == null || _Subdomain.Trim().Length == 0)
          return;
        if (_Subdomain.IndexOf('.') < 0)
          _Subdomain += ".meldarix.com";
      }
    }

    /// <summary>
    /// zone must not be null; its ID and secret are copied into the context.
    /// </summary>
    public SFContext(string subdomain, Zone zone, string operationId)
    {
      Subdomain = subdomain;
      ZoneId = zone.Id;
      ZoneSecret = zone.Secret;
      OperationId = operationId;
    }

    /// <summary>
    /// Computes HMAC-SHA256 over the UTF-8 path and query of uri, keyed with the base64-decoded
    /// ZoneSecret, and returns it as base64; scheme and host are not signed. A secret that isn't
    /// valid base64 makes Convert.FromBase64String throw FormatException.
    /// </summary>
    public string Sign(string uri)
    {
      var parsedUri = new Uri(uri);
      var stringToSign = parsedUri.PathAndQuery;

      var hmacSha256 = new HMACSHA256(Convert.FromBase64String(ZoneSecret));
      return Convert.ToBase64String(hmacSha256.ComputeHash(new UTF8Encoding().GetBytes(stringToSign)));
    }
  }
