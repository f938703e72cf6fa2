/*
 * Exposes a Java class's static device-command methods and static fields to C# through JNI. Each
 * wrapper packs its arguments into JniArgumentValue slots and calls the Java member through the
 * shared _members table, using an id made of the member name plus its JNI signature. Primitives
 * and strings only travel into Java. Every byte[] parameter is copied into a new Java array before
 * the call and copied back afterwards, so writes made by the Java side show up in the caller's
 * array. Results come back as a Result wrapper, a C# string, a managed byte[] copy or a plain int.
 * The static properties read or write the Java static fields on every access, so their values are
 * shared with the Java class and with every caller.
 */
using System;
using Android.Runtime;
using Java.Interop;

namespace Com.GalteTec.PMSyncService {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.GalteTec.PMSyncService']/class[@name='SendCommand']"
	[global::Android.Runtime.Register ("com/GalteTec/PMSyncService/SendCommand", DoNotGenerateAcw=true)]
	public class SendCommand : global::Java.Lang.Object {
		/// <summary>
		/// Lookup table for the Java class named by this JNI class name. Every constructor, method,
		/// field and threshold property below resolves its Java member through it. If the name did
		/// not match the Java class's JNI name, the class could not be found and none of these
		/// members would work.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("com/GalteTec/PMSyncService/SendCommand", typeof (SendCommand));

