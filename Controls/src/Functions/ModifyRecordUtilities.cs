/*
 * Applies a list of ModifyItem assignments to one record. Each item's data is filled with values
 * from the secondary record, or from the connection if that record is missing. Escape sequences
 * are decoded and optional patterns applied. The result is written to a record variable, a
 * database variable or a field of rec. The record can be saved once at the end.
 */
using System;
using System.Collections.Generic;

using Cache;
using Discount;
using Lanlavo.Locale;

namespace Functions
{
	public class ModifyRecordUtilities
	{
		public static void ModifyRecord(Cache.Conn conn, Recview.RScript recview, List<ModifyItem> ModifyList, Record rec, IRecord other_rec, bool saveToCache)
		{
			// The table name is used only in the field-not-found error message, and falls back to
			// "Unknown" when there is no record.
			var Fields = (rec == null ? null : rec.GetRecord()?.Fields);
			string tableName = Fields == null ? "Unknown" : Fields.Table.TableName;

			foreach (var node in ModifyList)
			{
				if (String.IsNullOrEmpty(node.Name))
					throw new Exception("Field name missing in ModifyFields");
				// The field lookup happens before substitution because ConvertSpecial takes the
				// target field.
				var field = Fields == null ? null : Fields[node.Name];

				String value = node.Data;

				//Replace {} and {[]} variables
				if (other_rec != null && other_rec.GetRecord() != null)
				{
					// If neither a secondary record nor a connection is available, the data
					// template is used unchanged.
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
					// Decodes backslash escapes in place: "a\nb" written literally becomes "a", a
					// line break, then "b", and i resumes after the inserted character, so a
					// decoded double backslash is not read again.
					int bslash = value.IndexOf('\\', i);
					// A lone trailing backslash is kept as is and ends the scan.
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
					// When patterns exist but none matches, the item is skipped completely: no
					// variable or field is written.
					if (node.Patterns.TestPatterns(value, ref res))
						value = res;
					else
						continue; // pattern doesn't match, keep the field unchanged
				}

				// A "&" name with a null rec falls through both later branches and is ignored.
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

					// Display text that matches an option is stored as that option's underlying
					// value.
					if (field.Options != null)
					{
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
						// For file fields an empty value clears the attachment. Otherwise the raw
						// data template must name exactly one attachment field of the source
						// record, whose cached bytes are copied under the substituted value as the
						// file name.
						if (String.IsNullOrEmpty(value))
						{
							rec.GetRecord().ClearAttachment(field);
						}
						else
						{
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
						// The recview is refreshed only for attachment changes.
						if (recview != null)
						{
							recview.Refresh(field);
							recview.CheckDisabled(true);
						}
					}
				}
			}

			// Saving happens once, after all items have been applied.
			if (saveToCache)
			{
				if (rec != null && rec.GetRecord() != null)
				{
					rec.GetRecord().Save(true, true);
				}
			}
		}
	}
}
