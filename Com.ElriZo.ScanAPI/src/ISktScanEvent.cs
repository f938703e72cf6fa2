/*
 * Exposes a Java scan event to managed code as a binding interface: each read-only property is
 * tied by its Register attribute to a Java getter name and JNI signature, and calls go through
 * ISktScanEventInvoker in assembly MidaRen. ID and DataType are plain ints, and the other getters
 * return the event's data as a char, a long, a string or a bound ISktScanDecodedData object.
 */
using System;
using Android.Runtime;
using Java.Lang;

namespace Com.ElriZo.ScanAPI
{
    [Register("com/ElriZo/ScanAPI/ISktScanEvent", "", "Com.ElriZo.ScanAPI.ISktScanEventInvoker")]
    public interface ISktScanEvent : IJavaObject
    {
		int ID {
			[Register("getID", "()I", "GetGetIDHandler:Com.ElriZo.ScanAPI.ISktScanEventInvoker, MidaRen")]
			get;
		}

		int DataType {
			[Register("getDataType", "()I", "GetGetDataTypeHandler:Com.ElriZo.ScanAPI.ISktScanEventInvoker, MidaRen")]
			get;
		}

		/// <summary>
		/// The "()C" signature means the Java getter returns a 16-bit Java char, which maps to a C#
		/// char rather than to a byte.
		/// </summary>
		char DataByte {
			[Register("getDataByte", "()C", "GetGetDataByteHandler:Com.ElriZo.ScanAPI.ISktScanEventInvoker, MidaRen")]
			get;
		}

		long DataLong {
			[Register("getDataLong", "()J", "GetGetDataLongHandler:Com.ElriZo.ScanAPI.ISktScanEventInvoker, MidaRen")]
			get;
		}

		string DataString {
			[Register("getDataString", "()Ljava/lang/String;", "GetGetDataStringHandler:Com.ElriZo.ScanAPI.ISktScanEventInvoker, MidaRen")]
			get;
		}

		ISktScanDecodedData DataDecodedData {
			[Register("getDataDecodedData", "()Lcom/ElriZo/ScanAPI/ISktScanDecodedData;", "GetGetDataDecodedDataHandler:Com.ElriZo.ScanAPI.ISktScanEventInvoker, MidaRen")]
			get;
		}
    }
}
