/*
 * Caches one localized string in a static property, loaded through the IResourceService from
 * Xamarin's DependencyService.
 */
using System.Threading.Tasks;
using Xamarin.Forms;
using ElvaDex.Mobile.Patient.Services;

namespace ElvaDex.Mobile.Patient.Models
{
  public static class ResourceStore
  {
    public static string ReportUnavailable { get; set; }

    public static async Task RefreshAsync(string culture)
    {
      try
      {
        var resourceService = DependencyService.Get<IResourceService>();

        var reportUnavailable = await resourceService.Get("ReportUnavailable", culture);
        // A null or empty result keeps the previous value, and any exception is swallowed. A
        // failed refresh therefore leaves ReportUnavailable unchanged, or null if it was never
        // loaded.
        if (reportUnavailable != null && !string.IsNullOrEmpty(reportUnavailable.Value))
        {
          ReportUnavailable = reportUnavailable.Value;
        }
      }
      catch (System.Exception)
      {
      }
    }
  }
}
