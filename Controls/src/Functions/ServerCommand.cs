/*
 * Sends a command to the server through the listview connection and reacts to the reply. On
 * success it shows any message elements from the response and runs ONSUCCESS; otherwise it runs
 * ONFAILURE. ONCOMPLETE then runs in both cases.
 */
using System;
using XmlLib;
using Locale = Lanlavo.Locale;
using MessageBox = UI.MessageBox;
using static Recview.RScript;
using static Listview.LScript;
using Cache;
using Common;

namespace Functions
{
	public class ServerCommand : FunctionBase
	{
		private string Command;
		private string Title;
		private string Progress;
		private FunctionList OnSuccess;
		private FunctionList OnFailure;
		private FunctionList OnComplete;
		
		public ServerCommand(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
			: base(xml, control, recview, listview_obj, listview)
		{
			Command = xml.Str("command");
			// Title defaults to the localized server-response caption and heads the message box.
			Title = xml.Str("title", Locale.Res.MsgServerResponse);
			Progress = xml.Str("progress");
			OnSuccess = new FunctionList(xml, "ONSUCCESS", control, recview, listview_obj, listview);
			OnFailure = new FunctionList(xml, "ONFAILURE", control, recview, listview_obj, listview);
			OnComplete = new FunctionList(xml, "ONCOMPLETE", control, recview, listview_obj, listview);
		}
		
		public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
		{
			string COMMAND = Command;
			if (other_rec == null)
			{
				other_rec = rec;
			}
			// The command template is filled from the other record or, failing that, the main
			// record; with neither, it is sent as written. The callbacks receive other_rec after
			// this fallback.
			if (other_rec != null)
			{
				COMMAND = other_rec.GetRecord().InsertValues(COMMAND, true, false, false);
			}
			XmlNode x = new XmlNode("COMMAND");
			x.Set("command", COMMAND);
			Listview.Conn.CommandStart(x, delegate(TaskInstance task, XmlNode response) {
				if (task.Success)
				{
					if (response != null)
					{
						String MSG = "";
						// Every non-empty child named message, in any letter case, is collected
						// and joined with CR LF, so "Saved" and "Sent" show as two lines. No box
						// appears when there are none.
						foreach (XmlNode n in response)
						{
							if (n.Name.Equals("message", StringComparison.CurrentCultureIgnoreCase) && n.Text.Length > 0)
							{
								if (MSG.Length > 0)
								{
									MSG += "\r\n";
								}
								MSG += n.Text;
							}
						}
						if (!string.IsNullOrEmpty(MSG))
						{
							MessageBox.Show(Title, MSG);
						}
					}
					OnSuccess.Execute(rset, rec, other_set, other_rec);
				}
				else
				{
					OnFailure.Execute(rset, rec, other_set, other_rec);
				}
				// ONCOMPLETE runs after either branch, once the task has finished.
				OnComplete.Execute(rset, rec, other_set, other_rec);
			}, "Command", Progress);
		}
	}
}
