// Stand-in for Java.Interop (JniPeerMembers, JniObjectReference, JniArgumentValue and the member
// tables): with no Java VM, a binding's calls are routed by JNI type name, member name and
// signature to a stand-in of the Java class (a C# class marked [JniClass]), found in this assembly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Android.Runtime;

namespace Java.Interop
{
    public struct JniObjectReference
    {
        public JniObjectReference(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; private set; }
    }

    /// <summary>
    /// One argument of a call, read by the callee as its signature says
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct JniArgumentValue
    {
        [FieldOffset(0)] private bool z;
        [FieldOffset(0)] private sbyte b;
        [FieldOffset(0)] private int i;
        [FieldOffset(0)] private IntPtr l;

        public JniArgumentValue(bool value) : this() { z = value; }

        public JniArgumentValue(sbyte value) : this() { b = value; }

        public JniArgumentValue(int value) : this() { i = value; }

        public JniArgumentValue(IntPtr value) : this() { l = value; }

        /// <summary>
        /// The value for the parameter type descriptor <paramref name="descriptor"/>
        /// </summary>
        internal object Read(string descriptor)
        {
            switch (descriptor[0])
            {
                case 'Z': return z;
                case 'B': return b;
                case 'I': return i;
                case 'L':
                case '[': return JavaSide.FromHandle(l);
                default: throw new NotSupportedException("JNI type " + descriptor);
            }
        }
    }

    /// <summary>
    /// A Java class as seen from JNI: its class reference
    /// </summary>
    public sealed class JniType
    {
        internal JniType()
        {
            PeerReference = new JniObjectReference(JNIEnv.RegisterPeer(this));
        }

        public JniObjectReference PeerReference { get; private set; }
    }

    /// <summary>
    /// The members of one Java class that a binding calls
    /// </summary>
    public class JniPeerMembers
    {
        public JniPeerMembers(string jniPeerTypeName, Type managedPeerType)
        {
            JniPeerTypeName = jniPeerTypeName;
            ManagedPeerType = managedPeerType;
            JniPeerType = new JniType();
            InstanceMethods = new JniInstanceMethods(this);
            StaticMethods = new JniStaticMethods(this);
            StaticFields = new JniStaticFields(this);
        }

        public string JniPeerTypeName { get; private set; }

        public Type ManagedPeerType { get; private set; }

        public JniType JniPeerType { get; private set; }

        public JniInstanceMethods InstanceMethods { get; private set; }

        public JniStaticMethods StaticMethods { get; private set; }

        public JniStaticFields StaticFields { get; private set; }

        internal JavaSide.ClassStandIn Class
        {
            get { return JavaSide.Find(JniPeerTypeName); }
        }
    }

    public sealed class JniInstanceMethods
    {
        private readonly JniPeerMembers members;

        internal JniInstanceMethods(JniPeerMembers members)
        {
            this.members = members;
        }

        /// <summary>
        /// Creates the Java object by the constructor of <paramref name="constructorSignature"/>;
        /// returns a local reference to it
        /// </summary>
        public unsafe JniObjectReference StartCreateInstance(string constructorSignature, Type declaringType, JniArgumentValue* parameters)
        {
            var created = members.Class.Construct(constructorSignature, parameters);
            var handle = JNIEnv.NewLocalRef(created);
            JavaSide.Created(handle, created);
            return new JniObjectReference(handle);
        }

        /// <summary>
        /// Binds the managed peer to the Java object its handle now names
        /// </summary>
        public unsafe void FinishCreateInstance(string constructorSignature, Java.Lang.Object self, JniArgumentValue* parameters)
        {
            JavaSide.Bind(self);
        }

        public unsafe int InvokeVirtualInt32Method(string encodedMember, Java.Lang.Object self, JniArgumentValue* parameters)
        {
            return (int)members.Class.Invoke(JavaSide.Of(self), encodedMember, parameters);
        }

        public unsafe void InvokeVirtualVoidMethod(string encodedMember, Java.Lang.Object self, JniArgumentValue* parameters)
        {
            members.Class.Invoke(JavaSide.Of(self), encodedMember, parameters);
        }
    }

    public sealed class JniStaticMethods
    {
        private readonly JniPeerMembers members;

        internal JniStaticMethods(JniPeerMembers members)
        {
            this.members = members;
        }

        public unsafe JniObjectReference InvokeObjectMethod(string encodedMember, JniArgumentValue* parameters)
        {
            return new JniObjectReference(JavaSide.ToHandle(members.Class.Invoke(null, encodedMember, parameters)));
        }

        public unsafe void InvokeVoidMethod(string encodedMember, JniArgumentValue* parameters)
        {
            members.Class.Invoke(null, encodedMember, parameters);
        }

