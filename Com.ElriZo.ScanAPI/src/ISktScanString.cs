/*
 * Binds a Java string holder: Value reads and writes a Java String through getValue and setValue,
 * and the read-only Length comes from a separate getLength call rather than from Value.
 */
using System;
using Android.Runtime;
using Java.Lang;

namespace Com.ElriZo.ScanAPI
{
    [Register("com/ElriZo/ScanAPI/ISktScanString", "", "Com.ElriZo.ScanAPI.ISktScanStringInvoker")]
    public interface ISktScanString : IJavaObject
    {
		string Value {
			[Register("getValue", "()Ljava/lang/String;", "GetGetValueHandler:Com.ElriZo.ScanAPI.ISktScanStringInvoker, MidaRen")]
			get;
			[Register("setValue", "(Ljava/lang/String;)V", "GetSetValue_Ljava_lang_String_Handler:Com.ElriZo.ScanAPI.ISktScanStringInvoker, MidaRen")]
			set;
		}

		int Length {
			[Register("getLength", "()I", "GetGetLengthHandler:Com.ElriZo.ScanAPI.ISktScanStringInvoker, MidaRen")]
			get;
		}
    }
}
