using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DocumentumConnector.Util;
using MeldaRix.Api.Models;

namespace DocumentumConnector
{
    /// <summary>
    /// Turns repository objects (the services' home document, repositories, cabinets, folders and documents) into
    /// MeldaRix items: the home document, repositories, cabinets and folders become folders, documents become files.
    /// Info, Children and Parent are filled when the request's context expands them.
    /// </summary>
    public class DocumentumSerializer
    {
        private static readonly DocumentumSerializer Instance = new DocumentumSerializer();

        public static DocumentumSerializer GetInstance()
        {
            return Instance;
        }

        /// <param name="documentumItem">the repository object</param>
        /// <param name="parentPath">the path of ids down to the item's parent; null leaves Path empty</param>
        /// <param name="context">the request's OData context; null builds one from the current request</param>
        /// <param name="id">the id the item was asked by; null takes the object's own id</param>
        /// <param name="knownRoots">the roots remembered for the caller; a root's Parent is its stored link parent</param>
        public Item ToOData(object documentumItem, string parentPath = null, ODataContext context = null, string id = null, Dictionary<string, RemoteReference> knownRoots = null)
        {
            if (documentumItem == null)
            {
                return null;
            }
            context = context ?? new ODataContext(HttpContext.Current?.Request.Url);
            string itemId = id ?? DocumentumUtility.GetId(documentumItem);

            Item item;
            if (DocumentumUtility.IsFolder(documentumItem))
            {
                var folder = new Folder(itemId, context);
                if (context.ShouldExpand("Info"))
                {
                    bool isVirtual = DocumentumUtility.IsVirtualFolder(documentumItem);
                    folder.Info = new ItemInfo(itemId, Navigate(context, "Info"))
                    {
                        CanAddFolder = DocumentumUtility.CanAddSubFolder(documentumItem),
                        CanAddNode = DocumentumUtility.CanAddSubFolder(documentumItem),
                        CanDeleteCurrentItem = isVirtual ? false : DocumentumUtility.CanDelete(itemId),
                        CanDeleteChildItems = DocumentumUtility.CanDeleteChildren(documentumItem),
                        CanDownload = DocumentumUtility.CanDownload(documentumItem),
                        CanUpload = DocumentumUtility.CanUpload(documentumItem),
                        CanView = DocumentumUtility.CanView(documentumItem),
                    };
                }
                if (context.ShouldExpand("Children"))
                {
                    var childContext = Navigate(context, "Children");
                    string childPath = (parentPath ?? string.Empty) + "/" + itemId;
                    folder.Children = DocumentumUtility.GetChildren(documentumItem)
                        .Select(child => ToOData(child, childPath, childContext))
                        .ToList();
                }
                item = folder;
            }
            else
            {
                // The size is the repository's r_content_size property; without it the content is measured.
                var size = DocumentumUtility.GetDocumentumItemPropertyValue(documentumItem, "r_content_size");
                var file = new File(itemId, context)
                {
                    FileSizeBytes = size != null ? Convert.ToInt64(size) : DocumentumUtility.GetItemSizeInBytes(documentumItem),
                };
                if (context.ShouldExpand("Info"))
                {
                    file.Info = new ItemInfo(itemId, Navigate(context, "Info"))
                    {
                        CanDeleteCurrentItem = (documentumItem as Emc.Documentum.Rest.Sample.Http.DataModel.Document)?.CanDelete(),
                        CanDownload = true,
                        CanView = true,
                        CanSend = false,
                    };
                }
                item = file;
            }

            item.Name = DocumentumUtility.GetDisplayName(documentumItem);
            item.FileName = DocumentumUtility.GetName(documentumItem);
            item.CreationDate = DocumentumUtility.GetCreationDate(documentumItem);
            item.ProgenyEditDate = DocumentumUtility.GetModifiedDate(documentumItem);
            item.StreamID = itemId;
            item.Path = parentPath;
            item.IsHidden = false;
            item.url = ItemUrl(context, itemId);

            if (context.ShouldExpand("Parent"))
            {
                if (knownRoots != null && knownRoots.ContainsKey(itemId))
                {
                    // A known root's parent is only the link it was reached from.
                    item.Parent = new Folder { url = knownRoots[itemId].SymbolicLinkParent };
                }
                else
                {
                    var parent = DocumentumUtility.GetParent(documentumItem);
                    if (parent != null)
                    {
                        item.Parent = ToOData(parent, null, Navigate(context, "Parent"));
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// The context of a navigation property of the item: the same request, one step further along its path.
        /// </summary>
        private static ODataContext Navigate(ODataContext context, string navigationProperty)
        {
            var next = new ODataContext(context);
            next.Path += (next.Path != "" ? "/" : "") + navigationProperty;
            next.NavigationProperty = null;
            return next;
        }

        private static Uri ItemUrl(ODataContext context, string itemId)
        {
            return string.IsNullOrEmpty(context.BaseUri) ? null : new Uri(context.BaseUri + "Items(" + itemId + ")");
        }
    }
}
