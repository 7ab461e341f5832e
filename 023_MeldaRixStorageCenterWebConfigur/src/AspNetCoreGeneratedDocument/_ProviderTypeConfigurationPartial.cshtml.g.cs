#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/_ProviderTypeConfigurationPartial.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed partial class Pages_Shared__ProviderTypeConfigurationPartial : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<global::MeldaRix.StorageCenter.Web.Configuration.Pages.AdminModel>
    {
    }
}
#pragma warning restore 1591
