// Stand-in for Mono.Android's Android.Runtime.XAPeerMembers: the member table of a bound Java class
// (see Java.Interop.JniPeerMembers).
using System;

namespace Android.Runtime
{
    public class XAPeerMembers : Java.Interop.JniPeerMembers
    {
        public XAPeerMembers(string jniPeerTypeName, Type managedPeerType)
            : base(jniPeerTypeName, managedPeerType)
        {
        }
    }
}
