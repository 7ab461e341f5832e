/*
 * Helpers that fill a view model's header texts and carry a view model across requests as a JSON
 * string in TempData under the key "viewModel".
 */
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;

namespace MeldaRix.StorageCenter.Web.Configuration.Utils;

public class ViewUtils
{
    public static void SetBasicViewModelProperties<T>(T model, string headerTitle, string title, string description)
        where T : BaseViewModel
    {
        model.HeaderTitle = headerTitle;
        model.Title = title;
        model.Description = description;
    }

    public static T GetModelState<T>(ITempDataDictionary tempData) where T : BaseViewModel
    {
        string viewModelStr = tempData["viewModel"]?.ToString();
        // A missing key gives null, so callers must handle having no saved model.
        if (viewModelStr == null)
            return null;

        // Deserializing produces a new instance whose type is the T given here, not necessarily
        // the type that was saved.
        return JsonConvert.DeserializeObject<T>(viewModelStr);
    }

    public static void SetModelState<T>(ITempDataDictionary tempData, T model) where T : BaseViewModel
    {
        string viewModelStr = JsonConvert.SerializeObject(model);
        tempData["viewModel"] = viewModelStr;
    }
}
