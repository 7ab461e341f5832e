/*
 * Domain, user name and password for a CIFS connection; the Password DataType marks the last field
 * for masked input.
 */
using System.ComponentModel.DataAnnotations;

namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
    public class CicoCifsConfig
    {
        [DataType(DataType.Text)]
        public string? Domain { get; set; }

        [DataType(DataType.Text)]
        public string? UserName { get; set; }

        [DataType(DataType.Password)]
        public string? Password { get; set; }
    }
}
