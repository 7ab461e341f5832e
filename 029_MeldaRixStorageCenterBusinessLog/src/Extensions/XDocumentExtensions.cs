/*
 * Renders an XDocument as text with its XML declaration on the first line, because
 * XDocument.ToString leaves the declaration out.
 */
using System.Xml.Linq;

namespace MeldaRix.StorageCenter.BusinessLogic.Extensions;

public static class XDocumentExtensions
{
    public static string ToStringWithXmlDeclaration(this XDocument xDoc)
    {
        return $"{xDoc.Declaration}{System.Environment.NewLine}{xDoc}";
    }
}
