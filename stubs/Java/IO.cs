// Stand-in for Mono.Android's Java.IO: a file path.
using System;

namespace Java.IO
{
    public partial class File : Java.Lang.Object
    {
        public File(string pathname) { Path = pathname ?? ""; }

        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
        public override string ToString() => Path;
    }

    public partial class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message) { }
    }

    public partial class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message) : base(message) { }
    }

    // An open file as a descriptor: the stand-in keeps its path.
    public sealed partial class FileDescriptor : Java.Lang.Object
    {
        public FileDescriptor(string path) { Path = path; }
        public string Path { get; }
    }
}
