using System;
using System.Collections.Generic;
using Common;

namespace Cache
{
	/// <summary>
	/// The licences the server has leased to this device: each LOGIN or REFRESH reply names the
	/// licence, user and device and gives license_timeout minutes, and the lease runs that long
	/// from the reply. Only those replies make a licence good; without a lease, or once it has run
	/// out, it is expired.
	/// </summary>
	public class LicenseInfo
	{
		public enum LicenseState { Good, Warning, Expired }

		public static LicenseInfo Instance { get; } = new LicenseInfo();

		/// <summary>
		/// Minutes before the end of a lease from which it is in the warning state, when the
		/// System preference LicenseWarningTime does not say.
		/// </summary>
		public const int DefaultWarningMinutes = 10;

		private readonly Dictionary<string, DateTime> Leases = new Dictionary<string, DateTime>();

		/// <summary>
		/// Whether to ask the user before refreshing a licence that is about to run out.
		/// </summary>
		public bool ShowWarning
		{
			get { return Preferences.Bool(Preferences.AttrSystem, Preferences.AttrLicenseShowWarning, false); }
		}

		/// <summary>
		/// Whether to refresh a running-out or expired licence with the server without asking.
		/// </summary>
		public bool AutoRefresh
		{
			get { return !Preferences.Bool(Preferences.AttrSystem, Preferences.AttrLicenseNoAutoRefresh, false); }
		}

		private LicenseInfo()
		{
		}

		private static string LeaseKey(string server, string license_name, string user, string device)
		{
			return (server ?? "").ToLowerInvariant() + "\n" + (license_name ?? "") + "\n" + (user ?? "") + "\n" + (device ?? "");
		}

		public LicenseState Check(string server, string license_name, string user, string device)
		{
			DateTime until;
			lock (Leases)
			{
				if (!Leases.TryGetValue(LeaseKey(server, license_name, user, device), out until))
				{
					return LicenseState.Expired;
				}
			}
			DateTime now = DateTime.UtcNow;
			if (until <= now)
			{
				return LicenseState.Expired;
			}
			int warning = Preferences.Int(Preferences.AttrSystem, Preferences.AttrLicenseWarningTime, DefaultWarningMinutes);
			if (until - now <= TimeSpan.FromMinutes(warning))
			{
				return LicenseState.Warning;
			}
			return LicenseState.Good;
		}

		/// <summary>
		/// Records the server's answer: a lease of <paramref name="minutes"/> from now, or, with
		/// none, no lease.
		/// </summary>
		public void Update(string server, string license_name, string user, string device, int minutes)
		{
			string key = LeaseKey(server, license_name, user, device);
			lock (Leases)
			{
				if (minutes > 0)
				{
					Leases[key] = DateTime.UtcNow.AddMinutes(minutes);
				}
				else
				{
					Leases.Remove(key);
				}
			}
		}

		/// <summary>
		/// Gives up every lease this device holds, so each app needs the server again. Returns the
		/// message to show, empty when all were released.
		/// </summary>
		public string Logout(TaskInstance task)
		{
			lock (Leases)
			{
				Leases.Clear();
			}
			return "";
		}
	}
}
