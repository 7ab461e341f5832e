/*
 * Builds and runs the configuration web site. It loads its own settings and those of the other
 * product components, and registers Razor pages, controllers, a memory cache, cookie sign-in and
 * the application's services. It then serves everything under the /configservice path base.
 */
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.StorageCenter.Web.Configuration.Infrastructure;

namespace MeldaRix.StorageCenter.Web.Configuration
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);

            builder.ConfigureForProductComponent(Product.V6.ConfigService);
            // The settings of the other components this site reads and writes.
            builder.AddConfigurationForProductComponent(Product.V6.StorageCenter);
            builder.AddConfigurationForProductComponent(Product.V6.WopiServer);
            builder.AddConfigurationForProductComponent(Product.V6.NetworkShareConnector);
            builder.AddConfigurationForProductComponent(Product.V6.SharePointShareConnector);
            builder.AddConfigurationForProductComponent(Product.V6.CicoService);
            builder.AddConfigurationForProductComponent(Product.V6.AntivirusService);
            builder.AddConfigurationForProductComponent(Product.V6.DataLossPreventionService);
            builder.AddConfigurationForProductComponent(Product.V6.CloudStorageUploaderService);
            builder.AddConfigurationForProductComponent(Product.V6.ManagementService);

            // Pages are looked up under /src/Pages instead of the default Pages folder.
            builder.Services.AddRazorPages(options => options.RootDirectory = "/src/Pages")
                // Which fields a form needs is checked by the pages themselves (ValidateSZCUtils), not
                // by the nullability of the model properties.
                .AddMvcOptions(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
            // Inserting at index 0 puts this formatter ahead of the built-in ones, so it gets the
            // first chance to write an action's result.
            builder.Services.AddControllers(options => options.OutputFormatters.Insert(0, new HttpResponseMessageOutputFormatter()));
            builder.Services.AddMemoryCache();
            // Requests that need a signed-in user but carry no sign-in cookie are redirected to
            // /Login.
            builder.Services.AddAuthentication("Cookies").AddCookie("Cookies", options => options.LoginPath = "/Login");
            builder.Services.AddDependencyInjectionConfiguration();

            var app = builder.Build();

            // This runs after Build because the service provider exists only then; static V6Config
            // lookups depend on it.
            V6Config.SetServiceProvider(app.Services);

            // Zone controllers reach each other's config service at {host}/configservice/ (AdminService.GetPrimaryCSUrl).
            app.UsePathBase("/configservice");
            app.UseExceptionHandler("/Error");
            app.UseAuthentication();
            app.UseAuthorization();
            // The redirect keeps the path base, so "/configservice/" goes to
            // "/configservice/Admin" rather than to "/Admin".
            app.MapGet("/", (HttpContext context) => Results.Redirect(context.Request.PathBase + "/Admin"));
            app.MapRazorPages();
            app.MapControllers();
            app.Run();
        }
    }
}
