/*
 * Stores the application's IHttpContextAccessor in the static HttpContextWrapper.ContextAccessor;
 * GetService returns null when none is registered, and that null is stored too.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.Web.Shared.Extensions;

public static class ServiceProviderExtensions
{
    public static void SetStorageCenterContextAccessor(this IServiceProvider serviceProvider)
    {
        HttpContextWrapper.ContextAccessor = serviceProvider.GetService<IHttpContextAccessor>();
    }
}
