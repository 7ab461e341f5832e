/*
 * Fills shared header fields on view models and carries a view model across requests as JSON in
 * TempData.
 */
#nullable disable
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;
using MeldaRix.StorageCenter.Web.Configuration.Models;
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;

namespace MeldaRix.StorageCenter.Web.Configuration.Utils
{
    public class ViewUtils
    {
        public static void SetBasicViewModelProperties<T>(T model, string headerTitle, string title, string description) where T : BaseViewModel
        {
            model.HeaderTitle = headerTitle;
            model.Title = title;
            model.Description = description;
        }

        public static T GetModelState<T>(ITempDataDictionary tempData) where T : BaseViewModel
        {
            // Both methods share the "viewModel" key. A missing entry returns default, which is
            // null for these class types.
            var modelState = tempData["viewModel"]?.ToString();
            return modelState == null ? default : JsonConvert.DeserializeObject<T>(modelState);
        }

        public static void SetModelState<T>(ITempDataDictionary tempData, T model) where T : BaseViewModel
        {
            // The model is stored as JSON text, so reading it back produces a new object rather
            // than the original instance.
            tempData["viewModel"] = JsonConvert.SerializeObject(model);
        }
    }
}
