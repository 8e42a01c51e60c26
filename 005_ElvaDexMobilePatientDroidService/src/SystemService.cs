/*
 * Android-side platform helpers cover app identity and version, screen density, sharing text or an
 * image through the system chooser, composing e-mail, and ending the process. Image sharing first
 * writes a PNG through GetFileName, which prepares a scratch file under the public Documents
 * folder. It then exposes that file to the receiving app as a FileProvider content URI. Choosers
 * are started from the application context rather than an activity, so each carries the NewTask
 * flag.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Xamarin.Essentials;
using Xamarin.Forms;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;
using Android.App;
using Path = System.IO.Path;

namespace ElvaDex.Mobile.Patient.Droid.Services
{
    public class SystemService : Activity, ISystemService
    {
        public new static void Init()
        {
        }

        public string UserAgent()
        {
            return RaltaBex.UserAgent;
        }

        public string ClientId()
        {
            return Cores.RaltaBex.ClientId;
        }

        /// <summary>
        /// Builds "name (code)" from the package info; e.g. VersionName "2.1" with VersionCode 14
        /// gives "2.1 (14)". Any failure in the lookup yields an empty string instead of an
        /// exception.
        /// </summary>
        public string Version()
        {
            try
            {
                var versionString = Platform.AppContext.ApplicationContext.PackageManager.GetPackageInfo(Platform.AppContext.ApplicationContext.PackageName, 0).VersionName;
                versionString = versionString + " (" + Platform.AppContext.ApplicationContext.PackageManager.GetPackageInfo(Platform.AppContext.ApplicationContext.PackageName, 0).VersionCode + ")";
                return versionString;
            }
            catch (Exception)
            {
            }

            return "";
        }

        /// <summary>
        /// Density is the pixel-per-dp factor, e.g. 3.0 where one density-independent pixel spans
        /// three physical pixels.
        /// </summary>
        public float Scale()
        {
            return Platform.AppContext.Resources.DisplayMetrics.Density;
        }

        public async Task Share(string message, ImageSource image)
        {
            var context = global::Android.App.Application.Context;
            var intent = new Intent(Intent.ActionSend);
            intent.AddFlags(ActivityFlags.NewTask);
            // Lets the app that receives the intent read the content URI attached below without
            // needing storage access of its own.
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
            intent.PutExtra(Intent.ExtraSubject, Cores.RaltaBex.ApplicationName);
            intent.PutExtra(Intent.ExtraText, message);

            var titleString = string.Empty;
            // With an image the intent carries a PNG file and the image-share title; without one
            // it is plain text with the link-share title.
            if (image != null)
            {
                intent.SetType("image/png");
                var bitmap = await RaltaBex.GetHandler(image).LoadImageAsync(image, this);
                var filePath = GetFileName(".png");
                // The using block closes the stream, so the bitmap is fully written before its URI
                // is handed to another app.
                using (FileStream fs = File.OpenWrite(filePath))
                {
                    bitmap.Compress(Bitmap.CompressFormat.Png, 100, fs);
                }

                // The authority is the package name plus ".fileprovider"; it has to match a
                // provider declared in the app manifest, or GetUriForFile throws.
                intent.PutExtra(Intent.ExtraStream, AndroidX.Core.Content.FileProvider.GetUriForFile(context, context.PackageName + ".fileprovider", new Java.IO.File(filePath)));
                titleString = AlertTitles.ShareImage;
            }
            else
            {
                intent.SetType("text/plain");
                titleString = AlertTitles.ShareLink;
            }

            var chooserIntent = Intent.CreateChooser(intent, titleString);
            chooserIntent.SetFlags(ActivityFlags.ClearWhenTaskReset | ActivityFlags.NewTask);
            context.StartActivity(chooserIntent);
        }

        public Task<bool> RequestPhotoAccess()
        { 
            return null;
        }

        public void OpenPhotoAccessSetting()
        {
        }

        public void SendEmail(string subject, string message)
        {
            var intent = new Intent(Intent.ActionSend);
            // The rfc822 type limits the chooser to apps that handle e-mail messages.
            intent.SetType("message/rfc822");
            intent.PutExtra(Intent.ExtraSubject, subject);
            intent.PutExtra(Intent.ExtraText, message);
            // NewTask is needed because the chooser is started from the application context, not an
            // activity.
            Platform.AppContext.StartActivity(Intent.CreateChooser(intent, AlertTitles.Email).AddFlags(ActivityFlags.NewTask));
        }

        string GetFileName(string extension)
        {
            // Files go to Documents/cache/<PackageName>/ on shared storage, each named by a fresh
            // Guid plus the given extension.
            var internalDir = global::Android.OS.Environment.GetExternalStoragePublicDirectory("Documents").AbsolutePath;
            internalDir = Path.Combine(internalDir, "cache");
            internalDir = Path.Combine( internalDir, Cores.RaltaBex.PackageName);
            try
            {
                // The folder is deleted and recreated before each new file, so only the latest
                // shared image remains. Failures are ignored and the path is returned anyway,
                // leaving OpenWrite to fail if the folder could not be made.
                if (Directory.Exists(internalDir))
                {
                    Directory.Delete(internalDir, true);
                }
                Directory.CreateDirectory(internalDir);
            }
            catch (Exception) { }

            return Path.Combine(internalDir, Guid.NewGuid().ToString() + extension);
        }

        public void CloseApplication()
        {
            // Kills the app's own process at once; no activity lifecycle callbacks run first.
            global::Android.OS.Process.KillProcess(global::Android.OS.Process.MyPid());
        }
    }
}
