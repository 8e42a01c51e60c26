namespace ElvaDex.Mobile.Patient.Droid.Services
{
    using ElvaDex.Mobile.Patient.Cores;
    using ElvaDex.Mobile.Patient.Droid.Security;
    using ElvaDex.Mobile.Patient.Models;
    using ElvaDex.Mobile.Patient.Services;

    using Xamarin.Essentials;

    /// <summary>
    /// The security key service.
    /// </summary>
    public class SecurityKeyService : ISecurityKeyService
    {
        /// <summary>
        /// The set.
        /// </summary>
        /// <param name="setting">
        /// The setting.
        /// </param>
        /// <param name="token">
        /// The token.
        /// </param>
        public void Set(SettingsEnum setting, string token)
        {
            var helper = new KeyStoreHelper(Platform.AppContext);
            // The alias is the package name with its dots removed, a hyphen, then the setting
            // name, so package "a.b" and setting Token give "ab-Token". Get and Delete must build
            // the identical alias or they will miss the entry.
            helper.Save(
                token,
                $"{RaltaBex.PackageName.Replace(".", string.Empty)}-{setting}");
        }

        /// <summary>
        /// The delete.
        /// </summary>
        /// <param name="setting">
        /// The setting.
        /// </param>
        public void Delete(SettingsEnum setting)
        {
            // Any failure while deleting is swallowed, so callers cannot tell a removed entry from
            // one that was never there.
            try
            {
                var helper = new KeyStoreHelper(Platform.AppContext);
                helper.Delete($"{RaltaBex.PackageName.Replace(".", string.Empty)}-{setting}");
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// The get.
        /// </summary>
        /// <param name="setting">
        /// The setting.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public string Get(SettingsEnum setting)
        {
            // A new helper is built on every call, so nothing is cached between Set, Get and
            // Delete.
            var helper = new KeyStoreHelper(Platform.AppContext);
            return helper.GetSecret($"{RaltaBex.PackageName.Replace(".", string.Empty)}-{setting}");
        }
    }
}
