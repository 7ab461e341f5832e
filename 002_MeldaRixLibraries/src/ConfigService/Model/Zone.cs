namespace MeldaRix.Libraries.ConfigService.Model
{
    /// <summary>
    /// A storage zone of the account, as listed for the configuration pages.
    /// </summary>
    public class Zone
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsMultiTenant { get; set; }

        public string AccountId { get; set; }

        public string Type { get; set; }
    }
}
