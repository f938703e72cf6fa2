/*
 * Exposes a Java scan message to managed code: each read-only property binds to a Java getter
 * through the JNI signature in its Register attribute, so the Java and C# return types must match
 * exactly. A message carries device details (interface, GUID, name and type), an ID, a result
 * value and a nested ISktScanEvent, which is bound in the same way.
 */
using System;
using Android.Runtime;
using Java.Lang;

namespace Com.ElriZo.ScanAPI
{
    /// <summary>
    /// The invoker type named here must exist in assembly MidaRen under this exact name, since
    /// every connector below refers to it.
    /// </summary>
    [Register("com/ElriZo/ScanAPI/ISktScanMsg", "", "Com.ElriZo.ScanAPI.ISktScanMsgInvoker")]
    public interface ISktScanMsg : IJavaObject
    {
        ISktScanDevice DeviceInterface {
            [Register("getDeviceInterface", "()Lcom/ElriZo/ScanAPI/ISktScanDevice;", "GetGetDeviceInterfaceHandler:Com.ElriZo.ScanAPI.ISktScanMsgInvoker, MidaRen")]
            get;
        }

		string DeviceGuid {
			[Register("getDeviceGuid", "()Ljava/lang/String;", "GetGetDeviceGuidHandler:Com.ElriZo.ScanAPI.ISktScanMsgInvoker, MidaRen")]
			get;
		}

		int ID {
			[Register("getID", "()I", "GetGetIDHandler:Com.ElriZo.ScanAPI.ISktScanMsgInvoker, MidaRen")]
			get;
		}

        string DeviceName {
            [Register("getDeviceName", "()Ljava/lang/String;", "GetGetDeviceNameHandler:Com.ElriZo.ScanAPI.ISktScanMsgInvoker, MidaRen")]
            get;
        }

		/// <summary>
		/// "()J" is a signed 64-bit Java long, which matches C# long, so DeviceType and Result
		/// carry the Java value without narrowing.
		/// </summary>
		long DeviceType {
			[Register("getDeviceType", "()J", "GetGetDeviceTypeHandler:Com.ElriZo.ScanAPI.ISktScanMsgInvoker, MidaRen")]
			get;
		}

		ISktScanEvent Event {
			[Register("getEvent", "()Lcom/ElriZo/ScanAPI/ISktScanEvent;", "GetGetEventHandler:Com.ElriZo.ScanAPI.ISktScanMsgInvoker, MidaRen")]
			get;
		}

		long Result {
			[Register("getResult", "()J", "GetGetResultHandler:Com.ElriZo.ScanAPI.ISktScanMsgInvoker, MidaRen")]
			get;
		}
    }
}
