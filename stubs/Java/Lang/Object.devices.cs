// Stand-in for Mono.Android's Java.Lang.Object: the binding members a generated binding overrides.
using System;

namespace Java.Lang
{
    public partial class Object
    {
        private static readonly Java.Interop.JniPeerMembers objectMembers = new Android.Runtime.XAPeerMembers("java/lang/Object", typeof(Object));

        /// <summary>
        /// The member table of the Java class this object stands for
        /// </summary>
        public virtual Java.Interop.JniPeerMembers JniPeerMembers
        {
            get { return objectMembers; }
        }

        protected virtual IntPtr ThresholdClass
        {
            get { return JniPeerMembers.JniPeerType.PeerReference.Handle; }
        }

        protected virtual Type ThresholdType
        {
            get { return JniPeerMembers.ManagedPeerType; }
        }
    }
}
