using System;
using System.Collections.Generic;
using System.Web;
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
	//ModifyFields function
	//Modify one or many fields
	//<function activate="ModifyFields">
	//  <field/>    -- Zero or more Field nodes. Should have 'name' and 'value' attributes
	//</function>
	public class ModifyFields : FunctionBase
	{
		System.Collections.Generic.List<ModifyItem> ModifyList = new System.Collections.Generic.List<ModifyItem>();
		/// <summary>
		/// Reverse swaps the main and secondary sets; otherwise UseMain or UseSecondary makes both
		/// sides the same. Reverse takes precedence and UseMain beats UseSecondary.
		/// </summary>
		bool UseMain, UseSecondary, Reverse, Save;

		//<function activate="ModifyFields">
		//  <field name="field_name" data="%field_name%"/>         -- The name is a field name in the main table, the data is what to set it to
		//  <field name="%variable_name" data="%field_name%"/>     -- If the name starts with a % or a &, write the data to that database or record variable
		//														       Use local variables if you want to be able to pass the data to another function
		//														       that is written later in the same script (like a subroutine function)
		//														       Use %database variables to pass data from one script to another (you would have to read
		//														       the variable from a function on the other screen, since there are separate database and record scripts
		//  <modify ...>
		//    <field   name="field_name" data="%field_name%"/> -- same as above
		//    <field   name="%variable"  data="%field_name%"/> -- same as above
		//    <pattern pattern="Regular Expression" data="Replace with capture groups"/> -- As in SaveVariable, one or more regular expressions that can use capture groups
		//                                                                                  to transform the field. If multiple field nodes are in the pattern group,
		//                                                                                  the last one that matches will be used.
		//  </modify>
		//	
		//</function>

		public ModifyFields(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview) : base(xml, control, recview, listview_obj, listview)
		{
			UseMain = xml.Bool("usemain");
			UseSecondary = xml.Bool("usesecondary");
			Reverse = xml.Bool("reverse");
			Save = xml.Bool("save");

			// A MODIFY child is optional; without it FIELD and VARIABLE nodes are read from the
			// function node itself.
			XmlNode modify = xml.Child("MODIFY");
			if (modify == null)
				modify = xml; //for backward compatibility

			foreach (XmlNode node in modify.GetChildren("FIELD"))
				ModifyList.Add(new ModifyItem(node));
			// VARIABLE entries are always added after all FIELD entries, whatever their order in
			// the XML, so they run later.
			foreach (XmlNode node in modify.GetChildren("VARIABLE"))
				ModifyList.Add(new ModifyItem(node, true));

			// An empty list is rejected while the script loads, not when it runs.
			if (ModifyList.Count == 0)
				throw new Exception("No FIELD or VARIABLE children found for ModifyFields");
		}

		public override void Execute(Cache.Recordset rset, Cache.IRecord rec, Cache.Recordset other_set, Cache.IRecord other_rec)
		{
			Cache.Conn conn = null;
			if (Recview != null && Recview.Conn != null)
				conn = Recview.Conn;
			else if (rset != null && rset.Table != null && rset.Table.Conn != null)
				conn = rset.Table.Conn;
			else if (other_set != null && other_set.Table != null && other_set.Table.Conn != null)
				conn = other_set.Table.Conn;

			// The defaults fill in first, so the swap below never leaves one side null while the
			// other is set.
			if (other_set == null)
				other_set = rset;
			if (other_rec == null)
				other_rec = rec;

			if (Reverse)
			{
				Recordset t = rset;
				rset = other_set;
				other_set = t;
				IRecord u = rec;
				rec = other_rec;
				other_rec = u;
			}
			else if (UseMain)
			{
				other_set = rset;
				other_rec = rec;
			}
			else if (UseSecondary)
			{
				rset = other_set;
				rec = other_rec;
			}

			// Field lookup uses the target record chosen above; with no record, names must be
			// variables or they are skipped.
			var Fields = (rec == null ? null : rec.GetRecord()?.Fields);
			string tableName = Fields == null ? "Unknown" : Fields.Table.TableName;

			foreach (var node in ModifyList)
			{
				if (String.IsNullOrEmpty(node.Name))
					throw new Exception("Field name missing in ModifyFields");
				var field = Fields == null ? null : Fields[node.Name];

				String value = node.Data;

				//Replace {} and {[]} variables
				if (other_rec != null && other_rec.GetRecord() != null)
				{
					// Values are read from other_rec, the source, and written to rec, the target;
					// with Reverse these swap roles.
					value = other_rec.GetRecord().InsertValues(value, false, false, false);
					value = other_rec.GetRecord().Table.Conn.ConvertSpecial(field, value, false);
				}
				else if (conn != null)
				{
					value = conn.InsertValues(value, false, false, false);
					value = conn.ConvertSpecial(field, value, false);
				}

				//Convert \n and \\ characters
				for (int i = 0; i < value.Length;)
				{
					// Unescapes in one pass. Example: a\\n becomes a\n (a backslash and n), not a
					// newline, because scanning resumes after the written character. A lone
					// trailing backslash is kept.
					int bslash = value.IndexOf('\\', i);
					if (bslash < 0 || bslash == value.Length - 1)
						i = value.Length;
					else
					{
						char c = value[bslash + 1];
						if (c == 'n')
							c = '\n';
						else if (c == 'r')
							c = '\r';
						else if (c != '\\') //leave alone if it's not \n, \r or \\
						{
							// Unknown escapes such as \t are kept as two characters.
							i += 2;
							continue;
						}
						value = value.Substring(0, bslash) + c + value.Substring(bslash + 2);
						i = bslash + 1;
					}
				}

				//Do pattern capture
				if (node.Patterns != null && node.Patterns.Count > 0)
				{
					string res = null;
					// With patterns present, a value that matches none leaves this target
					// untouched.
					if (node.Patterns.TestPatterns(value, ref res))
						value = res;
					else
						continue; // pattern doesn't match, keep the field unchanged
				}

				// An "&" name without a record falls through to the branches below and is neither
				// set nor reported.
				if (node.Name.StartsWith("&") && rec != null)
					rec.GetRecord().SetVariable(node.Name, value);
				else if (node.Name.StartsWith("%"))
					if (conn != null)
						conn.SetVariable(node.Name, value);
					else
						throw new Exception("ModifyFields: Database connection not found, check if the parent window has closed");
				else if (rec != null)
				{
					if (rec.GetRecord() == null)
						throw new Exception("ModifyFields: record to modify not found, check if the parent window has closed");

					if (field == null)
						throw new Exception(Res.ErrField0NotFoundInTable1.Fmt(node.Name, tableName));

					if (field.Options != null)
					{
						// A display text that matches an option is stored as that option's value;
						// anything else is stored as given.
						Common.OptionList.OptionValue option = field.Options.FindDisplay(value);
						if (option != null)
							value = option.Value;
					}

					if (field.Datatype != Field.DatatypeEnum.DATATYPE_FILE)
					{
						rec.Set(field, value);
					}
					else
					{
						if (String.IsNullOrEmpty(value))
						{
							rec.GetRecord().ClearAttachment(field);
						}
						else
						{
							// For attachments the data expression names the source field on
							// other_rec, and the substituted value becomes the file name; the
							// source must already be loaded in the cache.
							Record source_rec = other_rec.GetRecord();
							Field[] source_fields = source_rec.Table.GetFields(node.Data);
							if (source_fields == null || source_fields.Length != 1)
								throw new Exception("Invalid format string for assigning to an attachment field:\r\n" + node.Data);
							Field attachment_field = source_fields[0];
							if (attachment_field.IsAttachment == false)
								throw new Exception("Source field must be an attachment field: " + attachment_field.Name);
							if (source_rec.IsAttachmentInCache(attachment_field) == false)
								throw new Exception("Source attachment not loaded: " + attachment_field.Name);

							String filename = value;
							byte[] data = source_rec.Attachment(attachment_field);
							rec.GetRecord().SetAttachment(field, filename, data);
						}
						// Only attachment fields trigger a refresh and a disabled-state check on
						// the recview.
						if (Recview != null)
						{
							Recview.Refresh(field);
							Recview.CheckDisabled(true);
						}
					}
				}
			}

			// Saves once, after all items have been applied, and only the target record.
			if (Save)
			{
				if (rec != null && rec.GetRecord() != null)
				{
					rec.GetRecord().Save(true, true);
				}
			}
		}
	}
}
