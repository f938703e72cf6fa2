// Stand-in for Mono.Android's Java.Lang: the Java base object and the classes the app names.
using System;
using System.Collections.Generic;
using System.Reflection;
using Android.Runtime;

namespace Java.Lang
{
    public partial class Object : IJavaObject
    {
        // A new object gets a handle of its own in the handle table, as a Java peer would.
        public Object() { Handle = JNIEnv.RegisterPeer(this); }
        public Object(IntPtr handle, JniHandleOwnership transfer) { SetHandle(handle, transfer); }
        public IntPtr Handle { get; protected set; }
        /// <summary>
        /// Unlike Mono.Android, which asks the Java VM for the object's class, this stub builds the
        /// Class from the managed type, or from the boxed value's type for a box.
        /// </summary>
        public Class Class => Class.ForType(this is Reflect.JavaObjectBox box ? box.Value.GetType() : GetType());

        protected void SetHandle(IntPtr value, JniHandleOwnership transfer)
        {
            Handle = value;
            if (value != IntPtr.Zero) JNIEnv.BindPeer(value, this);
        }

        public static T GetObject<T>(IntPtr handle, JniHandleOwnership transfer) where T : class, IJavaObject
        {
            var o = JNIEnv.Resolve(handle);
            // A stand-in's Java object without a peer gets one, as the runtime wraps it
            if (o != null && !(o is T)) o = Java.Interop.JavaSide.Wrap(o, typeof(T));
            if (transfer == JniHandleOwnership.TransferLocalRef) JNIEnv.DeleteLocalRef(handle);
            return o as T;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (Handle != IntPtr.Zero)
            {
                JNIEnv.ReleasePeer(Handle);
                Handle = IntPtr.Zero;
            }
        }

        public static implicit operator Object(bool value) => new Boolean(value);
        public static implicit operator Object(int value) => new Integer(value);
        public static explicit operator int(Object value) =>
            value is Integer i ? i.IntValue() : throw new InvalidCastException("Unable to convert instance of type '" + value?.GetType().FullName + "' to type 'java.lang.Integer'.");
    }

