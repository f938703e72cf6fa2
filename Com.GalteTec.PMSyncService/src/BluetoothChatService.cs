/*
 * Wraps a Java class through JNI. Managed code can construct it with a context and a handler, read
 * its numeric state, and call start and connect. Every call goes through the shared _members
 * table, which finds the Java method by its name and signature string and invokes it on this
 * object's Java handle. Arguments are packed into a stack-allocated JniArgumentValue array, with a
 * null object becoming a zero handle.
 */
using System;
using Android.Runtime;
using Java.Interop;

namespace Com.GalteTec.PMSyncService {
	/// <summary>
	/// Binding of the Java BluetoothChatService class: the serial link to the scanner. It reports
	/// its state changes and the scanner's data as messages to the handler it is given.
	/// </summary>
	[global::Android.Runtime.Register ("com/GalteTec/PMSyncService/BluetoothChatService", DoNotGenerateAcw=true)]
	public class BluetoothChatService : global::Java.Lang.Object {
		/// <summary>
		/// There is one member table per class, keyed by the Java class path. The three overrides
		/// below hand it to the runtime, so method lookups and type checks resolve against this
		/// class.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("com/GalteTec/PMSyncService/BluetoothChatService", typeof (BluetoothChatService));

		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// The runtime uses this to wrap an existing Java object: javaReference is its handle, and
		/// transfer says who releases it.
		/// </summary>
		protected BluetoothChatService (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		[Register (".ctor", "(Landroid/content/Context;Landroid/os/Handler;)V", "")]
		public unsafe BluetoothChatService (global::Android.Content.Context context, global::Android.OS.Handler handler) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// When a Java object is already attached, nothing more is created.
			if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
				return;

			const string __id = "(Landroid/content/Context;Landroid/os/Handler;)V";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue ((context == null) ? IntPtr.Zero : ((global::Java.Lang.Object) context).Handle);
				__args [1] = new JniArgumentValue ((handler == null) ? IntPtr.Zero : ((global::Java.Lang.Object) handler).Handle);
				// StartCreateInstance creates the Java object from the constructor signature.
				// SetHandle takes the returned local reference before FinishCreateInstance runs,
				// so the managed and Java objects are linked from then on.
				var __r = _members.InstanceMethods.StartCreateInstance (__id, ((object) this).GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance (__id, this, __args);
			} finally {
				// Keeps the managed wrappers alive until the call returns, so their handles stay
				// valid while native code uses them.
				GC.KeepAlive (context);
				GC.KeepAlive (handler);
			}
		}

		/// <summary>
		/// 0 none, 1 listening, 2 connecting, 3 connected
		/// </summary>
		public unsafe int State {
			[Register ("getState", "()I", "")]
			get {
				const string __id = "getState.()I";
				// Read from Java on every access; nothing is cached on the managed side.
				return _members.InstanceMethods.InvokeVirtualInt32Method (__id, this, null);
			}
		}

		/// <summary>
		/// Drops any connection and listens
		/// </summary>
		[Register ("start", "()V", "")]
		public unsafe void Start ()
		{
			const string __id = "start.()V";
			_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, null);
		}

		[Register ("connect", "(Landroid/bluetooth/BluetoothDevice;)V", "")]
		public unsafe void Connect (global::Android.Bluetooth.BluetoothDevice device)
		{
			const string __id = "connect.(Landroid/bluetooth/BluetoothDevice;)V";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				// A null device is passed as a zero handle.
				__args [0] = new JniArgumentValue ((device == null) ? IntPtr.Zero : ((global::Java.Lang.Object) device).Handle);
				_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
			} finally {
				GC.KeepAlive (device);
			}
		}
	}
}
