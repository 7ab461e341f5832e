using System;

namespace EncryptionService.Models
{
    /// <summary>
    /// A zone secret the API returns, with the time it was created.
    /// </summary>
    public class ZoneSecret
    {
        public string Secret { get; set; }

        public DateTime? CreatedDateTimeUTC { get; set; }
    }
}
