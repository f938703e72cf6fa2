/*
 * Binds a Java symbology record, with ID, Status and Flags as read-write ints and Name as a
 * read-only string, each mapped to its Java getter or setter by name and JNI signature. Every Java
 * call goes through the ISktScanSymbologyInvoker handlers that the attributes name in assembly
 * MidaRen.
 */
using System;
using Android.Runtime;
using Java.Lang;

namespace Com.ElriZo.ScanAPI
{
    [Register("com/ElriZo/ScanAPI/ISktScanSymbology", "", "Com.ElriZo.ScanAPI.ISktScanSymbologyInvoker")]
    public interface ISktScanSymbology : IJavaObject
    {
		int ID {
			[Register("getID", "()I", "GetGetIDHandler:Com.ElriZo.ScanAPI.ISktScanSymbologyInvoker, MidaRen")]
			get;
			[Register("setID", "(I)V", "GetSetID_IHandler:Com.ElriZo.ScanAPI.ISktScanSymbologyInvoker, MidaRen")]
			set;
		}

		string Name {
			[Register("getName", "()Ljava/lang/String;", "GetGetNameHandler:Com.ElriZo.ScanAPI.ISktScanSymbologyInvoker, MidaRen")]
			get;
		}

		int Status {
			[Register("getStatus", "()I", "GetGetStatusHandler:Com.ElriZo.ScanAPI.ISktScanSymbologyInvoker, MidaRen")]
			get;
			[Register("setStatus", "(I)V", "GetSetStatus_IHandler:Com.ElriZo.ScanAPI.ISktScanSymbologyInvoker, MidaRen")]
			set;
		}

        /// <summary>
        /// Flags is registered with both getFlags and setFlags, so a managed implementation has to
        /// supply both accessors.
        /// </summary>
        int Flags {
	        [Register("getFlags", "()I", "GetGetFlagsHandler:Com.ElriZo.ScanAPI.ISktScanSymbologyInvoker, MidaRen")]
            get;
            [Register("setFlags", "(I)V", "GetSetFlags_IHandler:Com.ElriZo.ScanAPI.ISktScanSymbologyInvoker, MidaRen")]
            set;
        }
    }
}