        public unsafe int InvokeInt32Method(string encodedMember, JniArgumentValue* parameters)
        {
            return (int)members.Class.Invoke(null, encodedMember, parameters);
        }
    }

    public sealed class JniStaticFields
    {
        private readonly JniPeerMembers members;

        internal JniStaticFields(JniPeerMembers members)
        {
            this.members = members;
        }

        public JniObjectReference GetObjectValue(string encodedMember)
        {
            return new JniObjectReference(JavaSide.ToHandle(members.Class.Field(encodedMember).GetValue(null)));
        }

        public bool GetBooleanValue(string encodedMember)
        {
            return (bool)members.Class.Field(encodedMember).GetValue(null);
        }

        public int GetInt32Value(string encodedMember)
        {
            return (int)members.Class.Field(encodedMember).GetValue(null);
        }

        public void SetValue(string encodedMember, bool value)
        {
            members.Class.Field(encodedMember).SetValue(null, value);
        }

        public void SetValue(string encodedMember, int value)
        {
            members.Class.Field(encodedMember).SetValue(null, value);
        }

        public void SetValue(string encodedMember, JniObjectReference value)
        {
            members.Class.Field(encodedMember).SetValue(null, JavaSide.FromHandle(value.Handle));
        }
    }

    /// <summary>
    /// Marks a C# class as the stand-in of the Java class named (e.g.
    /// "com/example/Sample"): its constructors, methods and static fields carry the Java names; a
    /// static "object Call(string name, object[] arguments)" answers the static methods it has no
    /// C# method for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class JniClassAttribute : Attribute
    {
        public JniClassAttribute(string jniName)
        {
            JniName = jniName;
        }

        public string JniName { get; private set; }
    }

    /// <summary>
    /// The Java side: the class stand-ins, and which Java object stands behind each managed peer
    /// </summary>
    internal static class JavaSide
    {
        private static readonly ConditionalWeakTable<Java.Lang.Object, object> javaObjects = new ConditionalWeakTable<Java.Lang.Object, object>();
        private static readonly ConditionalWeakTable<object, Java.Lang.Object> peers = new ConditionalWeakTable<object, Java.Lang.Object>();
        private static readonly Dictionary<string, ClassStandIn> classes = new Dictionary<string, ClassStandIn>();
        private static readonly Dictionary<IntPtr, object> created = new Dictionary<IntPtr, object>();

        public static ClassStandIn Find(string jniName)
        {
            lock (classes)
            {
                ClassStandIn found;
                if (!classes.TryGetValue(jniName, out found))
                {
                    var type = typeof(JavaSide).Assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<JniClassAttribute>()?.JniName == jniName);
                    if (type == null)
                    {
                        throw new TypeLoadException("java.lang.NoClassDefFoundError: " + jniName);
                    }
                    classes[jniName] = found = new ClassStandIn(type);
                }
                return found;
            }
        }

        /// <summary>
        /// A stand-in made a Java object for a binding's constructor, named by a new handle
        /// </summary>
        public static void Created(IntPtr handle, object javaObject)
        {
            lock (created)
            {
                created[handle] = javaObject;
            }
        }

        /// <summary>
        /// Records that <paramref name="peer"/>, whose handle was given by Created, stands for that
        /// Java object
        /// </summary>
        public static void Bind(Java.Lang.Object peer)
        {
            object javaObject;
            lock (created)
            {
                if (!created.Remove(peer.Handle, out javaObject))
                {
                    return;
                }
            }
            javaObjects.AddOrUpdate(peer, javaObject);
            peers.AddOrUpdate(javaObject, peer);
        }

        /// <summary>
        /// The Java object behind a managed object: the stand-in's object for a bound peer, the
        /// managed object itself otherwise (a handler, a context, a string, an array)
        /// </summary>
        public static object Of(object value)
        {
            object javaObject;
            var peer = value as Java.Lang.Object;
            return peer != null && javaObjects.TryGetValue(peer, out javaObject) ? javaObject : value;
        }

        public static object FromHandle(IntPtr handle)
        {
            return Of(JNIEnv.Resolve(handle));
        }

