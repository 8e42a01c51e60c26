// Stand-in for Mono.Android's Java.Lang (Object, Exception), Java.IO.File and Java.Util.Locale.
using System;
using System.Globalization;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Always zero in this stub, and Dispose releases nothing, unlike Mono.Android, where the
        /// handle is the JNI reference to the Java object that Dispose frees.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { }
    }

    public class Throwable : System.Exception
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
        public Throwable(string message, System.Exception inner) : base(message, inner) { }
    }

    public class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
        public Exception(string message, System.Exception inner) : base(message, inner) { }
    }

    public class RuntimeException : Exception { public RuntimeException(string message) : base(message) { } }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        /// <summary>
        /// The path is made absolute at once, so Path gives the full path, unlike Java, where
        /// getPath keeps the path as given.
        /// </summary>
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
        public File(File dir, string name) : this(System.IO.Path.Combine(dir.AbsolutePath, name)) { }
        public File(string dir, string name) : this(System.IO.Path.Combine(dir, name)) { }
        public string AbsolutePath { get; }
        public string Path => AbsolutePath;
        public string Name => System.IO.Path.GetFileName(AbsolutePath);
        public bool Exists() => System.IO.File.Exists(AbsolutePath) || System.IO.Directory.Exists(AbsolutePath);
        public bool IsDirectory => System.IO.Directory.Exists(AbsolutePath);
        public long Length() => System.IO.File.Exists(AbsolutePath) ? new System.IO.FileInfo(AbsolutePath).Length : 0;
        /// <summary>
        /// Always returns true, unlike Java, which returns false when the directory already exists
        /// or cannot be made.
        /// </summary>
        public bool Mkdirs() { System.IO.Directory.CreateDirectory(AbsolutePath); return true; }
        /// <summary>
        /// A directory is deleted with all its contents here, unlike Java, where deleting a
        /// directory that is not empty fails and returns false.
        /// </summary>
        public bool Delete()
        {
            if (System.IO.File.Exists(AbsolutePath)) System.IO.File.Delete(AbsolutePath);
            else if (System.IO.Directory.Exists(AbsolutePath)) System.IO.Directory.Delete(AbsolutePath, true);
            else return false;
            return true;
        }
        public override string ToString() => AbsolutePath;
    }
}

namespace Java.Util
{
    public class Locale : Java.Lang.Object
    {
        public Locale(string language, string country = "") { Language = language; Country = country ?? ""; }
        public string Language { get; }
        public string Country { get; }
        /// <summary>The device's language: the host's current culture, or en_US when that is the invariant one.</summary>
        public static Locale Default
        {
            get
            {
                var c = CultureInfo.CurrentCulture;
                if (string.IsNullOrEmpty(c.Name)) return new Locale("en", "US");
                var parts = c.Name.Split('-');
                return new Locale(parts[0], parts.Length > 1 ? parts[parts.Length - 1] : "");
            }
        }
        public override string ToString() => Country.Length > 0 ? Language + "_" + Country : Language;
    }
}
