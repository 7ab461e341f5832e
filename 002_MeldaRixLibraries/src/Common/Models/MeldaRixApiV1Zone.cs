/*
 * Plain data holder for a zone's id, name, type and multi-tenant flag.
 */
namespace MeldaRix.Libraries.Common.Models
{
    public class MeldaRixApiV1Zone
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsMultiTenant { get; set; }

        public string ZoneType { get; set; }
    }
}
