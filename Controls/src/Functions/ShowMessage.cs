using System;
using System.Web;

using Android.Content;
using Android.Util;
using Android.OS;
using Android.App;
using Android.Webkit;
using Android.Widget;
using Android.Views;

using Cache;
using XmlLib;
using UI;
using Lanlavo.Locale;
using Discount;

namespace Functions
{
	//Show a message to the user
	public class ShowMessage : FunctionBase
	{
		string Title, Msg, Sound;
		/// <summary>
		/// Any value other than the three known styles, including null, falls through to a dialog.
		/// </summary>
		string DialogStyle = String.Empty;
		bool Error;

		//XML format
		//<function activate="ShowMessage" title="" msg="" sound="" error="" dialogStyle=[Dialog|Short Toast|Long Toast]/>
		//  function --    Required, must be 'ShowMessage'
		//  title    -- The title of the message, default is empty
		//  msg      -- The message, default is empty
		//  sound    -- What sound effect to use, see UI.MessageBox.PlayTone(), default is empty
		//  error    -- Boolean, throw an exception, default false
		public ShowMessage(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview) : base(xml, control, recview, listview_obj, listview)
		{
			Title = xml["title"];
			Msg = xml["msg"];
			Sound = xml["sound"];
			Error = xml.Bool("error");
			DialogStyle = xml["dialogStyle"];
		}

		//How long toast messages should be displayed
		public static float ToastLengthShort = 2.0f;
		/// <summary>
		/// Durations passed straight to MessageBox.Toast; static, so changing one affects every
		/// ShowMessage.
		/// </summary>
		public static float ToastLengthLong = 3.5f;

		//Execute ShowMessage
		public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
		{
			// The secondary record, when given, wins for value substitution.
			if (other_rec != null)
				rec = other_rec;

			if (!String.IsNullOrEmpty(Sound))
				MessageBox.PlayTone(Sound);

			// The connection is required even when a record is present, because ConvertSpecial
			// below always runs on it.
			Cache.Conn conn = null;
			if (Recview != null)
				conn = Recview.Conn;
			else if (rset != null)
				conn = rset.Table.Conn;
			else if (other_set != null)
				conn = other_set.Table.Conn;
			if (conn == null)
				throw new Exception("No database connection found");

			string title = Title;
			string msg = Msg;
			// If both title and message are empty nothing happens at all: no dialog, no toast, and
			// no exception even when error is set; only the sound has played.
			if (!String.IsNullOrEmpty(msg) || !String.IsNullOrEmpty(title))
			{
				if (rec != null)
				{
					var record = rec.GetRecord();

					if (!String.IsNullOrEmpty(title))
						title = record.InsertValues(title, true, false, false);
					// The message is substituted even when empty; the title only when present.
					msg = record.InsertValues(msg, true, false, false);
				}
				else
				{
					if (!String.IsNullOrEmpty(title))
						title = conn.InsertValues(title, true, false, false);
					msg = conn.InsertValues(msg, true, false, false);
				}
				if (!String.IsNullOrEmpty(title))
					title = conn.ConvertSpecial(null, title, false);
				msg = conn.ConvertSpecial(null, msg, false);

				// Turns the two-character sequence backslash-n from the XML into a real line
				// break; only the message gets this, not the title.
				msg = msg.Replace("\\n", "\n");

				if (!Error)
				{
					switch (DialogStyle)
					{
						case "Dialog":
							MessageBox.Show(title, msg);
							break;
						case "Short Toast":
							MessageBox.Toast(msg, ShowMessage.ToastLengthShort);
							break;
						case "Long Toast":
							MessageBox.Toast(msg, ShowMessage.ToastLengthLong);
							break;
						default:
							MessageBox.Show(title, msg);
							break;
					}
				}
				else
				{
					// With error set, the message is thrown instead of shown; a title becomes the
					// outer message and the text the inner exception, so callers see the title
					// first.
					if (!String.IsNullOrEmpty(title))
						throw new Exception(title, new Exception(msg));
					else
						throw new Exception(msg);
				}
			}
		}
	}
}
