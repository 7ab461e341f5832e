/*
 * Holds a zone id and the Base64 secret SFContext uses for signing.
 */
namespace FileCopyService.API
{
    public class Zone
    {
        public string Id { get; set; }

        public string Secret { get; set; }
    }
}
