namespace DocumentumConnector
{
    /// <summary>
    /// The connector kinds named in the analytics events; this site is the Documentum one.
    /// </summary>
    public enum ConnectorType
    {
        Documentum
    }
}
