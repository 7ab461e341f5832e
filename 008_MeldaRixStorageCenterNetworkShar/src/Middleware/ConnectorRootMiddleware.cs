/*
 * Collects remote references for the current request from the root and iospath query parameters
 * and from cookies named with the sfroot prefix, decoding each into one KnownRootsContainer keyed
 * by item id. The container is stored in HttpContext.Items before the next component runs. Each
 * source is decoded in its own try block, so an undecodable value is skipped without affecting the
 * others.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Middleware
{
    /// <summary>
    /// Middleware that is looking for the parameter "root" to obtain the remote reference.
    /// Also, it adds the browser's cookies containing remote reference to the knownRoots collection.
    /// </summary>
    public class ConnectorRootMiddleware
    {
        private readonly RequestDelegate _next;
        public ConnectorRootMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// Builds a new container per request and fills it in order: the root query, then iospath,
        /// then cookies. iospath overwrites an entry with the same id, but a cookie never replaces
        /// one from the query. SaveConnectorRootsFilter reads the container from Items.
        /// </summary>
        public async Task InvokeAsync(HttpContext context)
        {
            // The full encoded URL is kept because DecodeiOS needs the request Uri alongside the
            // iospath value.
            var requestUri = new Uri(context.Request.GetEncodedUrl());
            var knownRoots = new KnownRootsContainer(NSOnPremise.GetEncryptionKey());
            // FirstOrDefault gives null when the parameter is absent, which the Add methods treat
            // as nothing to add; if a parameter is repeated, only its first value is used.
            var root = context.Request.Query["root"].FirstOrDefault();
            var iOSroot = context.Request.Query["iospath"].FirstOrDefault();
            AddRoot(knownRoots, root);
            AddIosRoot(knownRoots, iOSroot, requestUri);
            AddFromCookies(knownRoots, context);
            context.Items["knownRoots"] = knownRoots;
            await _next.Invoke(context);
        }

        /// <summary>
        /// Inserts the decoded reference under its ChildItemId, or replaces an existing entry. A
        /// null parameter, a null decode result or an exception during decoding leaves the
        /// container unchanged.
        /// </summary>
        private static void AddRoot(KnownRootsContainer knownRoots, string? root)
        {
            if (root != null)
            {
                try
                {
                    var remoteReference = RemoteReference.Decode(root);
                    if (remoteReference != null)
                    {
                        if (knownRoots.ContainsKey(remoteReference.ChildItemId))
                        {
                            knownRoots[remoteReference.ChildItemId] = remoteReference;
                        }
                        else
                        {
                            knownRoots.Add(remoteReference.ChildItemId, remoteReference);

                        }
                    }
                }
                catch
                {
                }
            }

        }

        /// <summary>
        /// When the decoded reference has no SymbolicLinkParent and the id is already known, it
        /// first inherits the existing entry's parent.
        /// </summary>
        private static void AddIosRoot(KnownRootsContainer knownRoots, string? iOSroot, Uri requestUri)
        {
            if (iOSroot != null)
            {
                try
                {
                    var remoteReference = RemoteReference.DecodeiOS(requestUri, iOSroot);
                    if (remoteReference != null)
                    {
                        if (remoteReference.SymbolicLinkParent == null && knownRoots.ContainsKey(remoteReference.ChildItemId))
                        {
                            remoteReference.SymbolicLinkParent = knownRoots[remoteReference.ChildItemId].SymbolicLinkParent;
                            if (remoteReference.SymbolicLinkParent != null && remoteReference.SymbolicLinkParent.AbsolutePath.TrimEnd('/').Length == 0)
                            {
                                var value = remoteReference.SymbolicLinkParent.GetLeftPart(UriPartial.Authority) + "/sf/v3/Items(" +
                                            remoteReference.SymbolicLinkId + ")";
                                remoteReference.SymbolicLinkParent = new Uri(value);
                            }
                        }

                        knownRoots[remoteReference.ChildItemId] = remoteReference;
                    }
                }
                catch
                {
                }
            }
        }


        /// <summary>
        /// The id comes from the cookie name, not from the decoded reference: a cookie sfrootabc is
        /// stored under abc. A missing value is decoded as an empty string.
        /// </summary>
        private static void AddFromCookies(KnownRootsContainer knownRoots, HttpContext context)
        {
            foreach (var key in context.Request.Cookies.Keys)
            {
                // The EndsWith test rejects a cookie named exactly sfroot, whose id would be
                // empty, and also any longer name that ends in sfroot.
                if (key.StartsWith("sfroot") && !key.EndsWith("sfroot"))
                {
                    try
                    {
                        var remoteReference = RemoteReference.Decode(context.Request.Cookies[key] ?? string.Empty);
                        if (remoteReference != null)
                        {
                            var id = key.Substring("sfroot".Length);
                            if (!knownRoots.ContainsKey(id))
                            {
                                knownRoots[id] = remoteReference;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
    }

    //-----------------------------------------------------------------------------
    // Extension method used to add the middleware to the HTTP request pipeline.
    //-----------------------------------------------------------------------------
    public static class ConnectorRootMiddlewareExtensions
    {
        /// <summary>
        /// Must be registered ahead of any code that reads Items["knownRoots"]; otherwise that
        /// entry does not exist.
        /// </summary>
        public static IApplicationBuilder UseConnectorRoot(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ConnectorRootMiddleware>();
        }
    }
}
