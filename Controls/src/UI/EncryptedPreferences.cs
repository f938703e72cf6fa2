/*
 * Password get and save helpers keyed by section; both return the value they are given, and
 * clearing takes no action.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.IO;
using Java.Math;
using Java.Security;

using Global;

namespace UI
{
	public class EncryptedPreferences
	{
		public static void ClearEncryptedPasswords()
		{
		}

		public static string GetEncryptedPassword(string section, string value)
		{
			return value;
		}

		public static string SaveEncryptedPassword(string section, string value)
		{
			return value;
		}
	}
}
