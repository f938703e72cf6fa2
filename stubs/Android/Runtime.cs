// Stand-in for Mono.Android's Android.Runtime: the attributes and JNI types the app's bindings name.
using System;
using System.Collections.Generic;

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) { Name = name; }
        public RegisterAttribute(string name, string signature, string connector) { Name = name; Signature = signature; Connector = connector; }
        public string Name { get; }
        public string Signature { get; }
        public string Connector { get; }
        public bool DoNotGenerateAcw { get; set; }
    }

    public interface IJavaObject : IDisposable
    {
        IntPtr Handle { get; }
    }

    // Names the generated resource id class (Resources maps ids to names from it).
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) { FullName = fullName; }
        public string FullName { get; }
        public bool IsApplication { get; set; }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class PreserveAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(Exception e) { Exception = e; }
        public Exception Exception { get; }
    }

    public static class AndroidEnvironment
    {
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        // The host calls this with an exception that escaped a UI message or a lifecycle call;
        // false when no handler took it.
        public static bool RaiseUnhandled(Exception e)
        {
            var h = UnhandledExceptionRaiser;
            if (h == null) return false;
            var args = new RaiseThrowableEventArgs(e);
            h(null, args);
            return true;
        }
    }

    // The JNI handle table: each handle stands for a managed value (a string, an array or a peer
    // object), as a JNI reference stands for a Java object.
    public static partial class JNIEnv
    {
        private static readonly object gate = new object();
        private static long next = 0x10000;
        private static readonly Dictionary<IntPtr, object> locals = new Dictionary<IntPtr, object>();
        private static readonly Dictionary<IntPtr, WeakReference<object>> peers = new Dictionary<IntPtr, WeakReference<object>>();

        private static IntPtr NextHandle() => new IntPtr(System.Threading.Interlocked.Add(ref next, 8));

        // A handle for a new peer object, held weakly.
        public static IntPtr RegisterPeer(object peer)
        {
            var h = NextHandle();
            BindPeer(h, peer);
            return h;
        }

        public static void BindPeer(IntPtr handle, object peer)
        {
            lock (gate)
            {
                locals.Remove(handle);
                peers[handle] = new WeakReference<object>(peer);
            }
        }

        public static void ReleasePeer(IntPtr handle)
        {
            lock (gate) peers.Remove(handle);
        }

        // A local handle for any value, held until DeleteLocalRef.
        public static IntPtr NewLocalRef(object value)
        {
            if (value == null) return IntPtr.Zero;
            var h = NextHandle();
            lock (gate) locals[h] = value;
            return h;
        }

        public static object Resolve(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return null;
            lock (gate)
            {
                if (locals.TryGetValue(handle, out var v)) return v;
                if (peers.TryGetValue(handle, out var w) && w.TryGetTarget(out var p)) return p;
            }
            return null;
        }

        public static void DeleteLocalRef(IntPtr handle)
        {
            lock (gate) locals.Remove(handle);
        }

        public static IntPtr NewString(string text) => NewLocalRef(text);

        public static string GetString(IntPtr handle, JniHandleOwnership transfer)
        {
            var s = Resolve(handle);
            if (transfer == JniHandleOwnership.TransferLocalRef) DeleteLocalRef(handle);
            return s?.ToString();
        }

        // The table keeps its own copy of an array, as a Java array is apart from the managed one.
        public static IntPtr NewArray<T>(T[] array) => array == null ? IntPtr.Zero : NewLocalRef(array.Clone());

        public static void CopyArray<T>(IntPtr handle, T[] destination)
        {
            if (Resolve(handle) is T[] src && destination != null)
                System.Array.Copy(src, destination, System.Math.Min(src.Length, destination.Length));
        }

        public static System.Array GetArray(IntPtr handle, JniHandleOwnership transfer, Type elementType)
        {
            var a = Resolve(handle) as System.Array;
            if (transfer == JniHandleOwnership.TransferLocalRef) DeleteLocalRef(handle);
            return (System.Array)a?.Clone();
        }

        public static IntPtr ToLocalJniHandle(IJavaObject value) => NewLocalRef(value);
    }

    public static partial class JavaObjectExtensions
    {
        // The elements of a Java array held by a Java object (e.g. a message's byte[] payload).
        public static T[] ToArray<T>(this Java.Lang.Object value)
        {
            if (value is JavaArray<T> ja) return ja.ToArray();
            return null;
        }
    }

    // A Java array wrapped as a Java object: a list of its elements.
    public partial class JavaArray<T> : JavaList<T>
    {
        public JavaArray(IEnumerable<T> values) : base(values) { }

        public static JavaArray<T> FromJniHandle(IntPtr handle, JniHandleOwnership transfer)
        {
            var v = JNIEnv.Resolve(handle);
            if (transfer == JniHandleOwnership.TransferLocalRef) JNIEnv.DeleteLocalRef(handle);
            if (v == null) return null;
            return v as JavaArray<T> ?? new JavaArray<T>((IEnumerable<T>)v);
        }

        public T[] ToArray()
        {
            var a = new T[Count];
            CopyTo(a, 0);
            return a;
        }
    }

    public partial class JavaList<T> : Java.Lang.Object, IList<T>
    {
        private readonly List<T> items;
        public JavaList() : this(null) { }
        protected JavaList(IEnumerable<T> values) { items = new List<T>(values ?? new T[0]); }
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public int Count => items.Count;
        public bool IsReadOnly => false;
        public void Add(T item) => items.Add(item);
        public void Clear() => items.Clear();
        public bool Contains(T item) => items.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
        public int IndexOf(T item) => items.IndexOf(item);
        public void Insert(int index, T item) => items.Insert(index, item);
        public bool Remove(T item) => items.Remove(item);
        public void RemoveAt(int index) => items.RemoveAt(index);
    }
}
