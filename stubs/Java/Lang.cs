// Stand-in for Mono.Android's Java.Lang: the Java base object and the classes the app names.
using System;
using Android.Runtime;

namespace Java.Lang
{
    public partial class Object : IJavaObject
    {
        public Object() { }
        public Object(IntPtr handle, JniHandleOwnership transfer) { Handle = handle; }
        public IntPtr Handle { get; protected set; }
        public virtual void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { }
    }
}
