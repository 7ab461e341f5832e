// Stand-in for SharePoint's search web service (search.asmx, QueryEx): answers a query packet with a DataSet of the
// site's files and folders whose name (or, unless filename: is asked, text content) holds the query words, inside the
// site: scope, as SOAP.
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace SharePointStandIn
{
    /// <summary>
    /// Words match as plain substrings of a name or of the raw file text, hits keep the site's
    /// listing order, and ranks count down from 1000, so results are not ordered by relevance as
    /// SharePoint search orders them. The search also reads the live site instead of a crawled
    /// index, so a change shows up at once.
    /// </summary>
    public static class Search
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Ms = "urn:Microsoft.Search";

        public static string QueryEx(Site site, string siteUrl, string envelope)
        {
            var packetText = XDocument.Parse(envelope).Descendants(Ms + "queryXml").First().Value;
            var packet = XDocument.Parse(packetText);
            XNamespace q = "urn:Microsoft.Search.Query";
            string text = packet.Descendants(q + "QueryText").First().Value;
            int startAt = int.Parse(packet.Descendants(q + "StartAt").FirstOrDefault()?.Value ?? "1");
            int count = int.Parse(packet.Descendants(q + "Count").FirstOrDefault()?.Value ?? "50");

            string scope = null;
            var siteMatch = Regex.Match(text, "site:\"([^\"]*)\"");
            if (siteMatch.Success)
            {
                scope = siteMatch.Groups[1].Value;
                text = text.Remove(siteMatch.Index, siteMatch.Length);
            }
            bool? documents = null;
            var typeMatch = Regex.Match(text, @"AND isDocument:(\d)");
            if (typeMatch.Success)
            {
                documents = typeMatch.Groups[1].Value == "1";
                text = text.Remove(typeMatch.Index, typeMatch.Length);
            }
            // Write date conditions are dropped, so a query limited by last modification time
            // returns items of any age, unlike SharePoint search, which applies them.
            text = Regex.Replace(text, "AND Write[<>]=\"[^\"]*\"", string.Empty);
            bool nameOnly = text.TrimStart().StartsWith("filename:", StringComparison.OrdinalIgnoreCase);
            if (nameOnly)
            {
                text = text.TrimStart().Substring("filename:".Length);
            }
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            var hits = new List<(string Url, bool IsFile)>();
            foreach (var entry in site.All())
            {
                string absolute = siteUrl + Uri.EscapeUriString(entry.Url);
                if (scope != null && !(absolute.StartsWith(scope, StringComparison.OrdinalIgnoreCase) || (siteUrl + entry.Url).StartsWith(scope, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                if (documents != null && documents != entry.IsFile)
                {
                    continue;
                }
                string name = Path.GetFileName(entry.Url);
                string content = !nameOnly && entry.IsFile ? File.ReadAllText(site.DiskPath(entry.Url)) : string.Empty;
                if (words.Length > 0 && words.All(w => name.Contains(w, StringComparison.OrdinalIgnoreCase) || content.Contains(w, StringComparison.OrdinalIgnoreCase)))
                {
                    hits.Add(entry);
                }
            }

            var table = new DataTable("RelevantResults");
            table.Columns.Add("Rank", typeof(long));
            table.Columns.Add("WorkId", typeof(long));
            table.Columns.Add("Title", typeof(string));
            table.Columns.Add("SiteName", typeof(string));
            table.Columns.Add("Path", typeof(string));
            table.Columns.Add("IsDocument", typeof(bool));
            table.Columns.Add("Write", typeof(DateTime));
            table.Columns.Add("Author", typeof(string));
            table.Columns.Add("Filename", typeof(string));
            table.Columns.Add("Size", typeof(long));
            table.ExtendedProperties["TotalRows"] = hits.Count.ToString();
            int rank = 1000;
            foreach (var hit in hits.Skip(startAt - 1).Take(count))
            {
                var data = site.Object(hit.Url);
                table.Rows.Add(rank--, (long)data["fields"]["ID"], (string)data["name"], siteUrl, siteUrl + hit.Url, hit.IsFile,
                    (DateTime)data["timeLastModified"], (string)data["author"]["title"], (string)data["name"], (long?)data["length"] ?? 0L);
            }
            var set = new DataSet("Results");
            set.Tables.Add(table);

            var result = new StringBuilder();
            using (var writer = XmlWriter.Create(result, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("soap", "Envelope", Soap.NamespaceName);
                writer.WriteStartElement("soap", "Body", Soap.NamespaceName);
                writer.WriteStartElement("QueryExResponse", Ms.NamespaceName);
                writer.WriteStartElement("QueryExResult", Ms.NamespaceName);
                set.WriteXmlSchema(writer);
                set.WriteXml(writer, XmlWriteMode.DiffGram);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + result;
        }
    }
}