		/// <summary>
		/// Raw JNI handle of the Java class, read from _members on each access. The reference
		/// belongs to _members, so code that reads this handle must not delete it.
		/// </summary>
		internal static IntPtr class_ref {
			get {
				// The handle comes from the peer type held by _members, so it stays valid as long
				// as that table exists.
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			// Returns the same table the static wrappers use, so instance machinery in the
			// Java.Lang.Object base resolves members against the same Java class.
			get { return _members; }
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		protected override IntPtr ThresholdClass {
			// Together with ThresholdType, tells the Java.Lang.Object base which Java class and
			// managed type this wrapper binds. The base uses the pair when deciding how to
			// dispatch calls made on instances of subclasses.
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		protected override global::System.Type ThresholdType {
			// Managed counterpart of ThresholdClass, also taken from _members, so the two always
			// describe the same binding.
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Wraps an already existing Java object. The transfer value says whether this wrapper
		/// takes over the given JNI reference (for example TransferLocalRef) or leaves it with the
		/// caller (DoNotTransfer). The body is empty because the base constructor does all the
		/// handle bookkeeping.
		/// </summary>
		protected SendCommand (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='com.GalteTec.PMSyncService']/class[@name='SendCommand']/constructor[@name='SendCommand' and count(parameter)=0]"
		[global::Android.Runtime.Register (".ctor", "()V", "")]
		public unsafe SendCommand () : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// A nonzero handle means a Java peer is already attached to this object, so creating a
			// second Java instance is skipped.
			if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
				return;

			// "()V" is the JNI signature of the Java no-argument constructor that returns nothing.
			const string __id = "()V";
			try {
				// Passes the runtime type rather than typeof(SendCommand), so a C# subclass gets a
				// Java instance of its own registered Java class instead of the base class.
				var __r = _members.InstanceMethods.StartCreateInstance (__id, ((object) this).GetType (), null);
				// The handle has to be set before FinishCreateInstance, which receives this object
				// and works through its handle. TransferLocalRef makes this wrapper the owner of
				// the new reference.
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance (__id, this, null);
			} finally {
			}
		}

		/// <summary>
		/// JNI signature "()Ljava/lang/String;" means no arguments and a java.lang.String result.
		/// Passing null as the argument pointer matches the empty parameter list. GetString
		/// converts the returned local reference into a C# string and releases it. A Java null
		/// comes back as null.
		/// </summary>
		[Register ("BTGetFWVersion", "()Ljava/lang/String;", "")]
		public static unsafe string BTGetFWVersion ()
		{
			const string __id = "BTGetFWVersion.()Ljava/lang/String;";
			try {
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, null);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Same string-returning path as BTGetFWVersion, but it calls the Java method registered as
		/// BTGetMACAddress. Only the name part of __id differs, so a typo in either part would stop
		/// the method lookup from succeeding.
		/// </summary>
		[Register ("BTGetMACAddress", "()Ljava/lang/String;", "")]
		public static unsafe string BTGetMACAddress ()
		{
			const string __id = "BTGetMACAddress.()Ljava/lang/String;";
			try {
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, null);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// "(Z)" takes one Java boolean, which a C# bool fills directly. GetObject with
		/// TransferLocalRef either reuses the C# peer already bound to the returned Java object or
		/// creates a new Result wrapper, and it takes over the local reference. A Java null yields
		/// null, so callers should check the Result before using it.
		/// </summary>
		[Register ("BTSetConnectAlert", "(Z)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result BTSetConnectAlert (bool ConnectAlertEnable)
		{
			const string __id = "BTSetConnectAlert.(Z)Lcom/GalteTec/PMSyncService/Result;";
			try {
				// One stack slot for each parameter in the signature. The number of slots and
				// their order must match __id exactly, because JNI reads the arguments by
				// position.
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (ConnectAlertEnable);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Same single-boolean, Result-returning pattern as BTSetConnectAlert. The true or false
		/// value reaches Java unchanged as a JNI boolean.
		/// </summary>
		[Register ("BTSetDisconnectButton", "(Z)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result BTSetDisconnectButton (bool DisconnectButtonEnable)
		{
			const string __id = "BTSetDisconnectButton.(Z)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (DisconnectButtonEnable);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// "(I)" is a 32-bit Java int. The full C# int range, negatives included, passes unchanged
		/// because both sides use signed 32-bit integers. No value check happens here, so only the
		/// Java method can reject a value outside the accepted range.
		/// </summary>
		[Register ("BTSetPower", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result BTSetPower (int PowerEnable)
		{
			const string __id = "BTSetPower.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (PowerEnable);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// "(B)V" takes a Java byte and returns nothing. Java bytes are signed, which is why the
		/// parameter is sbyte: to send the byte 0xFF a caller passes unchecked((sbyte)0xFF), which
		/// is -1, and 0x80 becomes -128. InvokeVoidMethod returns no object, so there is no
		/// reference to release.
		/// </summary>
		[Register ("BarcodeAKCMessage", "(B)V", "")]
		public static unsafe void BarcodeAKCMessage (sbyte ACKMessage)
		{
			const string __id = "BarcodeAKCMessage.(B)V";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (ACKMessage);
				_members.StaticMethods.InvokeVoidMethod (__id, __args);
			} finally {
			}
		}

		/// <summary>
		/// Takes no arguments, so null is passed in place of an argument array. The Result
		/// conversion works as in BTSetConnectAlert.
		/// </summary>
		[Register ("GPSReset", "()Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result GPSReset ()
		{
			const string __id = "GPSReset.()Lcom/GalteTec/PMSyncService/Result;";
			try {
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, null);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Boolean in, Result out, using the same slot and conversion steps as the other "(Z)"
		/// wrappers.
		/// </summary>
		[Register ("GPSSetBypassData", "(Z)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result GPSSetBypassData (bool BypassEnable)
		{
			const string __id = "GPSSetBypassData.(Z)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (BypassEnable);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Int in, Result out. The int passes unchanged, just as in BTSetPower.
		/// </summary>
		[Register ("GPSSetPower", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result GPSSetPower (int PowerEnable)
		{
			const string __id = "GPSSetPower.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (PowerEnable);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Same signed-byte, void path as BarcodeAKCMessage, but it goes to the Java method
		/// registered as NFCAKCMessage. Byte values from 128 to 255 must be given as -128 to -1.
		/// </summary>
		[Register ("NFCAKCMessage", "(B)V", "")]
		public static unsafe void NFCAKCMessage (sbyte ACKMessage)
		{
			const string __id = "NFCAKCMessage.(B)V";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (ACKMessage);
				_members.StaticMethods.InvokeVoidMethod (__id, __args);
			} finally {
			}
		}

		/// <summary>
		/// Boolean in, Result out. The value is copied into a single JNI slot, with nothing to
		/// allocate or release.
		/// </summary>
		[Register ("NFCEnableAutoDetect", "(Z)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result NFCEnableAutoDetect (bool AutoDetect)
		{
			const string __id = "NFCEnableAutoDetect.(Z)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (AutoDetect);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// "(I)" int in, Result out. A tag-type number passes to Java exactly as given, without
		/// range checks on this side.
		/// </summary>
		[Register ("NFCEnableTagType", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result NFCEnableTagType (int TagType)
		{
			const string __id = "NFCEnableTagType.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (TagType);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// "()[B" returns a Java byte array. JNIEnv.GetArray copies its contents into a new managed
		/// byte[] and takes over the local reference, so later changes to the returned array do not
		/// reach Java. A Java null becomes null.
		/// </summary>
		[Register ("NFCGetDetectInfo", "()[B", "")]
		public static unsafe byte[] NFCGetDetectInfo ()
		{
			const string __id = "NFCGetDetectInfo.()[B";
			try {
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, null);
				return (byte[]) JNIEnv.GetArray (__rm.Handle, JniHandleOwnership.TransferLocalRef, typeof (byte));
			} finally {
			}
		}

		/// <summary>
		/// String result handled as in BTGetFWVersion. Any conversion failure would come from
		/// GetString, not from this wrapper.
		/// </summary>
		[Register ("NFCGetFWVersion", "()Ljava/lang/String;", "")]
		public static unsafe string NFCGetFWVersion ()
		{
			const string __id = "NFCGetFWVersion.()Ljava/lang/String;";
			try {
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, null);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// "(B[B[B)" means a signed byte followed by two byte arrays. Each array is copied into a
		/// new Java array of the same length before the call. Because the Java side cannot resize
		/// them, responseData must already be large enough for whatever the Java method writes into
		/// it.
		/// </summary>
		[Register ("NFCISO15693SendCommand", "(B[B[B)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result NFCISO15693SendCommand (sbyte param, byte[] requestData, byte[] responseData)
		{
			const string __id = "NFCISO15693SendCommand.(B[B[B)Lcom/GalteTec/PMSyncService/Result;";
			// A null array produces IntPtr.Zero, which the Java method receives as null.
			IntPtr native_requestData = JNIEnv.NewArray (requestData);
			IntPtr native_responseData = JNIEnv.NewArray (responseData);
			// Both native arrays exist before the try, so the finally block below can always copy
			// them back and release them.
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				// The slot order (param, request, response) follows the parameter order in the
				// "(B[B[B)" signature.
				__args [0] = new JniArgumentValue (param);
				__args [1] = new JniArgumentValue (native_requestData);
				__args [2] = new JniArgumentValue (native_responseData);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				// The copy-back runs in finally, so it happens even if the Java call throws.
				// CopyArray copies every element from the Java array into the managed one, so any
				// bytes Java changed in requestData also replace the caller's bytes. Null arrays
				// had no Java array created and are skipped.
				if (requestData != null) {
					JNIEnv.CopyArray (native_requestData, requestData);
					JNIEnv.DeleteLocalRef (native_requestData);
				}
				// This copy is what hands the bytes the Java method wrote into its response array
				// back to the caller's responseData.
				if (responseData != null) {
					JNIEnv.CopyArray (native_responseData, responseData);
					JNIEnv.DeleteLocalRef (native_responseData);
				}
				// Keeps both managed arrays reachable until the copy-back has finished, even if
				// the caller holds no other reference to them.
				GC.KeepAlive (requestData);
				GC.KeepAlive (responseData);
			}
		}

		/// <summary>
		/// "(IB)" is an int followed by a signed byte, so the slots are filled in that order: block
		/// number first, then the type selector as an sbyte.
		/// </summary>
		[Register ("NFCMifareClassicAuthenticateBlock", "(IB)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result NFCMifareClassicAuthenticateBlock (int AuthBlock, sbyte SelectTypeAB)
		{
			const string __id = "NFCMifareClassicAuthenticateBlock.(IB)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue (AuthBlock);
				__args [1] = new JniArgumentValue (SelectTypeAB);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Same int-plus-sbyte layout as NFCMifareClassicAuthenticateBlock. It goes to the Java
		/// method registered with the sector name, so the first value is a sector number rather
		/// than a block number.
		/// </summary>
		[Register ("NFCMifareClassicAuthenticateSector", "(IB)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result NFCMifareClassicAuthenticateSector (int AuthSector, sbyte SelectTypeAB)
		{
			const string __id = "NFCMifareClassicAuthenticateSector.(IB)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue (AuthSector);
				__args [1] = new JniArgumentValue (SelectTypeAB);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// "(I)[B" takes an int and returns a byte array, which is copied into a new managed byte[]
		/// as in NFCGetDetectInfo. Null comes back if Java returns null.
		/// </summary>
		[Register ("NFCMifareClassicReadBlock", "(I)[B", "")]
		public static unsafe byte[] NFCMifareClassicReadBlock (int ReadBlock)
		{
			const string __id = "NFCMifareClassicReadBlock.(I)[B";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (ReadBlock);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return (byte[]) JNIEnv.GetArray (__rm.Handle, JniHandleOwnership.TransferLocalRef, typeof (byte));
			} finally {
			}
		}

		/// <summary>
		/// Same read pattern as NFCMifareClassicReadBlock, but it calls the Java method registered
		/// as NFCMifareClassicReadSector. The returned array's length is whatever the Java side
		/// allocates.
		/// </summary>
		[Register ("NFCMifareClassicReadSector", "(I)[B", "")]
		public static unsafe byte[] NFCMifareClassicReadSector (int ReadSector)
		{
			const string __id = "NFCMifareClassicReadSector.(I)[B";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (ReadSector);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return (byte[]) JNIEnv.GetArray (__rm.Handle, JniHandleOwnership.TransferLocalRef, typeof (byte));
			} finally {
			}
		}

		/// <summary>
		/// "([B)" takes a single byte array. SetKey is copied into a Java array before the call and
		/// copied back afterwards, so the caller's array holds the Java array's final contents when
		/// this returns.
		/// </summary>
		[Register ("NFCMifareClassicSetKey", "([B)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result NFCMifareClassicSetKey (byte[] SetKey)
		{
			const string __id = "NFCMifareClassicSetKey.([B)Lcom/GalteTec/PMSyncService/Result;";
			// The Java array has exactly SetKey.Length elements. For example, a 6-byte managed key
			// becomes a 6-element Java byte[].
			IntPtr native_SetKey = JNIEnv.NewArray (SetKey);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_SetKey);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				// Same copy-back, release and keep-alive sequence as in NFCISO15693SendCommand,
				// applied to the single key array.
				if (SetKey != null) {
					JNIEnv.CopyArray (native_SetKey, SetKey);
					JNIEnv.DeleteLocalRef (native_SetKey);
				}
				GC.KeepAlive (SetKey);
			}
		}

		/// <summary>
		/// "(II)[B" takes two ints in order (start block, then block count) and returns a new
		/// managed copy of the Java byte array.
		/// </summary>
		[Register ("NFCMifareULReadBlock", "(II)[B", "")]
		public static unsafe byte[] NFCMifareULReadBlock (int ReadBlock, int BlockCount)
		{
			const string __id = "NFCMifareULReadBlock.(II)[B";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue (ReadBlock);
				__args [1] = new JniArgumentValue (BlockCount);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return (byte[]) JNIEnv.GetArray (__rm.Handle, JniHandleOwnership.TransferLocalRef, typeof (byte));
			} finally {
			}
		}

		/// <summary>
		/// Same byte-plus-two-arrays marshaling as NFCISO15693SendCommand, down to the copy-back in
		/// finally. It calls the Java method registered as NFCMifareUltralightSendCommand, so the
		/// same sizing rule applies to responseData.
		/// </summary>
		[Register ("NFCMifareUltralightSendCommand", "(B[B[B)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result NFCMifareUltralightSendCommand (sbyte param, byte[] requestData, byte[] responseData)
		{
			const string __id = "NFCMifareUltralightSendCommand.(B[B[B)Lcom/GalteTec/PMSyncService/Result;";
			IntPtr native_requestData = JNIEnv.NewArray (requestData);
			IntPtr native_responseData = JNIEnv.NewArray (responseData);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue (param);
				__args [1] = new JniArgumentValue (native_requestData);
				__args [2] = new JniArgumentValue (native_responseData);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				// Any bytes Java writes into either array are copied back into the caller's arrays
				// before they are released.
				if (requestData != null) {
					JNIEnv.CopyArray (native_requestData, requestData);
					JNIEnv.DeleteLocalRef (native_requestData);
				}
				if (responseData != null) {
					JNIEnv.CopyArray (native_responseData, responseData);
					JNIEnv.DeleteLocalRef (native_responseData);
				}
				GC.KeepAlive (requestData);
				GC.KeepAlive (responseData);
			}
		}

		/// <summary>
		/// Takes no arguments and returns a Result, following the same conversion steps as
		/// GPSReset.
		/// </summary>
		[Register ("NFCReadComplete", "()Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result NFCReadComplete ()
		{
			const string __id = "NFCReadComplete.()Lcom/GalteTec/PMSyncService/Result;";
			try {
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, null);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Int in, Result out, with the same single-slot layout as the other power setters,
		/// BTSetPower and GPSSetPower.
		/// </summary>
		[Register ("NFCSetPower", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result NFCSetPower (int PowerEnable)
		{
			const string __id = "NFCSetPower.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (PowerEnable);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// "([B)[B": the APDU goes in as a copied Java array and the reply comes back as a separate
		/// Java array, copied into a new managed byte[]. The input array is also copied back in
		/// finally, so the caller's APDU ends up holding whatever the Java method left in it.
		/// </summary>
		[Register ("NFCTypeADataExchange", "([B)[B", "")]
		public static unsafe byte[] NFCTypeADataExchange (byte[] APDU)
		{
			const string __id = "NFCTypeADataExchange.([B)[B";
			IntPtr native_APDU = JNIEnv.NewArray (APDU);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_APDU);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				// The managed result is created before the finally block runs, so the input array
				// is still alive and being released after the reply has been copied out.
				return (byte[]) JNIEnv.GetArray (__rm.Handle, JniHandleOwnership.TransferLocalRef, typeof (byte));
			} finally {
				if (APDU != null) {
					JNIEnv.CopyArray (native_APDU, APDU);
					JNIEnv.DeleteLocalRef (native_APDU);
				}
				GC.KeepAlive (APDU);
			}
		}

		/// <summary>
		/// Same exchange pattern as NFCTypeADataExchange, but it calls the Java method registered
		/// as NFCTypeBDataExchange. The reply length is set by the Java side.
		/// </summary>
		[Register ("NFCTypeBDataExchange", "([B)[B", "")]
		public static unsafe byte[] NFCTypeBDataExchange (byte[] APDU)
		{
			const string __id = "NFCTypeBDataExchange.([B)[B";
			IntPtr native_APDU = JNIEnv.NewArray (APDU);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_APDU);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return (byte[]) JNIEnv.GetArray (__rm.Handle, JniHandleOwnership.TransferLocalRef, typeof (byte));
			} finally {
				if (APDU != null) {
					JNIEnv.CopyArray (native_APDU, APDU);
					JNIEnv.DeleteLocalRef (native_APDU);
				}
				GC.KeepAlive (APDU);
			}
		}

		/// <summary>
		/// "([B)V" passes a byte array to a Java method that returns nothing. After the call, the
		/// Java array's contents are copied back into ReceiveBuffer, so the caller sees any changes
		/// Java made to it.
		/// </summary>
		[Register ("NotiASCII", "([B)V", "")]
		public static unsafe void NotiASCII (byte[] ReceiveBuffer)
		{
			const string __id = "NotiASCII.([B)V";
			IntPtr native_ReceiveBuffer = JNIEnv.NewArray (ReceiveBuffer);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_ReceiveBuffer);
				// A void call returns no reference, so only the argument array has to be released
				// in finally.
				_members.StaticMethods.InvokeVoidMethod (__id, __args);
			} finally {
				if (ReceiveBuffer != null) {
					JNIEnv.CopyArray (native_ReceiveBuffer, ReceiveBuffer);
					JNIEnv.DeleteLocalRef (native_ReceiveBuffer);
				}
				GC.KeepAlive (ReceiveBuffer);
			}
		}

		/// <summary>
		/// Takes no arguments and returns nothing, so there are no slots to fill and nothing to
		/// release.
		/// </summary>
		[Register ("NotificationACK", "()V", "")]
		public static unsafe void NotificationACK ()
		{
			const string __id = "NotificationACK.()V";
			try {
				_members.StaticMethods.InvokeVoidMethod (__id, null);
			} finally {
			}
		}

		/// <summary>
		/// Same void, byte-array marshaling as NotiASCII, including the copy-back into
		/// ReceiveBuffer. It goes to the Java method registered as PacketData.
		/// </summary>
		[Register ("PacketData", "([B)V", "")]
		public static unsafe void PacketData (byte[] ReceiveBuffer)
		{
			const string __id = "PacketData.([B)V";
			IntPtr native_ReceiveBuffer = JNIEnv.NewArray (ReceiveBuffer);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_ReceiveBuffer);
				_members.StaticMethods.InvokeVoidMethod (__id, __args);
			} finally {
				if (ReceiveBuffer != null) {
					JNIEnv.CopyArray (native_ReceiveBuffer, ReceiveBuffer);
					JNIEnv.DeleteLocalRef (native_ReceiveBuffer);
				}
				GC.KeepAlive (ReceiveBuffer);
			}
		}

		/// <summary>
		/// "(II)" takes two ints, filled in parameter order. Swapping SymEnable0 and SymEnable1
		/// would still pass the JNI type check, so only the order of the slots keeps the two values
		/// apart.
		/// </summary>
		[Register ("SE4710EnableSymbologies", "(II)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SE4710EnableSymbologies (int SymEnable0, int SymEnable1)
		{
			const string __id = "SE4710EnableSymbologies.(II)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue (SymEnable0);
				__args [1] = new JniArgumentValue (SymEnable1);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Boolean in, Result out, following the same steps as the other "(Z)" setters.
		/// </summary>
		[Register ("ScanEnableAutoScan", "(Z)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanEnableAutoScan (bool AutoscanEnable)
		{
			const string __id = "ScanEnableAutoScan.(Z)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (AutoscanEnable);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Single-int version of the symbology setter. It takes only SymEnable0, unlike
		/// SE4710EnableSymbologies.
		/// </summary>
		[Register ("ScanEnableSymbologies", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanEnableSymbologies (int SymEnable0)
		{
			const string __id = "ScanEnableSymbologies.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (SymEnable0);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Boolean setter. The Result conversion is the same as in BTSetConnectAlert.
		/// </summary>
		[Register ("ScanSetAdaptiveScanning", "(Z)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetAdaptiveScanning (bool AdaptiveScanningEnable)
		{
			const string __id = "ScanSetAdaptiveScanning.(Z)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (AdaptiveScanningEnable);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// The int time interval passes unchanged. Its unit and valid range are decided by the Java
		/// method.
		/// </summary>
		[Register ("ScanSetAutoScanTimeInterval", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetAutoScanTimeInterval (int Timeinterval)
		{
			const string __id = "ScanSetAutoScanTimeInterval.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (Timeinterval);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Boolean setter with one slot and a Result return.
		/// </summary>
		[Register ("ScanSetCheckDuplicate", "(Z)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetCheckDuplicate (bool CheckDuplicateEnable)
		{
			const string __id = "ScanSetCheckDuplicate.(Z)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (CheckDuplicateEnable);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// The int format code passes unchanged to Java. The wrapper does not check it.
		/// </summary>
		[Register ("ScanSetDataFormat", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetDataFormat (int DataFormat)
		{
			const string __id = "ScanSetDataFormat.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (DataFormat);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Boolean setter, with the same steps as ScanSetLED and the other "(Z)" wrappers.
		/// </summary>
		[Register ("ScanSetEnableScanner", "(Z)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetEnableScanner (bool ScanEnable)
		{
			const string __id = "ScanSetEnableScanner.(Z)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (ScanEnable);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Boolean setter. Any failure comes back only through the Result or a Java exception.
		/// </summary>
		[Register ("ScanSetHandshake", "(Z)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetHandshake (bool HandshakeEnable)
		{
			const string __id = "ScanSetHandshake.(Z)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (HandshakeEnable);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Int setter. The value reaches Java as a signed 32-bit int.
		/// </summary>
		[Register ("ScanSetInverse1D", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetInverse1D (int Inverse1D)
		{
			const string __id = "ScanSetInverse1D.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (Inverse1D);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Boolean setter returning a Result, or null if Java returns null.
		/// </summary>
		[Register ("ScanSetLED", "(Z)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetLED (bool LEDEnable)
		{
			const string __id = "ScanSetLED.(Z)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (LEDEnable);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Int setter with the same layout as ScanSetSecurityLevel but a different Java method
		/// name.
		/// </summary>
		[Register ("ScanSetLinearSecurityLevel", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetLinearSecurityLevel (int SecurityLevel)
		{
			const string __id = "ScanSetLinearSecurityLevel.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (SecurityLevel);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Boolean setter with the same single-slot layout.
		/// </summary>
		[Register ("ScanSetLock", "(Z)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetLock (bool ScanLock)
		{
			const string __id = "ScanSetLock.(Z)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (ScanLock);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Boolean setter. Its Result is converted as in BTSetConnectAlert.
		/// </summary>
		[Register ("ScanSetPickListMode", "(Z)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetPickListMode (bool PickListModeEnable)
		{
			const string __id = "ScanSetPickListMode.(Z)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (PickListModeEnable);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Int mode value passed unchanged, with a Result returned.
		/// </summary>
		[Register ("ScanSetPowerSaveMode", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetPowerSaveMode (int PowerSaveMode)
		{
			const string __id = "ScanSetPowerSaveMode.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (PowerSaveMode);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Int timeout passed unchanged. The Java side decides the unit.
		/// </summary>
		[Register ("ScanSetPowerSaveTimeout", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetPowerSaveTimeout (int PowerSaveTimeout)
		{
			const string __id = "ScanSetPowerSaveTimeout.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (PowerSaveTimeout);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// "(Ljava/lang/String;)" takes a Java string. NewString creates a new Java string from
		/// Prefix, and a null Prefix becomes IntPtr.Zero, which Java sees as null. Nothing is
		/// copied back, unlike with arrays, because Java strings cannot be changed.
		/// </summary>
		[Register ("ScanSetPrefixLabel", "(Ljava/lang/String;)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetPrefixLabel (string Prefix)
		{
			const string __id = "ScanSetPrefixLabel.(Ljava/lang/String;)Lcom/GalteTec/PMSyncService/Result;";
			IntPtr native_Prefix = JNIEnv.NewString (Prefix);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_Prefix);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				// Runs whether the call returns or throws, so the local reference created by
				// NewString never outlives this method.
				JNIEnv.DeleteLocalRef (native_Prefix);
			}
		}

		/// <summary>
		/// Int setter with a Result return, built like ScanSetScanAngle.
		/// </summary>
		[Register ("ScanSetRedundancyLevel", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetRedundancyLevel (int RedundancyLevel)
		{
			const string __id = "ScanSetRedundancyLevel.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (RedundancyLevel);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Int setter. The angle value is not checked on the C# side.
		/// </summary>
		[Register ("ScanSetScanAngle", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetScanAngle (int ScanAngle)
		{
			const string __id = "ScanSetScanAngle.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (ScanAngle);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Int setter with the same layout as ScanSetLinearSecurityLevel, but it calls a separate
		/// Java method.
		/// </summary>
		[Register ("ScanSetSecurityLevel", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetSecurityLevel (int SecurityLevel)
		{
			const string __id = "ScanSetSecurityLevel.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (SecurityLevel);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// String setter with the same create, call and delete sequence as ScanSetPrefixLabel.
		/// </summary>
		[Register ("ScanSetSuffixLabel", "(Ljava/lang/String;)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetSuffixLabel (string Suffix)
		{
			const string __id = "ScanSetSuffixLabel.(Ljava/lang/String;)Lcom/GalteTec/PMSyncService/Result;";
			IntPtr native_Suffix = JNIEnv.NewString (Suffix);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_Suffix);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_Suffix);
			}
		}

		/// <summary>
		/// "(I[B)" takes an int followed by a byte array. DetailBuffer is copied into a Java array
		/// before the call and copied back in finally, as in NFCMifareClassicSetKey, so the caller
		/// sees any changes Java made to the option bytes.
		/// </summary>
		[Register ("ScanSetSymbologyOptions", "(I[B)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetSymbologyOptions (int symbologyID, byte[] DetailBuffer)
		{
			const string __id = "ScanSetSymbologyOptions.(I[B)Lcom/GalteTec/PMSyncService/Result;";
			IntPtr native_DetailBuffer = JNIEnv.NewArray (DetailBuffer);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue (symbologyID);
				__args [1] = new JniArgumentValue (native_DetailBuffer);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				if (DetailBuffer != null) {
					JNIEnv.CopyArray (native_DetailBuffer, DetailBuffer);
					JNIEnv.DeleteLocalRef (native_DetailBuffer);
				}
				GC.KeepAlive (DetailBuffer);
			}
		}

		/// <summary>
		/// Int terminator code passed unchanged, with a Result return.
		/// </summary>
		[Register ("ScanSetTerminator", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetTerminator (int Terminator)
		{
			const string __id = "ScanSetTerminator.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (Terminator);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Boolean setter with a single slot.
		/// </summary>
		[Register ("ScanSetTransmitBarcodeID", "(Z)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetTransmitBarcodeID (bool BarcodeIDEnable)
		{
			const string __id = "ScanSetTransmitBarcodeID.(Z)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (BarcodeIDEnable);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Takes no arguments and returns a Result, like GPSReset. It still goes through
		/// InvokeObjectMethod because the Java method returns an object.
		/// </summary>
		[Register ("ScanSetTrigger", "()Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetTrigger ()
		{
			const string __id = "ScanSetTrigger.()Lcom/GalteTec/PMSyncService/Result;";
			try {
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, null);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Int timeout passed unchanged. A zero or negative value reaches Java as given.
		/// </summary>
		[Register ("ScanSetTriggerTimeout", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetTriggerTimeout (int TriggerTimeout)
		{
			const string __id = "ScanSetTriggerTimeout.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (TriggerTimeout);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Int setter with the same one-slot layout.
		/// </summary>
		[Register ("ScanSetWedgeStore", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result ScanSetWedgeStore (int WedgeStore)
		{
			const string __id = "ScanSetWedgeStore.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (WedgeStore);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Passes the Java objects behind the two C# wrappers. A null service or handler is sent as
		/// IntPtr.Zero, which is Java null. Handle reads each wrapper's existing reference without
		/// creating a new one, so there is nothing to delete afterwards.
		/// </summary>
		[Register ("SendCommandInit", "(Lcom/GalteTec/PMSyncService/BluetoothChatService;Landroid/os/Handler;)V", "")]
		public static unsafe void SendCommandInit (global::Com.GalteTec.PMSyncService.BluetoothChatService BTChatService, global::Android.OS.Handler handler)
		{
			const string __id = "SendCommandInit.(Lcom/GalteTec/PMSyncService/BluetoothChatService;Landroid/os/Handler;)V";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue ((BTChatService == null) ? IntPtr.Zero : ((global::Java.Lang.Object) BTChatService).Handle);
				__args [1] = new JniArgumentValue ((handler == null) ? IntPtr.Zero : ((global::Java.Lang.Object) handler).Handle);
				_members.StaticMethods.InvokeVoidMethod (__id, __args);
			} finally {
				// Keeps both wrappers reachable until the Java call returns, so their Java
				// references cannot be released while Java is still using them.
				GC.KeepAlive (BTChatService);
				GC.KeepAlive (handler);
			}
		}

		/// <summary>
		/// Overload whose signature ends in "ZZ": the same two object arguments followed by two
		/// booleans in parameter order. It calls a different Java overload than the two-argument
		/// version.
		/// </summary>
		[Register ("SendCommandInit", "(Lcom/GalteTec/PMSyncService/BluetoothChatService;Landroid/os/Handler;ZZ)V", "")]
		public static unsafe void SendCommandInit (global::Com.GalteTec.PMSyncService.BluetoothChatService BTChatService, global::Android.OS.Handler handler, bool ACKEnable, bool DateTimeEnable)
		{
			const string __id = "SendCommandInit.(Lcom/GalteTec/PMSyncService/BluetoothChatService;Landroid/os/Handler;ZZ)V";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [4];
				// Same null-to-IntPtr.Zero mapping as the two-argument overload. The slots are
				// filled in signature order, objects first and then the booleans.
				__args [0] = new JniArgumentValue ((BTChatService == null) ? IntPtr.Zero : ((global::Java.Lang.Object) BTChatService).Handle);
				__args [1] = new JniArgumentValue ((handler == null) ? IntPtr.Zero : ((global::Java.Lang.Object) handler).Handle);
				__args [2] = new JniArgumentValue (ACKEnable);
				__args [3] = new JniArgumentValue (DateTimeEnable);
				_members.StaticMethods.InvokeVoidMethod (__id, __args);
			} finally {
				GC.KeepAlive (BTChatService);
				GC.KeepAlive (handler);
			}
		}

		/// <summary>
		/// Takes no arguments and returns a Result, using the same steps as SysResetMemory.
		/// </summary>
		[Register ("SysFactoryReset", "()Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysFactoryReset ()
		{
			const string __id = "SysFactoryReset.()Lcom/GalteTec/PMSyncService/Result;";
			try {
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, null);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// "()I" returns a Java int. InvokeInt32Method gives the value directly, so no reference is
		/// created or released.
		/// </summary>
		[Register ("SysGetBatteryStatus", "()I", "")]
		public static unsafe int SysGetBatteryStatus ()
		{
			const string __id = "SysGetBatteryStatus.()I";
			try {
				var __rm = _members.StaticMethods.InvokeInt32Method (__id, null);
				return __rm;
			} finally {
			}
		}

		/// <summary>
		/// String getter. A Java null comes back as null rather than an empty string.
		/// </summary>
		[Register ("SysGetDeviceFWVersion", "()Ljava/lang/String;", "")]
		public static unsafe string SysGetDeviceFWVersion ()
		{
			const string __id = "SysGetDeviceFWVersion.()Ljava/lang/String;";
			try {
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, null);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Same string path as SysGetDeviceFWVersion, but it calls the Java method registered with
		/// the "First" name.
		/// </summary>
		[Register ("SysGetDeviceFirstFWVersion", "()Ljava/lang/String;", "")]
		public static unsafe string SysGetDeviceFirstFWVersion ()
		{
			const string __id = "SysGetDeviceFirstFWVersion.()Ljava/lang/String;";
			try {
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, null);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// String getter, converted and released by GetString.
		/// </summary>
		[Register ("SysGetDeviceSerialNumber", "()Ljava/lang/String;", "")]
		public static unsafe string SysGetDeviceSerialNumber ()
		{
			const string __id = "SysGetDeviceSerialNumber.()Ljava/lang/String;";
			try {
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, null);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Returns the settings as a single string. SysSetDeviceSettings takes a string too; this
		/// file does not show how the two formats relate.
		/// </summary>
		[Register ("SysGetDeviceSettings", "()Ljava/lang/String;", "")]
		public static unsafe string SysGetDeviceSettings ()
		{
			const string __id = "SysGetDeviceSettings.()Ljava/lang/String;";
			try {
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, null);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Int getter with the value returned directly, as in SysGetBatteryStatus.
		/// </summary>
		[Register ("SysGetFreeMemory", "()I", "")]
		public static unsafe int SysGetFreeMemory ()
		{
			const string __id = "SysGetFreeMemory.()I";
			try {
				var __rm = _members.StaticMethods.InvokeInt32Method (__id, null);
				return __rm;
			} finally {
			}
		}

		/// <summary>
		/// Int getter. The count is whatever the Java method returns.
		/// </summary>
		[Register ("SysGetNumberOfStoredBarcodes", "()I", "")]
		public static unsafe int SysGetNumberOfStoredBarcodes ()
		{
			const string __id = "SysGetNumberOfStoredBarcodes.()I";
			try {
				var __rm = _members.StaticMethods.InvokeInt32Method (__id, null);
				return __rm;
			} finally {
			}
		}

		/// <summary>
		/// String getter, null-preserving as in the other string getters.
		/// </summary>
		[Register ("SysGetPartNumber", "()Ljava/lang/String;", "")]
		public static unsafe string SysGetPartNumber ()
		{
			const string __id = "SysGetPartNumber.()Ljava/lang/String;";
			try {
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, null);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Int getter. This code does not interpret the number.
		/// </summary>
		[Register ("SysGetScannerType", "()I", "")]
		public static unsafe int SysGetScannerType ()
		{
			const string __id = "SysGetScannerType.()I";
			try {
				var __rm = _members.StaticMethods.InvokeInt32Method (__id, null);
				return __rm;
			} finally {
			}
		}

		/// <summary>
		/// Takes no arguments and returns a Result. Any scan data would arrive through other
		/// channels, because only a Result comes back here.
		/// </summary>
		[Register ("SysRequestAllScanData", "()Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysRequestAllScanData ()
		{
			const string __id = "SysRequestAllScanData.()Lcom/GalteTec/PMSyncService/Result;";
			try {
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, null);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Takes no arguments and returns a Result. Its Java method name differs from that of
		/// SysSetResetMemory.
		/// </summary>
		[Register ("SysResetMemory", "()Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysResetMemory ()
		{
			const string __id = "SysResetMemory.()Lcom/GalteTec/PMSyncService/Result;";
			try {
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, null);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Signature "(IILjava/lang/String;Ljava/lang/String;)": two ints, then two strings, filled
		/// in that order. Each string becomes a new Java string (null becomes Java null), and both
		/// local references are deleted in finally.
		/// </summary>
		[Register ("SysSetAlertCommand", "(IILjava/lang/String;Ljava/lang/String;)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysSetAlertCommand (int BeepType, int VibratorInterval, string SecondLine, string ThirdLine)
		{
			const string __id = "SysSetAlertCommand.(IILjava/lang/String;Ljava/lang/String;)Lcom/GalteTec/PMSyncService/Result;";
			IntPtr native_SecondLine = JNIEnv.NewString (SecondLine);
			IntPtr native_ThirdLine = JNIEnv.NewString (ThirdLine);
			try {
				// Four slots, one for each parameter in __id. The int arguments stay as values,
				// while the strings go in as the Java references created above.
				JniArgumentValue* __args = stackalloc JniArgumentValue [4];
				__args [0] = new JniArgumentValue (BeepType);
				__args [1] = new JniArgumentValue (VibratorInterval);
				__args [2] = new JniArgumentValue (native_SecondLine);
				__args [3] = new JniArgumentValue (native_ThirdLine);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				// Both string references are released whether the call succeeds or throws.
				JNIEnv.DeleteLocalRef (native_SecondLine);
				JNIEnv.DeleteLocalRef (native_ThirdLine);
			}
		}

		/// <summary>
		/// Same parameter list and marshaling as SysSetAlertCommand, but it calls the Java method
		/// registered as SysSetAlertMessage.
		/// </summary>
		[Register ("SysSetAlertMessage", "(IILjava/lang/String;Ljava/lang/String;)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysSetAlertMessage (int BeepType, int VibratorInterval, string SecondLine, string ThirdLine)
		{
			const string __id = "SysSetAlertMessage.(IILjava/lang/String;Ljava/lang/String;)Lcom/GalteTec/PMSyncService/Result;";
			IntPtr native_SecondLine = JNIEnv.NewString (SecondLine);
			IntPtr native_ThirdLine = JNIEnv.NewString (ThirdLine);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [4];
				__args [0] = new JniArgumentValue (BeepType);
				__args [1] = new JniArgumentValue (VibratorInterval);
				__args [2] = new JniArgumentValue (native_SecondLine);
				__args [3] = new JniArgumentValue (native_ThirdLine);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_SecondLine);
				JNIEnv.DeleteLocalRef (native_ThirdLine);
			}
		}

		/// <summary>
		/// Six-argument form: two ints followed by four strings, so six slots. All four Java
		/// strings are created before the call and deleted in finally. The parameter name
		/// FirtstLine is kept exactly as declared.
		/// </summary>
		[Register ("SysSetAlertMessageEx", "(IILjava/lang/String;Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysSetAlertMessageEx (int BeepType, int VibratorInterval, string FirtstLine, string SecondLine, string ThirdLine, string FourthLine)
		{
			const string __id = "SysSetAlertMessageEx.(IILjava/lang/String;Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;)Lcom/GalteTec/PMSyncService/Result;";
			IntPtr native_FirtstLine = JNIEnv.NewString (FirtstLine);
			IntPtr native_SecondLine = JNIEnv.NewString (SecondLine);
			IntPtr native_ThirdLine = JNIEnv.NewString (ThirdLine);
			IntPtr native_FourthLine = JNIEnv.NewString (FourthLine);
			try {
				// Six slots. Their order matches the signature: BeepType, VibratorInterval, then
				// the four lines from first to fourth.
				JniArgumentValue* __args = stackalloc JniArgumentValue [6];
				__args [0] = new JniArgumentValue (BeepType);
				__args [1] = new JniArgumentValue (VibratorInterval);
				__args [2] = new JniArgumentValue (native_FirtstLine);
				__args [3] = new JniArgumentValue (native_SecondLine);
				__args [4] = new JniArgumentValue (native_ThirdLine);
				__args [5] = new JniArgumentValue (native_FourthLine);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_FirtstLine);
				JNIEnv.DeleteLocalRef (native_SecondLine);
				JNIEnv.DeleteLocalRef (native_ThirdLine);
				JNIEnv.DeleteLocalRef (native_FourthLine);
			}
		}

		/// <summary>
		/// Boolean setter returning a Result.
		/// </summary>
		[Register ("SysSetAutoEXIT", "(Z)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysSetAutoEXIT (bool AutoEXITEnable)
		{
			const string __id = "SysSetAutoEXIT.(Z)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (AutoEXITEnable);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// The int volume passes unchanged, with no clamping on this side.
		/// </summary>
		[Register ("SysSetBeepVolume", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysSetBeepVolume (int BeepVolume)
		{
			const string __id = "SysSetBeepVolume.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (BeepVolume);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Boolean setter with the same layout as ScanSetLock.
		/// </summary>
		[Register ("SysSetButtonLock", "(Z)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysSetButtonLock (bool ButtonLock)
		{
			const string __id = "SysSetButtonLock.(Z)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (ButtonLock);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// String setter. The date-time text is passed as given, and no format check happens in C#.
		/// </summary>
		[Register ("SysSetDateTime", "(Ljava/lang/String;)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysSetDateTime (string Datetime)
		{
			const string __id = "SysSetDateTime.(Ljava/lang/String;)Lcom/GalteTec/PMSyncService/Result;";
			IntPtr native_Datetime = JNIEnv.NewString (Datetime);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_Datetime);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_Datetime);
			}
		}

		/// <summary>
		/// Same string marshaling as SysSetDateTime, but it calls the Java method registered with
		/// the "First" name.
		/// </summary>
		[Register ("SysSetDateTimeFirst", "(Ljava/lang/String;)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysSetDateTimeFirst (string Datetime)
		{
			const string __id = "SysSetDateTimeFirst.(Ljava/lang/String;)Lcom/GalteTec/PMSyncService/Result;";
			IntPtr native_Datetime = JNIEnv.NewString (Datetime);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_Datetime);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_Datetime);
			}
		}

		/// <summary>
		/// String setter with the same create, call and delete sequence as the other string
		/// setters.
		/// </summary>
		[Register ("SysSetDeviceSettings", "(Ljava/lang/String;)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysSetDeviceSettings (string Settings)
		{
			const string __id = "SysSetDeviceSettings.(Ljava/lang/String;)Lcom/GalteTec/PMSyncService/Result;";
			IntPtr native_Settings = JNIEnv.NewString (Settings);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_Settings);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_Settings);
			}
		}

		/// <summary>
		/// Int setter returning a Result.
		/// </summary>
		[Register ("SysSetDisplayFormat", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysSetDisplayFormat (int DisplayFormat)
		{
			const string __id = "SysSetDisplayFormat.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (DisplayFormat);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Int language code passed unchanged.
		/// </summary>
		[Register ("SysSetLanguage", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysSetLanguage (int Language)
		{
			const string __id = "SysSetLanguage.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (Language);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Takes no arguments and returns a Result. It is a separate Java method from
		/// SysResetMemory.
		/// </summary>
		[Register ("SysSetResetMemory", "()Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysSetResetMemory ()
		{
			const string __id = "SysSetResetMemory.()Lcom/GalteTec/PMSyncService/Result;";
			try {
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, null);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Int setter. The parameter name VibraotorFail is kept exactly as declared.
		/// </summary>
		[Register ("SysSetScanFailVibration", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysSetScanFailVibration (int VibraotorFail)
		{
			const string __id = "SysSetScanFailVibration.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (VibraotorFail);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Int setter with the same layout as SysSetScanFailVibration.
		/// </summary>
		[Register ("SysSetScanSuccessVibration", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysSetScanSuccessVibration (int VibraotorSuccess)
		{
			const string __id = "SysSetScanSuccessVibration.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (VibraotorSuccess);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Same int layout as SysSetScanFailVibration, but it goes to the Java method registered as
		/// SysSetVibratorFail.
		/// </summary>
		[Register ("SysSetVibratorFail", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysSetVibratorFail (int VibraotorFail)
		{
			const string __id = "SysSetVibratorFail.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (VibraotorFail);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Same int layout, going to the Java method registered as SysSetVibratorSuccess.
		/// </summary>
		[Register ("SysSetVibratorSuccess", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result SysSetVibratorSuccess (int VibraotorSuccess)
		{
			const string __id = "SysSetVibratorSuccess.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (VibraotorSuccess);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Int mode value passed unchanged, with a Result returned.
		/// </summary>
		[Register ("USBSetMode", "(I)Lcom/GalteTec/PMSyncService/Result;", "")]
		public static unsafe global::Com.GalteTec.PMSyncService.Result USBSetMode (int USBMode)
		{
			const string __id = "USBSetMode.(I)Lcom/GalteTec/PMSyncService/Result;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (USBMode);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.Result> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		// Metadata.xml XPath field reference: path="/api/package[@name='com.GalteTec.PMSyncService']/class[@name='SendCommand']/field[@name='hexArray']"
		[Register ("hexArray")]
		protected static global::System.Collections.Generic.IList<char> HexArray {
			// Reads the Java static field "hexArray", whose JNI type "[C" is a char array, on
			// every access. The returned local reference is given to JavaArray<char> with
			// TransferLocalRef, so the wrapper owns it.
			get {
				const string __id = "hexArray.[C";

				var __v = _members.StaticFields.GetObjectValue (__id);
				return global::Android.Runtime.JavaArray<char>.FromJniHandle (__v.Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		// Metadata.xml XPath field reference: path="/api/package[@name='com.GalteTec.PMSyncService']/class[@name='SendCommand']/field[@name='mACKEnable']"
		[Register ("mACKEnable")]
		public static bool MACKEnable {
			// Reads the Java static boolean directly each time. Nothing is cached in C#, so a
			// value written by Java code is seen on the next read.
			get {
				const string __id = "mACKEnable.Z";

				bool __ret = _members.StaticFields.GetBooleanValue (__id);
				return __ret;
			}
			// Writes straight into the Java static field, so Java code that reads mACKEnable sees
			// the new value immediately.
			set {
				const string __id = "mACKEnable.Z";

				try {
					_members.StaticFields.SetValue (__id, value);
				} finally {
				}
			}
		}

		// Metadata.xml XPath field reference: path="/api/package[@name='com.GalteTec.PMSyncService']/class[@name='SendCommand']/field[@name='mBluetoothChatService']"
		[Register ("mBluetoothChatService")]
		public static global::Com.GalteTec.PMSyncService.BluetoothChatService MBluetoothChatService {
			// Reads the Java static field on each access. GetObject returns the existing C# peer
			// for that Java object, or creates one, and it returns null when the field is null.
			get {
				const string __id = "mBluetoothChatService.Lcom/GalteTec/PMSyncService/BluetoothChatService;";

				var __v = _members.StaticFields.GetObjectValue (__id);
				return global::Java.Lang.Object.GetObject<global::Com.GalteTec.PMSyncService.BluetoothChatService> (__v.Handle, JniHandleOwnership.TransferLocalRef);
			}
			set {
				const string __id = "mBluetoothChatService.Lcom/GalteTec/PMSyncService/BluetoothChatService;";

				// ToLocalJniHandle makes a temporary local reference to the value's Java object,
				// or IntPtr.Zero for null, which clears the field. Deleting it afterwards is fine,
				// because the Java static field holds its own reference.
				IntPtr native_value = JNIEnv.ToLocalJniHandle (value);
				try {
					_members.StaticFields.SetValue (__id, new JniObjectReference (native_value));
				} finally {
					JNIEnv.DeleteLocalRef (native_value);
				}
			}
		}

		// Metadata.xml XPath field reference: path="/api/package[@name='com.GalteTec.PMSyncService']/class[@name='SendCommand']/field[@name='mContext']"
		[Register ("mContext")]
		public static global::Android.Content.Context MContext {
			// Same read path as MBluetoothChatService, but the field type is
			// android.content.Context.
			get {
				const string __id = "mContext.Landroid/content/Context;";

				var __v = _members.StaticFields.GetObjectValue (__id);
				return global::Java.Lang.Object.GetObject<global::Android.Content.Context> (__v.Handle, JniHandleOwnership.TransferLocalRef);
			}
			set {
				const string __id = "mContext.Landroid/content/Context;";

				// Same temporary-reference write as the other object setters. Assigning null
				// stores Java null in mContext.
				IntPtr native_value = JNIEnv.ToLocalJniHandle (value);
				try {
					_members.StaticFields.SetValue (__id, new JniObjectReference (native_value));
				} finally {
					JNIEnv.DeleteLocalRef (native_value);
				}
			}
		}

		// Metadata.xml XPath field reference: path="/api/package[@name='com.GalteTec.PMSyncService']/class[@name='SendCommand']/field[@name='mHandler']"
		[Register ("mHandler")]
		public static global::Android.OS.Handler MHandler {
			// Reads the Java static android.os.Handler field. A Java null becomes null.
			get {
				const string __id = "mHandler.Landroid/os/Handler;";

				var __v = _members.StaticFields.GetObjectValue (__id);
				return global::Java.Lang.Object.GetObject<global::Android.OS.Handler> (__v.Handle, JniHandleOwnership.TransferLocalRef);
			}
			set {
				const string __id = "mHandler.Landroid/os/Handler;";

				// The local reference is deleted in finally, so it is released even if SetValue
				// throws.
				IntPtr native_value = JNIEnv.ToLocalJniHandle (value);
				try {
					_members.StaticFields.SetValue (__id, new JniObjectReference (native_value));
				} finally {
					JNIEnv.DeleteLocalRef (native_value);
				}
			}
		}

		// Metadata.xml XPath field reference: path="/api/package[@name='com.GalteTec.PMSyncService']/class[@name='SendCommand']/field[@name='ProtocolResult']"
		[Register ("ProtocolResult")]
		public static int ProtocolResult {
			// "I" marks a Java int static field. The value is read directly, with no references
			// involved.
			get {
				const string __id = "ProtocolResult.I";

				int __ret = _members.StaticFields.GetInt32Value (__id);
				return __ret;
			}
			// Stores the int straight into the Java static field, where other code that reads
			// ProtocolResult sees it on the next access.
			set {
				const string __id = "ProtocolResult.I";

				try {
					_members.StaticFields.SetValue (__id, value);
				} finally {
				}
			}
		}

	}
}
