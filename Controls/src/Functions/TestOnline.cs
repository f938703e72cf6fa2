/*
 * Runs the THEN functions when the device is online and the ELSE functions otherwise. With
 * pinggateway set, being online also requires the configured server to be reachable. That check
 * runs in a background task after the host and port are parsed from the Network preference.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Collections.Concurrent;

using Plugin.Connectivity;

using Cache;
using Common;
using Recview;
using Lanlavo.Locale;

namespace Functions
{
    public class TestOnline: FunctionBase
    {
        bool PingGateway;
        /// <summary>
        /// Both lists are built at construction and run with the same arguments.
        /// </summary>
        FunctionList OnThen;
        FunctionList OnElse;

		public TestOnline(XmlLib.XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
		{
            PingGateway = Xml.BoolYesNo("pinggateway", false);

            OnThen = new FunctionList(xml, "THEN", control, recview, listview_obj, listview);
            OnElse = new FunctionList(xml, "ELSE", control, recview, listview_obj, listview);
        }

		public override void Execute(Cache.Recordset rset, Cache.IRecord rec, Cache.Recordset other_set, Cache.IRecord other_rec)
		{
            if (other_rec == null)
                other_rec = rec;

            // With no network connection, ELSE runs at once without any reachability check.
            if (Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
            {
                if (PingGateway)
                {
                    string host = Preferences.Str("Network", "DRABELIOServer");
                    int port = XmlLib.XmlSocket.DEFAULT_PORT;

                    StringComparison comp = StringComparison.InvariantCulture;
                    if (host.StartsWith("http://", comp))
                        host = host.Substring(7);
                    if (host.StartsWith("https://", comp))
                        host = host.Substring(8);
                    // Text after the last colon is the port: name:9000 gives host name and port
                    // 9000. Without a colon the default socket port is kept, and a non-numeric
                    // port throws.
                    int index = host.LastIndexOf(":", comp);
                    if (index >= 0)
                    {
                        if (!int.TryParse(host.Substring(index + 1), out port))
                            throw new FormatException("Invalid port found in gateway string.");

                        host = host.Substring(0, index);
                    }

                    // The reachability check runs on a background task, so THEN or ELSE run after
                    // Execute has returned; they run on the UI thread, where an error is shown.
                    new Task(async () =>
                    {
                        // 2000 is the timeout in milliseconds passed to the connectivity plugin.
                        bool reachable = await CrossConnectivity.Current.IsRemoteReachable(host, port, 2000);
                        UI.ViewExtensions.BeginSafeInvoke(UI.DrabelioActivity.CurrentActivity, () =>
                        {
                            if (reachable)
                                OnThen.Execute(rset, rec, other_set, other_rec);
                            else
                                OnElse.Execute(rset, rec, other_set, other_rec);
                        });
                    }).Start();
                }
                else
                {
                    // Without pinggateway, being connected is enough and THEN runs synchronously.
                    OnThen.Execute(rset, rec, other_set, other_rec);
                }
            }
            else
            {
                OnElse.Execute(rset, rec, other_set, other_rec);
            }
        }
	}
}
