/*
 * Shows a dialog built from XML settings: a title, a question and a list of answers, each answer
 * carrying its own function list. The constructor parses the settings once into templates. Each
 * Execute fills record or connection values into copies of those templates and shows the dialog,
 * optionally with a text box. The dialog's callback runs the chosen answer's OnSelect list with
 * the same record arguments that Execute received.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
using System.Linq;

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
	//Ask a question, offer answers
	public class AskUser : FunctionBase
	{
		/// <summary>
		/// One answer button: its label template, the flag copied to the dialog, and the functions
		/// run when the button is picked.
		/// </summary>
		public class AnswerNode
		{
			public String Answer;
			public bool UserInputRequired;
			public FunctionList OnSelect;
		}
		/// <summary>
		/// Answer templates in XML order; the dialog returns an index into this list, so its order
		/// must match the copies shown.
		/// </summary>
		System.Collections.Generic.List<AnswerNode> Answers = new System.Collections.Generic.List<AnswerNode>();
		String Title, Question;

		bool GetUserInput;
		String UserInputLabel = "";
		String UserInputVariable = "";

		//<function activate="AskUser">
		//  <answer></answer> -- A set of answer nodes, with an onselect child. If none included, clicking anywhere will accept the Ask Dialog.
		//</function>
		public AskUser(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview) : base(xml, control, recview, listview_obj, listview)
		{
			Title = xml["title"];
			Question = xml["question"];
			GetUserInput = xml.BoolYesNo("getuserinput", false);
			UserInputLabel = xml.Str("userinputlabel", "");
			UserInputVariable = xml.Str("userinputvariable", "");

			// Answer nodes with an empty label are dropped, so they never appear as buttons and
			// their ONSELECT functions never run.
			foreach (XmlNode node in xml.GetChildren("ANSWER"))
			{
				AnswerNode answer = new AnswerNode();
				answer.Answer = node["answer"];
				answer.UserInputRequired = node.BoolYesNo("userinputrequired", false);
				answer.OnSelect = new FunctionList(node, "ONSELECT", control, recview, listview_obj, listview);
				if (!String.IsNullOrEmpty(answer.Answer))
					Answers.Add(answer);
			}
			// With no usable answers, a single "Ok" button with an empty function list is added,
			// so the dialog can always be dismissed.
			if (Answers.Count == 0)
			{
				AnswerNode answer = new AnswerNode();
				answer.Answer = "Ok";
				answer.UserInputRequired = false;
				answer.OnSelect = new FunctionList();
				Answers.Add(answer);
			}
		}

		public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
		{
			if (other_rec == null)
				other_rec = rec; //AskUser works off of other_rec only

			// The connection comes from the recview first, then from either recordset; it is
			// required for ConvertSpecial below.
			Cache.Conn conn = null;
			if (Recview != null)
				conn = Recview.Conn;
			else if (rset != null)
				conn = rset.Table.Conn;
			else if (other_set != null)
				conn = other_set.Table.Conn;
			if (conn == null)
				throw new Exception("No database connection found");

			String title = Title;
			String question = Question;
			// Values are filled from the record when one exists, otherwise from the connection; an
			// empty title skips substitution entirely.
			if (other_rec != null)
			{
				Cache.Record rec2 = other_rec.GetRecord();
				if (!String.IsNullOrEmpty(title))
					title = rec2.InsertValues(title, true, false, false);
				question = rec2.InsertValues(question, true, false, false);
			}
			else
			{
				if (!String.IsNullOrEmpty(title))
					title = conn.InsertValues(title, true, false, false);
				question = conn.InsertValues(question, true, false, false);
			}
			if (!String.IsNullOrEmpty(title))
				title = conn.ConvertSpecial(null, title, false);
			question = conn.ConvertSpecial(null, question, false);

			// Turns the two-character sequence backslash-n written in the XML into a real line
			// break.
			question = question.Replace("\\n", "\n");

			// The substituted labels go into copies, so each run starts from the templates.
			var shown = new List<AnswerNode>();
			foreach (AnswerNode node in Answers)
			{
				String text = node.Answer;
				if (other_rec != null)
					text = other_rec.GetRecord().InsertValues(text, true, false, false);
				else
					text = conn.InsertValues(text, true, false, false);
				text = conn.ConvertSpecial(null, text, false);
				shown.Add(new AnswerNode { Answer = text, UserInputRequired = node.UserInputRequired, OnSelect = node.OnSelect });
			}

			// In text-input mode the entered text is stored before OnSelect runs, so those
			// functions can read it.
			if (GetUserInput)
			{
				MessageBox.AskWithText(title, question, shown, UserInputLabel, (answer, text) =>
				{
					// A negative or out-of-range index, for example from a dismissed dialog, runs
					// nothing.
					if (answer >= 0 && answer < Answers.Count)
					{
						if (!String.IsNullOrEmpty(UserInputVariable))
						{
							// A name starting with "&" sets a record variable only when rec is
							// non-null; any prefix other than "&" or "%" discards the text.
							if (UserInputVariable.StartsWith("&") && rec != null)
								rec.GetRecord().SetVariable(UserInputVariable, text);
							else if (UserInputVariable.StartsWith("%"))
								if (conn != null)
									conn.SetVariable(UserInputVariable, text);
								else
									throw new Exception("ModifyFields: Database connection not found, check if the parent window has closed");
						}
						// Indexes the templates, not the copies; both lists share the same
						// positions.
						Answers[answer].OnSelect.Execute(rset, rec, other_set, other_rec);
					}
				});
			}
			else
			{
				MessageBox.Ask(title, question, shown.Select(n => n.Answer).ToArray(), (answer) =>
				{
					if (answer >= 0 && answer < Answers.Count)
					{
						Answers[answer].OnSelect.Execute(rset, rec, other_set, other_rec);
					}
				});
			}
		}
	}
}
