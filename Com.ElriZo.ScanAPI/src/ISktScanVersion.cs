/*
 * Binds a Java version record as nine read-only int getters, each calling its Java method with the
 * "()I" signature. Major, Middle, Minor and Build and the Year-to-Minute fields are all separate
 * calls, and nothing here combines them, so each read is its own call into Java and a caller that
 * wants one version or date value has to assemble it.
 */
using Android.Runtime;
using Java.Lang;

namespace Com.ElriZo.ScanAPI
{
    [Register("com/ElriZo/ScanAPI/ISktScanVersion", "", "Com.ElriZo.ScanAPI.ISktScanVersionInvoker")]
    public interface ISktScanVersion : IJavaObject
    {
		int Major {
			[Register("getMajor", "()I", "GetGetMajorHandler:Com.ElriZo.ScanAPI.ISktScanVersionInvoker, MidaRen")]
			get;
		}

		int Middle {
			[Register("getMiddle", "()I", "GetGetMiddleHandler:Com.ElriZo.ScanAPI.ISktScanVersionInvoker, MidaRen")]
			get;
		}

		int Minor {
			[Register("getMinor", "()I", "GetGetMinorHandler:Com.ElriZo.ScanAPI.ISktScanVersionInvoker, MidaRen")]
			get;
		}

		int Build {
			[Register("getBuild", "()I", "GetGetBuildHandler:Com.ElriZo.ScanAPI.ISktScanVersionInvoker, MidaRen")]
			get;
		}

		/// <summary>
		/// The managed side applies no range check, so each of these fields is exactly the int that
		/// its Java getter returns.
		/// </summary>
		int Year {
			[Register("getYear", "()I", "GetGetYearHandler:Com.ElriZo.ScanAPI.ISktScanVersionInvoker, MidaRen")]
			get;
		}

		int Month {
			[Register("getMonth", "()I", "GetGetMonthHandler:Com.ElriZo.ScanAPI.ISktScanVersionInvoker, MidaRen")]
			get;
		}

		int Day {
			[Register("getDay", "()I", "GetGetDayHandler:Com.ElriZo.ScanAPI.ISktScanVersionInvoker, MidaRen")]
			get;
		}

		int Hour {
			[Register("getHour", "()I", "GetGetHourHandler:Com.ElriZo.ScanAPI.ISktScanVersionInvoker, MidaRen")]
			get;
		}

		int Minute {
			[Register("getMinute", "()I", "GetGetMinuteHandler:Com.ElriZo.ScanAPI.ISktScanVersionInvoker, MidaRen")]
			get;
		}
    }
}
