/*
 * Parses, signs and checks XML whose root element carries HMAC-SHA256 signatures. Sign and FromXml
 * both parse through Load, which rejects DTDs and external resolution. Both compute signatures
 * with ComputeSignature, which hashes the root element's outer XML after removing every signature
 * attribute named in the parameter list. Each signature therefore covers all other content but not
 * the signatures themselves. FromXml then compares each given signature in constant time and
 * checks the timestamp. The resulting object answers XPath queries against the parsed document
 * through one navigator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace MeldaRix.Libraries.RemoteStorage
{
    /// <summary>
    /// An XML document whose root element carries HMAC-SHA256 signatures (one attribute per
    /// XmlSignatureParameters) over the document without those attributes, and optionally a
    /// "timestamp" attribute that bounds its age.
    /// </summary>
    public class AuthenticatedXml
    {
        /// <summary>
        /// The timestamp is not a signature attribute, so it stays in the signed text, and changing
        /// it breaks every signature.
        /// </summary>
        public const string TimestampAttributeName = "timestamp";

        /// <summary>
        /// Created once from Document; the indexer and JumpTo both query through it.
        /// </summary>
        private readonly XPathNavigator _navigator;

        public AuthenticatedXml(XmlDocument document)
        {
            Document = document ?? throw new ArgumentNullException(nameof(document));
            _navigator = document.CreateNavigator();
        }

        public XmlDocument Document { get; }

        /// <summary>
        /// Value of the node at xpath, or an empty string when there is none.
        /// </summary>
        public string this[string xpath]
        {
            get
            {
                var node = JumpTo(xpath);
                // A missing node and a node with empty text both give an empty string, so the
                // indexer cannot tell them apart.
                return node == null ? string.Empty : node.Value;
            }
        }

        public XPathNavigator JumpTo(string xpath)
        {
            // Returns the first match, or null when nothing matches; an invalid XPath expression
            // throws.
            return _navigator.SelectSingleNode(xpath);
        }

        /// <summary>
        /// Parses xml; with validate, every signature must match and, when timeoutMinutes is above
        /// zero, a timestamp must be present (unless allowMissingTimestamp) and not older than that.
        /// </summary>
        public static AuthenticatedXml FromXml(string xml, bool validate, IEnumerable<XmlSignatureParameters> signatureParameters, int timeoutMinutes = 0, bool allowMissingTimestamp = true)
        {
            var document = Load(xml);
            // Without validate, the document is only parsed and wrapped, with no signature or
            // timestamp checks.
            if (validate)
            {
                var root = document.DocumentElement;
                // With a null or empty parameter list, no signature is checked, even when validate
                // is set.
                foreach (var parameters in signatureParameters ?? Enumerable.Empty<XmlSignatureParameters>())
                {
                    var given = root.GetAttribute(parameters.SignatureAttributeName);
                    // The expected value strips the attribute names of all parameter sets, as Sign
                    // does, but is keyed with this set's secret.
                    var expected = ComputeSignature(document, signatureParameters, parameters.Secret);
                    // GetAttribute gives an empty string for an absent attribute, which fails here
                    // before any comparison.
                    if (string.IsNullOrEmpty(given) || !FixedTimeEquals(given, expected))
                    {
                        throw new InvalidDataException("The XML signature " + parameters.SignatureAttributeName + " is not valid.");
                    }
                }
                // A timeoutMinutes of zero or less skips the age check entirely.
                if (timeoutMinutes > 0)
                {
                    var timestamp = root.GetAttribute(TimestampAttributeName);
                    if (string.IsNullOrEmpty(timestamp))
                    {
                        if (!allowMissingTimestamp)
                        {
                            throw new InvalidDataException("The XML carries no timestamp.");
                        }
                    }
                    else if (DateTime.UtcNow - DateTime.Parse(timestamp, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal) > TimeSpan.FromMinutes(timeoutMinutes))
                    {
                        // The timestamp is parsed with invariant culture and taken as UTC when it
                        // names no zone. E.g. with timeoutMinutes 30, a timestamp 31 minutes old
                        // fails. A value DateTime.Parse cannot read throws FormatException
                        // instead, and a future timestamp gives a negative age and passes.
                        throw new InvalidDataException("The XML has expired.");
                    }
                }
            }
            return new AuthenticatedXml(document);
        }

        /// <summary>
        /// Returns xml with one signature attribute per parameter set on its root element,
        /// replacing signatures it already had.
        /// </summary>
        public static string Sign(string xml, IEnumerable<XmlSignatureParameters> signatureParameters)
        {
            var document = Load(xml);
            // The list is materialized once, so every signature strips the same set of attribute
            // names.
            var parameters = (signatureParameters ?? Enumerable.Empty<XmlSignatureParameters>()).ToList();
            foreach (var p in parameters)
            {
                // Each signature is computed with all signature attributes stripped, so the order
                // of setting them does not change the result, and earlier values are overwritten.
                document.DocumentElement.SetAttribute(p.SignatureAttributeName, ComputeSignature(document, parameters, p.Secret));
            }
            return document.OuterXml;
        }

        /// <summary>
        /// Serializes value as type into XML text.
        /// </summary>
        public static string Create(object value, Type type)
        {
            var serializer = new XmlSerializer(type);
            // No XML declaration is written; the encoding setting has no effect on the text
            // because output goes to a StringWriter.
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true, Encoding = new UTF8Encoding(false) };
            using (var writer = new StringWriter(System.Globalization.CultureInfo.InvariantCulture))
            using (var xmlWriter = XmlWriter.Create(writer, settings))
            {
                var namespaces = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops the serializer from adding
                // its default xsi and xsd declarations to the root.
                namespaces.Add(string.Empty, string.Empty);
                serializer.Serialize(xmlWriter, value, namespaces);
                // Flushing before reading the StringWriter makes sure no buffered output is
                // missing from the returned text.
                xmlWriter.Flush();
                return writer.ToString();
            }
        }

        private static XmlDocument Load(string xml)
        {
            // XmlResolver is null on both the document and the reader, and DTDs are prohibited, so
            // input with a DOCTYPE throws instead of loading.
            var document = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                document.Load(reader);
            }
            return document;
        }

        private static string ComputeSignature(XmlDocument document, IEnumerable<XmlSignatureParameters> signatureParameters, string secret)
        {
            // The signed text is the document with every signature attribute removed.
            var copy = (XmlDocument)document.CloneNode(true);
            // Removing attributes from a deep clone leaves the caller's document unchanged,
            // including any signatures already set on it.
            foreach (var p in signatureParameters)
            {
                copy.DocumentElement.RemoveAttribute(p.SignatureAttributeName);
            }
            // The secret and the root element's outer XML are both encoded as UTF-8; the 32-byte
            // hash becomes 44 Base64 characters.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(copy.DocumentElement.OuterXml)));
            }
        }

        private static bool FixedTimeEquals(string a, string b)
        {
            var x = Encoding.ASCII.GetBytes(a);
            var y = Encoding.ASCII.GetBytes(b);
            // Any length difference is folded into diff first. Then every byte pair within the
            // shorter length is compared with no early exit, so the time taken does not depend on
            // where the first mismatch is. E.g. "ab" against "ac" gives 0, then 'b'^'c' = 1, so
            // the result is false.
            int diff = x.Length ^ y.Length;
            for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
            {
                diff |= x[i] ^ y[i];
            }
            return diff == 0;
        }
    }
}