        /// <summary>
        /// A managed peer for a stand-in's Java object that has none, made by the binding type's
        /// (IntPtr, JniHandleOwnership) constructor as the runtime wraps a Java object; null when
        /// the object is no stand-in's or the type has no such constructor
        /// </summary>
        public static object Wrap(object javaObject, Type peerType)
        {
            var constructor = peerType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(IntPtr), typeof(JniHandleOwnership) }, null);
            if (constructor == null || javaObject.GetType().GetCustomAttribute<JniClassAttribute>() == null)
            {
                return null;
            }
            var peer = (Java.Lang.Object)constructor.Invoke(new object[] { JNIEnv.NewLocalRef(javaObject), JniHandleOwnership.TransferLocalRef });
            javaObjects.AddOrUpdate(peer, javaObject);
            peers.AddOrUpdate(javaObject, peer);
            return peer;
        }

        /// <summary>
        /// A new local reference to what a Java method returned: its managed peer when it has one
        /// </summary>
        public static IntPtr ToHandle(object javaObject)
        {
            Java.Lang.Object peer;
            if (javaObject != null && peers.TryGetValue(javaObject, out peer))
            {
                return JNIEnv.NewLocalRef(peer);
            }
            return JNIEnv.NewLocalRef(javaObject);
        }

        /// <summary>
        /// A class stand-in: members found by Java name and signature
        /// </summary>
        internal sealed class ClassStandIn
        {
            private readonly Type type;

            public ClassStandIn(Type type)
            {
                this.type = type;
            }

            public unsafe object Construct(string signature, JniArgumentValue* parameters)
            {
                var descriptors = Parameters(signature);
                var constructor = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(c => Matches(c.GetParameters(), descriptors));
                if (constructor == null)
                {
                    throw new MissingMethodException("java.lang.NoSuchMethodError: " + type.Name + ".<init>" + signature);
                }
                return constructor.Invoke(Arguments(descriptors, parameters));
            }

            /// <summary>
            /// Calls "name.(signature)": a static method when <paramref name="self"/> is null
            /// </summary>
            public unsafe object Invoke(object self, string encodedMember, JniArgumentValue* parameters)
            {
                int dot = encodedMember.IndexOf('.');
                string name = encodedMember.Substring(0, dot);
                var descriptors = Parameters(encodedMember.Substring(dot + 1));
                var flags = BindingFlags.Public | BindingFlags.NonPublic | (self == null ? BindingFlags.Static : BindingFlags.Instance);
                var method = type.GetMethods(flags).FirstOrDefault(m => m.Name == name && Matches(m.GetParameters(), descriptors));
                if (method == null)
                {
                    // The static methods it has no C# method for go to its Call(name, arguments)
                    var call = self == null ? type.GetMethod("Call", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) : null;
                    if (call == null)
                    {
                        throw new MissingMethodException("java.lang.NoSuchMethodError: " + type.Name + "." + encodedMember);
                    }
                    return call.Invoke(null, new object[] { name, Arguments(descriptors, parameters) });
                }
                return method.Invoke(self, Arguments(descriptors, parameters));
            }

            /// <summary>
            /// The static field "name.type"
            /// </summary>
            public FieldInfo Field(string encodedMember)
            {
                string name = encodedMember.Substring(0, encodedMember.IndexOf('.'));
                var field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (field == null)
                {
                    throw new MissingFieldException("java.lang.NoSuchFieldError: " + type.Name + "." + encodedMember);
                }
                return field;
            }

            private static unsafe object[] Arguments(List<string> descriptors, JniArgumentValue* parameters)
            {
                var arguments = new object[descriptors.Count];
                for (int n = 0; n < descriptors.Count; n++)
                {
                    arguments[n] = parameters[n].Read(descriptors[n]);
                }
                return arguments;
            }

            private static bool Matches(ParameterInfo[] parameters, List<string> descriptors)
            {
                if (parameters.Length != descriptors.Count)
                {
                    return false;
                }
                for (int n = 0; n < parameters.Length; n++)
                {
                    var t = parameters[n].ParameterType;
                    switch (descriptors[n])
                    {
                        case "Z": if (t != typeof(bool)) return false; break;
                        case "B": if (t != typeof(sbyte)) return false; break;
                        case "I": if (t != typeof(int)) return false; break;
                        case "[B": if (t != typeof(byte[])) return false; break;
                        case "Ljava/lang/String;": if (t != typeof(string)) return false; break;
                        default: if (t.IsValueType || t == typeof(string)) return false; break;
                    }
                }
                return true;
            }

            /// <summary>
            /// The parameter type descriptors of a method signature "(...)R"
            /// </summary>
            private static List<string> Parameters(string signature)
            {
                var list = new List<string>();
                int at = signature.IndexOf('(') + 1;
                while (signature[at] != ')')
                {
                    int start = at;
                    while (signature[at] == '[')
                    {
                        at++;
                    }
                    at = signature[at] == 'L' ? signature.IndexOf(';', at) + 1 : at + 1;
                    list.Add(signature.Substring(start, at - start));
                }
                return list;
            }
        }
    }
}
