// Stand-in for the Android host: the Java base types the app touches (objects, exceptions, files).
namespace Java.Lang
{
    /// <summary>Base of every Java-side object; disposing releases nothing here.</summary>
    public class Object : IDisposable
    {
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }

    public class Exception : System.Exception
    {
        public Exception() { }
        public Exception(string? message) : base(message) { }
    }

    public class UnsupportedOperationException : Exception
    {
        public UnsupportedOperationException() { }
        public UnsupportedOperationException(string? message) : base(message) { }
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException() { }
        public IOException(string? message) : base(message) { }
    }

    public class FileNotFoundException : IOException
    {
        public FileNotFoundException() { }
        public FileNotFoundException(string? message) : base(message) { }
    }

    public class File : Java.Lang.Object
    {
        public File(string path) => AbsolutePath = System.IO.Path.GetFullPath(path);
        public File(File? parent, string child) : this(parent is null ? child : System.IO.Path.Combine(parent.AbsolutePath, child)) { }
        public string AbsolutePath { get; }
        /// <summary>Links are resolved where the path exists; a path not made yet is its own canonical path.</summary>
        public string CanonicalPath => System.IO.Path.Exists(AbsolutePath) ? new FileInfo(AbsolutePath).ResolveLinkTarget(true)?.FullName ?? AbsolutePath : AbsolutePath;
    }
}
