/*
 * Zone ID and base64 secret that SFContext copies and uses to key URL signatures.
 */
namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API;

  public class Zone
  {
    public string Id { get; set; }
    public string Secret { get; set; }
  }
