using Acr.UserDialogs;
using FreshMvvm;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Cores.HubManager;
using ElvaDex.Mobile.Doctor.Droid;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.PageModels;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;
using ElvaDex.Mobile.Doctor.Utils;

namespace ElvaDex.Mobile.Doctor.Pages
{
	public partial class StudyPage : ContentPage
	{
		/// <summary>
		/// Page whose layout comes entirely from InitializeComponent in StudyPage.cs; the constructor
		/// only builds that tree.
		/// </summary>
		public StudyPage()
		{
			InitializeComponent();
		}
	}
}
