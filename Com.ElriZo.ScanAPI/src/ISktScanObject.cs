/*
 * Binds the Java top-level scan object, which pairs an ISktScanProperty with an ISktScanMsg; each
 * getter returns another bound interface, wrapped through that interface's own invoker.
 */
using Android.Runtime;
using Java.Lang;

namespace Com.ElriZo.ScanAPI
{
    [Register("com/ElriZo/ScanAPI/ISktScanObject", "", "Com.ElriZo.ScanAPI.ISktScanObjectInvoker")]
    public interface ISktScanObject : IJavaObject
    {
		ISktScanProperty Property {
			[Register("getProperty", "()Lcom/ElriZo/ScanAPI/ISktScanProperty;", "GetGetPropertyHandler:Com.ElriZo.ScanAPI.ISktScanObjectInvoker, MidaRen")]
			get;
		}

		ISktScanMsg Message {
			[Register("getMessage", "()Lcom/ElriZo/ScanAPI/ISktScanMsg;", "GetGetMessageHandler:Com.ElriZo.ScanAPI.ISktScanObjectInvoker, MidaRen")]
			get;
		}
    }
}