    public partial class Throwable
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
        public Throwable(string message, System.Exception inner) : base(message, inner) { }
    }

    public partial class Exception
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }

    public partial class RuntimeException
    {
        public RuntimeException() { }
        public RuntimeException(string message) : base(message) { }
    }

    public partial class SecurityException : RuntimeException
    {
        public SecurityException() { }
        public SecurityException(string message) : base(message) { }
    }

    public partial class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message) { }
    }

    public partial class NoSuchFieldException : Exception
    {
        public NoSuchFieldException(string message) : base(message) { }
    }

    public partial class NoSuchMethodException : Exception
    {
        public NoSuchMethodException(string message) : base(message) { }
    }

    public partial interface IRunnable : IJavaObject
    {
        void Run();
    }

    // A runnable that calls a managed action.
    public partial class Runnable : Object, IRunnable
    {
        private readonly Action action;
        public Runnable(Action handler) { action = handler; }
        public virtual void Run() { action?.Invoke(); }
    }

    public partial class Thread
    {
        public partial interface IUncaughtExceptionHandler : IJavaObject
        {
            void UncaughtException(Thread thread, Throwable ex);
        }

        // The host hands an exception that nothing caught on a thread to this handler.
        public static IUncaughtExceptionHandler DefaultUncaughtExceptionHandler { get; set; }

        public Thread() { }
        public virtual void Run() { }
    }

    public partial interface ICharSequence : IJavaObject
    {
    }

    public partial class Integer : Object
    {
        private readonly int value;
        public Integer(int value) { this.value = value; }
        public static Integer ValueOf(int i) => new Integer(i);
        public int IntValue() => value;
        public override string ToString() => value.ToString();
        public override bool Equals(object obj) => obj is Integer i && i.value == value;
        public override int GetHashCode() => value;
    }

    public partial class Boolean : Object
    {
        private readonly bool value;
        public Boolean(bool value) { this.value = value; }
        // The class object of the primitive boolean, as Java reflection names it.
        public static Class Type => Class.ForType(typeof(bool));
        public override string ToString() => value ? "true" : "false";
        public static explicit operator bool(Boolean value) => value.value;
    }

    public static partial class Math
    {
        public static int Min(int a, int b) => System.Math.Min(a, b);
        public static long Min(long a, long b) => System.Math.Min(a, b);
        public static float Min(float a, float b) => System.Math.Min(a, b);
        public static double Min(double a, double b) => System.Math.Min(a, b);
        public static int Max(int a, int b) => System.Math.Max(a, b);
        public static long Max(long a, long b) => System.Math.Max(a, b);
        public static float Max(float a, float b) => System.Math.Max(a, b);
        public static double Max(double a, double b) => System.Math.Max(a, b);
        public static double Ceil(double a) => System.Math.Ceiling(a);
        public static double Floor(double a) => System.Math.Floor(a);
    }

    // Java reflection over the managed class: fields and methods are found by their Java names
    // (a method's first letter is upper-cased, as the bindings name them).
    public sealed partial class Class : Object
    {
        private static readonly Dictionary<System.Type, Class> classes = new Dictionary<System.Type, Class>();
        public System.Type Type { get; }
        private Class(System.Type type) { Type = type; }

        public static Class ForType(System.Type type)
        {
            lock (classes)
            {
                if (!classes.TryGetValue(type, out var c)) classes[type] = c = new Class(type);
                return c;
            }
        }

        /// <summary>
        /// Unlike Java, which gives a Java class name such as java.lang.String, this stub gives the
        /// managed type's full name.
        /// </summary>
        public string Name => Type.FullName;

        public Reflect.Field GetDeclaredField(string name)
        {
            // Unlike Java's getDeclaredField, which looks only in the class itself, this stub also
            // searches every base type.
            for (var t = Type; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (f != null) return new Reflect.Field(f);
            }
            throw new NoSuchFieldException(name);
        }

        public Reflect.Method GetDeclaredMethod(string name, params Class[] parameterTypes)
        {
            // Unlike Java's getDeclaredMethod, this stub upper-cases the first letter to find the
            // C# method and also searches base types.
            var managed = char.ToUpperInvariant(name[0]) + name.Substring(1);
            var types = System.Array.ConvertAll(parameterTypes ?? new Class[0], c => c.Type);
            for (var t = Type; t != null; t = t.BaseType)
            {
                var m = t.GetMethod(managed, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, types, null);
                if (m != null) return new Reflect.Method(m);
            }
            throw new NoSuchMethodException(name);
        }

        public override string ToString() => "class " + Name;
    }
}

namespace Java.Lang.Reflect
{
    public sealed partial class Field : Java.Lang.Object
    {
        private readonly FieldInfo field;
        internal Field(FieldInfo field) { this.field = field; }
        /// <summary>
        /// Accessible is never read in this stub, so Get reads private fields either way, whereas
        /// Java throws IllegalAccessException without setAccessible(true).
        /// </summary>
        public bool Accessible { get; set; }
        public Java.Lang.Object Get(Java.Lang.Object obj)
        {
            var v = field.GetValue(obj);
            return v as Java.Lang.Object ?? (v == null ? null : new JavaObjectBox(v));
        }
    }

    public sealed partial class Method : Java.Lang.Object
    {
        private readonly MethodInfo method;
        internal Method(MethodInfo method) { this.method = method; }
        public Java.Lang.Object Invoke(Java.Lang.Object obj, params Java.Lang.Object[] args)
        {
            var ps = method.GetParameters();
            var values = new object[ps.Length];
            // Where the argument count differs, Java throws IllegalArgumentException; this stub
            // leaves missing parameters null and ignores extra arguments.
            for (var i = 0; i < ps.Length && args != null && i < args.Length; i++)
            {
                var a = args[i];
                values[i] = a is Java.Lang.Boolean b ? (bool)b : a is Java.Lang.Integer n ? (int)n : (object)a;
            }
            var target = obj is JavaObjectBox box ? box.Value : obj;
            var r = method.Invoke(method.IsStatic ? null : target, values);
            return r as Java.Lang.Object ?? (r == null ? null : new JavaObjectBox(r));
        }
    }

    // A managed value seen through Java reflection.
    internal sealed class JavaObjectBox : Java.Lang.Object
    {
        public object Value { get; }
        public JavaObjectBox(object value) { Value = value; }
    }
}
