/*
 * Supplies Android-specific services to shared code: client identifiers, the installed app
 * version, a share sheet, the asset base URL and process exit. Share is the main path. It picks
 * the payload from what is given, trying an image first, then a PDF path, then plain text. Any
 * file is written into a scratch folder obtained from GetFileName, exposed through a FileProvider
 * URI, and handed to a chooser. GetFileName empties that scratch folder on every call through
 * DeleteDirectory, so only the file from the latest share remains there.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.OS;
using AndroidX.Core.Content;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Droid.Services
{
    /// <summary>
    /// Derives from Activity so the instance itself can be passed as the Android context when Share
    /// decodes an image.
    /// </summary>
    public class SystemService : Activity, ISystemService
    {
        public static void Init()
        {

        }

        public string UserAgent()
        {
            return RaltaBex.UserAgent;
        }

        public string ClientId()
        {
            return RaltaBex.ClientId;
        }

        /// <summary>
        /// Builds a string such as "2.1.0 (57)" from the package's version name and version code; a
        /// Java exception during the lookup yields an empty string.
        /// </summary>
        public string Version()
        {
            try
            {
                string versionName = Platform.AppContext.ApplicationContext.PackageManager.GetPackageInfo(Platform.AppContext.ApplicationContext.PackageName, 0).VersionName;
                string str = " (";
                int versionCode = Platform.AppContext.ApplicationContext.PackageManager.GetPackageInfo(Platform.AppContext.ApplicationContext.PackageName, 0).VersionCode;
                return versionName + str + versionCode.ToString() + ")";
            }
            catch (Java.Lang.Exception ex)
            {
                
            }

            return string.Empty;
        }

        public async Task Share(string message, Xamarin.Forms.ImageSource image, string data = null)
        {
            Intent intent = new Intent(Intent.ActionSend);
            // NewTask lets the chooser start from the Forms context, which need not be an
            // activity, and GrantReadUriPermission lets the receiving app read the FileProvider
            // URI.
            intent.AddFlags(ActivityFlags.NewTask);
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
            intent.PutExtra(Intent.ExtraText, message);
            intent.PutExtra(Intent.ExtraSubject, RaltaBex.ElvaDexServer.Name);

            if (image != null)
            {
                intent.SetType("image/png");

                // This service instance is the context used to decode the image source into a
                // bitmap.
                Bitmap img = await RaltaBex.GetHandler(image).LoadImageAsync(image, this);
                string _path = GetFileName(".png");

                using (FileStream fileStream = System.IO.File.OpenWrite(_path))
                {
                    img.Compress(Bitmap.CompressFormat.Png, 100, fileStream);
                }

                // The authority is the package name plus ".fileprovider" and must match a provider
                // the app declares, or GetUriForFile throws.
                intent.PutExtra(Intent.ExtraStream, FileProvider.GetUriForFile(Xamarin.Forms.Forms.Context, Xamarin.Forms.Forms.Context.PackageName + ".fileprovider", new Java.IO.File(_path)));
                Xamarin.Forms.Forms.Context.StartActivity(Intent.CreateChooser(intent, AlertTitles.ShareImage));
            }
            else if(!string.IsNullOrEmpty(data))
            {
                intent.SetType("application/pdf");

                // data is read as a file path, and its bytes are copied to a fresh scratch file so
                // that the shared URI points into the scratch folder.
                var byteArray = System.IO.File.ReadAllBytes(data);
                var path = GetFileName(".pdf");

                System.IO.File.WriteAllBytes(path, byteArray);

                var uri = FileProvider.GetUriForFile(Xamarin.Forms.Forms.Context, Xamarin.Forms.Forms.Context.PackageName + ".fileprovider", new Java.IO.File(path));

                intent.PutExtra(Intent.ExtraStream, uri);
                Xamarin.Forms.Forms.Context.StartActivity(Intent.CreateChooser(intent, AlertTitles.ShareDocument));
            }
            else
            {
                // With neither an image nor data, only the message text and subject are shared.
                intent.SetType("text/plain");
                Xamarin.Forms.Forms.Context.StartActivity(Intent.CreateChooser(intent, AlertTitles.ShareLink));
            }
        }

        public Task<bool> RequestPhotoAccess()
        {
            return null;
        }

        public void OpenPhotoAccessSetting()
        {
        }

        public string GetBaseUrl()
        {
            // Android serves files bundled in the app's assets folder under this URL prefix.
            return "file:///android_asset/";
        }

        /// <summary>
        /// Returns a new unique path in Documents/cache/&lt;PackageName&gt; on public external
        /// storage after clearing that folder's earlier contents. Errors while clearing are
        /// ignored, so a file that cannot be deleted does not stop a new name from being issued.
        /// </summary>
        private string GetFileName(string extension)
        {
            string dirPath = global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryDocuments).AbsolutePath;
            dirPath = System.IO.Path.Combine(dirPath, "cache");
            dirPath = System.IO.Path.Combine(dirPath, RaltaBex.PackageName);

            try
            {
                if (Directory.Exists(dirPath))
                {
                    DeleteDirectory(dirPath, false);
                }
            }
            catch (Exception e)
            {

            }

            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }
            
            // A fresh GUID makes a clash with an existing file very unlikely, so the delete below
            // rarely runs.
            string fileName = System.IO.Path.Combine(dirPath, System.Guid.NewGuid().ToString() + extension);

            try
            {
                if (File.Exists(fileName))
                {
                    global::System.IO.File.Delete(fileName);
                }
            }
            catch (Exception e)
            {

            }

            return fileName;
        }

        public void CloseApplication()
        {
            // Killing its own process ends the app at once, without the normal activity shutdown.
            global::Android.OS.Process.KillProcess(global::Android.OS.Process.MyPid());
        }

        /// <summary>
        /// Recursively deletes every file and subfolder under target_dir. The folder itself is
        /// removed only when deleteCurrentDir is true, which holds for every nested call but not
        /// for the top call from GetFileName.
        /// </summary>
        void DeleteDirectory(string target_dir, bool deleteCurrentDir)
        {
            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);

            foreach (string file in files)
            {
                // Resetting attributes to Normal clears a read-only flag that would otherwise make
                // the delete fail.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir, true);
            }

            if (deleteCurrentDir)
            {
                // A non-recursive delete suffices here because the folder was emptied above.
                Directory.Delete(target_dir, false);
            }
        }
    }
}
