using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ElvaDex.Mobile.Doctor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchFilterPage : ContentPage
    {
    }
}
