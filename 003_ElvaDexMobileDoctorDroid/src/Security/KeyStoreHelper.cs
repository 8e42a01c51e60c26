/*
 * Persists string secrets in a password-protected Java KeyStore file in the app's private storage,
 * keyed by a service id. The constructor loads that file, or starts an empty store through a JNI
 * call to load when the file is missing. Save and Delete change the in-memory store and then
 * rewrite the whole file. Each secret is wrapped as a RAW SecretKey entry holding its UTF-8 bytes,
 * and GetSecret turns those bytes back into a string.
 */
using System;
using System.IO;
using System.Text;
using Android.App;
using Android.Content;
using Android.Runtime;
using Java.Security;
using Javax.Crypto;
using static ElvaDex.Mobile.Doctor.Cores.RaltaBex;

namespace ElvaDex.Mobile.Doctor.Droid.Security
{
    public class KeyStoreHelper
    {
        /// <summary>
        /// Static, so every instance in the process takes the same lock around reading and writing
        /// the file.
        /// </summary>
        private static readonly object fileLock = new object();
        /// <summary>
        /// The same characters protect the file as a whole and, through prot, each entry.
        /// </summary>
        private static readonly char[] Password = KeyChainKey.ToCharArray();
        private string FileName = $"{PackageName}Account";

        public KeyStoreHelper(Context context)
        {
            this.context = context;
            ks = KeyStore.GetInstance(KeyStore.DefaultType);
            prot = new KeyStore.PasswordProtection(Password);

            try
            {
                // Load the key store, if it exists.
                lock (fileLock)
                {
                    // A missing file raises Java.IO.FileNotFoundException, handled below. Any
                    // other load failure propagates out of the constructor.
                    using (Stream stream = context.OpenFileInput(FileName))
                        ks.Load(stream, Password);
                }
            }
            catch (Java.IO.FileNotFoundException)
            {
                // If it doesn't exist, create an empty key store.
                LoadEmptyKeyStore(Password);
            }
        }
        private Context context;
        private KeyStore ks;
        private KeyStore.PasswordProtection prot;
        /// <summary>
        /// JNI method id for KeyStore.load, looked up on the first empty load and cached for all
        /// later instances.
        /// </summary>
        private static IntPtr id_load_Ljava_io_InputStream_arrayC;

        public string GetSecret(string serviceId)
        {
            try
            {
                // Try to find the secret that matches the given serviceId.
                var aliases = ks.Aliases();

                // Scans every alias and returns the first secret-key entry whose alias ends with
                // serviceId. For example, "token" would match both "token" and "refreshtoken",
                // whichever comes first.
                while (aliases.HasMoreElements)
                {
                    var alias = aliases.NextElement().ToString();

                    if (!alias.EndsWith(serviceId))
                        continue;

                    // Entries of other kinds give null here and are skipped.
                    var key = ks.GetEntry(alias, prot) as KeyStore.SecretKeyEntry;

                    if (key != null)
                    {
                        var keyBytes = key.SecretKey.GetEncoded();
                        var value = Encoding.UTF8.GetString(keyBytes);
                        return value;
                    }
                }
            }
            catch (Exception)
            {
            }

            // An empty string means either no match or an exception during the lookup.
            return string.Empty;
        }

        public void Save(string secret, string serviceId)
        {
            // Create an object to store the secret and add it to the store.
            var mobileCredentials = new SecretAccount(secret);
            var entry = new KeyStore.SecretKeyEntry(mobileCredentials);
            // The alias is exactly serviceId, and SetEntry replaces any entry already stored under
            // it.
            ks.SetEntry(serviceId, entry, prot);

            // Save the file.
            Save();
        }
        public void Delete(string serviceId)
        {
            ks.DeleteEntry(serviceId);
            Save();
        }

        private void Save()
        {
            lock (fileLock)
            {
                // Private mode replaces the file, so the full current store is written each time.
                using (Stream stream = context.OpenFileOutput(FileName, FileCreationMode.Private))
                    ks.Store(stream, Password);
            }
        }

        private void LoadEmptyKeyStore(char[] password)
        {
            // The signature (InputStream, char[]) returning void selects load(InputStream,
            // char[]).
            if (id_load_Ljava_io_InputStream_arrayC == IntPtr.Zero)
                id_load_Ljava_io_InputStream_arrayC = JNIEnv.GetMethodID(
                        ks.Class.Handle,
                        "load",
                        "(Ljava/io/InputStream;[C)V");

            // A null stream makes Java's KeyStore.load initialise a new empty store.
            IntPtr p0 = IntPtr.Zero;
            IntPtr native_password = JNIEnv.NewArray(password);
            JNIEnv.CallVoidMethod(
                    ks.Handle,
                    id_load_Ljava_io_InputStream_arrayC,
                    new JValue(p0),
                    new JValue(native_password));
            JNIEnv.DeleteLocalRef(p0);
            if (password != null)
            {
                // Copies the Java array back into the managed password array, then frees the local
                // reference.
                JNIEnv.CopyArray(native_password, password);
                JNIEnv.DeleteLocalRef(native_password);
            }
        }

        // http://developer.android.com/reference/javax/crypto/SecretKey.html
        private class SecretAccount : Java.Lang.Object, ISecretKey
        {
            /// <summary>
            /// Holds the secret as UTF-8 bytes, which GetEncoded returns and GetSecret decodes
            /// again.
            /// </summary>
            public SecretAccount(string secret)
            {
                bytes = Encoding.UTF8.GetBytes(secret);
            }
            private byte[] bytes;
            public byte[] GetEncoded()
            {
                return bytes;
            }
            public string Algorithm
            {
                get { return "RAW"; }
            }
            public string Format
            {
                get { return "RAW"; }
            }
        }
    }
}
