using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using MeldaRix.Libraries.Filters;
using MeldaRix.StorageCenter.BusinessLogic.Services.EncryptPathService;
using MeldaRix.StorageCenter.BusinessLogic.Services.HealthService;
using MeldaRix.StorageCenter.BusinessLogic.Services.QueueServices;
using MeldaRix.StorageCenter.BusinessLogic.Utils;
using MeldaRix.StorageCenter.Web.Shared.Exceptions;
using MeldaRix.StorageCenter.Web.Shared.Extensions;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using MeldaRix.StorageCenter.Web.StorageCenter.Authentication;

// Settings: default.settings.json beside the program and the storage center options in
// CommonAppFolders' configs folder (storage-center.settings.json), both read through V6Config.
var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<IHttpContextWrapper, HttpContextWrapper>();
builder.Services.AddSingleton<IInputParameterValidator, InputParameterValidator>();
builder.Services.AddSingleton<IFileUtility, FileUtility>();
builder.Services.AddSingleton<IQueueUtility, QueueUtility>();
builder.Services.AddSingleton<IQueueService, QueueService>();
builder.Services.AddSingleton<IQueueItemService, QueueItemService>();
builder.Services.AddSingleton<IStorageCenterUtility, StorageCenterUtility>();
builder.Services.AddSingleton<IHealthService, HealthService>();
builder.Services.AddSingleton<IEncryptPathService, EncryptPathService>();

// ApiResult.Forbid() forbids through the default scheme; the storage center handler answers it
// with a bare 403, as the old pages did.
builder.Services.AddAuthentication(options => options.DefaultForbidScheme = "ZoneHash")
    .AddScheme<SCAuthSchemeOptions, SCAuthHandler>("ZoneHash", options => options.ConfigureZoneHash())
    .AddScheme<SCAuthSchemeOptions, SCAuthHandler>("Maintenance", options => options.ConfigureMaintenance())
    .AddScheme<SCAuthSchemeOptions, SCAuthHandler>("NetScaler", options => options.ConfigureNetScaler())
    .AddScheme<SCAuthSchemeOptions, SCAuthHandler>("RetrieveSC2SC", options => options.Scheme = "RetrieveSC2SC");
builder.Services.AddAuthorization();

var app = builder.Build();
app.Services.SetStorageCenterContextAccessor();

app.Use(async (context, next) =>
{
    // The handlers write and flush the response stream synchronously, as the .ashx pages did.
    context.Features.Get<IHttpBodyControlFeature>().AllowSynchronousIO = true;
    try
    {
        await next(context);
    }
    catch (ApiHelperException ex) when (!context.Response.HasStarted)
    {
        // ApiHelper.WriteError (missing or invalid parameters) carries the error already written
        // in the request's format; it goes out as the old pages wrote it, with status 200.
        context.Response.Clear();
        context.Response.ContentType = ex.ContentType;
        await context.Response.WriteAsync(ex.Message);
    }
});
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program
{
}
