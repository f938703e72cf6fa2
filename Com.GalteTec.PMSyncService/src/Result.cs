using System;
using Android.Runtime;
using Java.Interop;

namespace Com.GalteTec.PMSyncService {
	/// <summary>
	/// Binding of the Java Result class that the SendCommand setters return. The app only receives
	/// it, so no members are bound.
	/// </summary>
	[global::Android.Runtime.Register ("com/GalteTec/PMSyncService/Result", DoNotGenerateAcw=true)]
	public class Result : global::Java.Lang.Object {
		static readonly JniPeerMembers _members = new XAPeerMembers ("com/GalteTec/PMSyncService/Result", typeof (Result));

		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		protected Result (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}
	}
}
