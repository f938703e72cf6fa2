/*
 * Binds a Java scan property whose getters and setters map one-to-one to Java methods by name and
 * JNI signature. ID, Type, Byte, Ulong and the Context object can be read and written, while
 * Version, Symbology, Array and String return nested bound interfaces and are read-only here. When
 * a managed class implements this interface, each Java call is routed through the handler named
 * before the colon in each attribute, so those names must stay in step with
 * ISktScanPropertyInvoker in MidaRen.
 */
using System;
using Android.Runtime;
using Java.Lang;

namespace Com.ElriZo.ScanAPI
{
    [Register("com/ElriZo/ScanAPI/ISktScanProperty", "", "Com.ElriZo.ScanAPI.ISktScanPropertyInvoker")]
    public interface ISktScanProperty : IJavaObject
    {
		/// <summary>
		/// Passes one Java object to the Java setObject method and returns nothing, as the
		/// "(Ljava/lang/Object;)V" signature states.
		/// </summary>
		[Register("setObject", "(Ljava/lang/Object;)V", "GetSetObject_Ljava_lang_Object_Handler:Com.ElriZo.ScanAPI.ISktScanPropertyInvoker, MidaRen")]
		void SetObject (Java.Lang.Object p0);

		Java.Lang.Object Context {
			[Register("getContext", "()Ljava/lang/Object;", "GetGetContextHandler:Com.ElriZo.ScanAPI.ISktScanPropertyInvoker, MidaRen")]
			get;
			[Register("setContext", "(Ljava/lang/Object;)V", "GetSetContext_Ljava_lang_Object_Handler:Com.ElriZo.ScanAPI.ISktScanPropertyInvoker, MidaRen")]
			set;
		}

		int ID {
			[Register("getID", "()I", "GetGetIDHandler:Com.ElriZo.ScanAPI.ISktScanPropertyInvoker, MidaRen")]
			get;
			[Register("setID", "(I)V", "GetSetID_IHandler:Com.ElriZo.ScanAPI.ISktScanPropertyInvoker, MidaRen")]
			set;
		}

		int Type {
			[Register("getType", "()I", "GetGetTypeHandler:Com.ElriZo.ScanAPI.ISktScanPropertyInvoker, MidaRen")]
			get;
			[Register("setType", "(I)V", "GetSetType_IHandler:Com.ElriZo.ScanAPI.ISktScanPropertyInvoker, MidaRen")]
			set;
		}

		char Byte {
			[Register("getByte", "()C", "GetGetByteHandler:Com.ElriZo.ScanAPI.ISktScanPropertyInvoker, MidaRen")]
			get;
			[Register("setByte", "(C)V", "GetSetByte_CHandler:Com.ElriZo.ScanAPI.ISktScanPropertyInvoker, MidaRen")]
			set;
		}

		/// <summary>
		/// Despite its name, Ulong binds to a signed Java long ("J"), so it holds values in the
		/// signed range of C# long.
		/// </summary>
		long Ulong {
			[Register("getUlong", "()J", "GetGetUlongHandler:Com.ElriZo.ScanAPI.ISktScanPropertyInvoker, MidaRen")]
			get;
			[Register("setUlong", "(J)V", "GetSetUlong_JHandler:Com.ElriZo.ScanAPI.ISktScanPropertyInvoker, MidaRen")]
			set;
		}

		ISktScanVersion Version {
			[Register("getVersion", "()Lcom/ElriZo/ScanAPI/ISktScanVersion;", "GetGetVersionHandler:Com.ElriZo.ScanAPI.ISktScanPropertyInvoker, MidaRen")]
			get;
		}

		ISktScanSymbology Symbology {
			[Register("getSymbology", "()Lcom/ElriZo/ScanAPI/ISktScanSymbology;", "GetGetSymbologyHandler:Com.ElriZo.ScanAPI.ISktScanPropertyInvoker, MidaRen")]
			get;
		}

		ISktScanArray Array {
			[Register("getArray", "()Lcom/ElriZo/ScanAPI/ISktScanArray;", "GetGetArrayHandler:Com.ElriZo.ScanAPI.ISktScanPropertyInvoker, MidaRen")]
			get;
		}

		ISktScanString String {
			[Register("getString", "()Lcom/ElriZo/ScanAPI/ISktScanString;", "GetGetStringHandler:Com.ElriZo.ScanAPI.ISktScanPropertyInvoker, MidaRen")]
			get;
		}
    }
}
