namespace MeldaRix.Libraries.RemoteStorage
{
    /// <summary>
    /// One signature of an authenticated XML document: the root attribute that carries it and the
    /// secret that keys it.
    /// </summary>
    public class XmlSignatureParameters
    {
        public string SignatureAttributeName { get; set; }

        public string Secret { get; set; }
    }
}
