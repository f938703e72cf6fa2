using System;
using System.Collections.Generic;

using Common;

namespace Security
{
    /// <summary>
    /// The inactivity timer of each network: a secure app's session on a network expires when
    /// nothing used that network for longer than its lock time (in minutes), and the app then
    /// locks. Networks are known by the name of the preference section whose server they use, so
    /// a script network without a server of its own shares the default network's timer. Also
    /// holds whether the device's location service is on. Time is the device's elapsed realtime, so
    /// changes of the wall clock don't unlock or lock.
    /// </summary>
    public class Manager
    {
        private static readonly Manager _Instance = new Manager();
        public static Manager Instance { get { return _Instance; } }

        private readonly Dictionary<string, long> LastActivity = new Dictionary<string, long>();
        private readonly Dictionary<string, int> LockTimes = new Dictionary<string, int>();

        /// <summary>Set by the launcher as the GPS provider is turned on or off.</summary>
        public bool LocationEnabled { get; set; }

        /// <summary>
        /// The network a network name, a section name ("Network-A") or a section label
        /// ("Network - A") stands for; "" is the default network.
        /// </summary>
        private static string NetworkKey(string network)
        {
            return Preferences.Instance.FindNetworkName(Preferences.NetworkBaseName(network ?? ""));
        }

        /// <summary>The network was used just now.</summary>
        public void UpdateActivity(string network)
        {
            string key = NetworkKey(network);
            lock (LastActivity)
                LastActivity[key] = Android.OS.SystemClock.ElapsedRealtime();
        }

        public void UpdateActivity(Cache.Conn conn)
        {
            UpdateActivity(conn.NetworkName);
        }

        /// <summary>
        /// Whether the network's session has been unused for longer than its lock time. A positive
        /// lockTime (as the server sends at login) becomes the network's lock time; with 0 the
        /// network keeps the one it has, else the LockTime preference of its section, else the
        /// system one. A network not seen before starts its session now. A lock time of 0 or less
        /// never expires.
        /// </summary>
        public bool CheckExpired(string network, int lockTime)
        {
            string key = NetworkKey(network);
            lock (LastActivity)
            {
                if (lockTime > 0)
                    LockTimes[key] = lockTime;

                long now = Android.OS.SystemClock.ElapsedRealtime();
                long last;
                if (!LastActivity.TryGetValue(key, out last))
                {
                    LastActivity[key] = now;
                    return false;
                }

                int minutes;
                if (!LockTimes.TryGetValue(key, out minutes))
                {
                    int system = Preferences.Int(Preferences.AttrSystemInternal, Preferences.AttrLockTime, Preferences.DefaultLockTime);
                    minutes = Preferences.Int(Preferences.NetworkSectionName(key), Preferences.AttrLockTime, system);
                }
                return minutes > 0 && now - last > minutes * 60000L;
            }
        }

        /// <summary>The connection's network, with the lock time the server gave the connection.</summary>
        public bool CheckExpired(Cache.Conn conn)
        {
            return CheckExpired(conn.NetworkName, conn.Locktime);
        }

        /// <summary>
        /// Ends the session of one network (a section or network name), or of all with null, after
        /// a login, logout or change of user: the next check starts a new one.
        /// </summary>
        public void Reset(string network)
        {
            lock (LastActivity)
            {
                if (network == null)
                    LastActivity.Clear();
                else
                    LastActivity.Remove(NetworkKey(network));
            }
        }
    }
}
