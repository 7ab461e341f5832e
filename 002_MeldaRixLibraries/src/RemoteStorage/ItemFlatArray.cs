using System;
using System.Collections.Generic;
using System.Xml;

namespace MeldaRix.Libraries.RemoteStorage
{
    /// <summary>
    /// The files and folders named in a download-info XML (the Item elements at any depth under MeldaRixDownloadInfo,
    /// with Name, ID and Type attributes), flattened in document order.
    /// </summary>
    public class ItemFlatArray : List<ItemFlatArray.FlatItem>
    {
        public class FlatItem
        {
            public string Name { get; set; }
            public string Id { get; set; }
        }

        public static ItemFlatArray FromXml(AuthenticatedXml axml, bool includeFolders)
        {
            var result = new ItemFlatArray();
            foreach (XmlElement element in axml.Document.SelectNodes("//Item"))
            {
                if (!includeFolders && string.Equals(element.GetAttribute("Type"), "folder", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                result.Add(new FlatItem { Name = element.GetAttribute("Name"), Id = element.GetAttribute("ID") });
            }
            return result;
        }
    }
}
