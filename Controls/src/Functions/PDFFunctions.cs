/*
 * Fills PDF forms from record data with the Syncfusion PDF library. PDFUtilities sets a single
 * form field according to its type and shrinks fonts so the text fits. PDFForm loads a template
 * and fills each field whose own name contains "{" by expanding that name against the record. It
 * then fills the configured FIELD mappings and draws SIGNATURE images, can report fields that were
 * never used, and saves the result flattened or editable. PDFReset sets the configured fields on
 * an existing file, named directly or taken from an attachment, and saves through a temporary file
 * when it overwrites its source. Both classes reduce every path to a file name inside
 * Constants.HomePath, run the work as a task through Recview.Manager.StartProc, and run their
 * ONCOMPLETE functions only after the task succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Cache;
using Common;
using Global;
using static Listview.LScript;
using RecviewObj = Recview.RScript.RecviewObj;
using XmlLib;

using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Parsing;
using Syncfusion.Pdf.Graphics;
using UI;
using Syncfusion.Pdf.Interactive;
using Lanlavo.Locale;

namespace Functions
{
	public partial class PDFUtilities
	{
		/// <summary>
		/// Lays the text out centred in the field's size. If some text is left over, the font
		/// shrinks in 0.1 pt steps until the height of the text wrapped to the field width fits, so
		/// a 12 pt font tries 11.9, 11.8 and so on. Only CJK standard, standard and TrueType fonts
		/// are rebuilt at the new size.
		/// </summary>
		public static PdfFont GetResizedFont(string text, RectangleF bounds, PdfFont font)
		{
			PdfFont resizedFont = font;
			PdfStringLayouter layouter = new PdfStringLayouter();
			SizeF sz = new SizeF(bounds.Width, bounds.Height);
			PdfStringLayoutResult slR = layouter.Layout(text, font, new PdfStringFormat(PdfTextAlignment.Center), sz);
			// A non-empty Remainder means the layout could not fit all of the text inside the
			// bounds.
			if (slR.Remainder != null && slR.Remainder.Length > 0)
			{
				// need to resize:
				float newSize = resizedFont.Size;
				while (newSize > 0 && resizedFont.MeasureString(text, bounds.Width).Height > bounds.Height)
				{
					newSize -= 0.1f;
					if (font is PdfCjkStandardFont)
						resizedFont = new PdfCjkStandardFont((PdfCjkStandardFont)font, newSize, font.Style);
					else if (font is PdfStandardFont)
						resizedFont = new PdfStandardFont((PdfStandardFont)font, newSize, font.Style);
					else if (font is PdfTrueTypeFont)
						resizedFont = new PdfTrueTypeFont((PdfTrueTypeFont)font, newSize);
				}
			}
			return resizedFont;
		}

		/// <summary>
		/// Applies one value to a named field by its type. Text, combo and list fields get a fitted
		/// font first; a check box is checked only for "1". A missing field throws only when
		/// reportNotFound is set, while an unsupported field type always throws.
		/// </summary>
		public static void SetField(PdfLoadedDocument document, PdfLoadedForm form, string name, string value, bool reportNotFound)
		{
			var values = FindFieldAndBounds(form, name, reportNotFound);
			var field = values.Item1;
			var bounds = values.Item2;
			if (field != null)
			{
				if (field is PdfLoadedTextBoxField)
				{
					PdfLoadedTextBoxField textField = (field as PdfLoadedTextBoxField);
					textField.Font = GetResizedFont(value, bounds, textField.Font);
					textField.Text = value;
				}
				else if (field is PdfLoadedComboBoxField)
				{
					PdfLoadedChoiceField formField = (field as PdfLoadedChoiceField);
					foreach (PdfLoadedListItem formItem in formField.Values)
					{
						// A combo box is changed only when the value matches one of its item
						// values; otherwise its selection is left as it was.
						if (formItem.Value.Equals(value))
						{
							PdfLoadedComboBoxField comboField = (field as PdfLoadedComboBoxField);
							comboField.Font = GetResizedFont(value, bounds, comboField.Font);
							comboField.SelectedValue = value;
							break;
						}
					}
				}
				else if (field is PdfLoadedRadioButtonListField)
				{
					(field as PdfLoadedRadioButtonListField).SelectedValue = value;
				}
				else if (field is PdfLoadedCheckBoxField)
				{
					(field as PdfLoadedCheckBoxField).Checked = value.Equals("1");
				}
				else if (field is PdfLoadedListBoxField)
				{
					PdfLoadedListBoxField listField = (field as PdfLoadedListBoxField);
					listField.Font = GetResizedFont(value, bounds, listField.Font);

					// An empty value leaves the current list selection unchanged.
					if (!string.IsNullOrEmpty(value))
					{
						listField.SelectedValue = new string[] { value };
					}
				}
				else if (field is PdfLoadedSignatureField)
				{
					// Can't seem to be removed with Syncfusion's API so doing it this way
					var removeName = string.Format("{0}__BITMAP__FOR__ANNOT", field.Name);
					// For a signature field the value is ignored; the first annotation named
					// "<field>__BITMAP__FOR__ANNOT" is removed. The found flag stops the page loop
					// as well, so at most one annotation is removed.
					var found = false;
					foreach (PdfLoadedPage page in document.Pages)
					{
						foreach (PdfLoadedStyledAnnotation annotation in page.Annotations)
						{
							if (annotation.Name != null && annotation.Name.Equals(removeName))
							{
								page.Annotations.Remove(annotation);
								found = true;
								break;
							}
						}
						if (found)
						{
							break;
						}
					}
				}
				else
				{
					throw new Exception("Field '" + name + "' was not an expected field type.");
				}
			}
			else if (reportNotFound)
			{
				throw new Exception("Field '" + name + "' was not found on the form.");
			}
		}
	}

	public class PDFForm : FunctionBase
	{
		public string Template { get; private set; }
		public string TemplateName { get; private set; }
		public string Output { get; private set; }
		public bool ShowErrors { get; private set; }
		public bool FlattenForm { get; private set; }
		
		/// <summary>
		/// Maps a PDF field name to a data template. When a name appears more than once, the later
		/// FIELD entry wins.
		/// </summary>
		private Dictionary<string, string> NamedFields = new Dictionary<string, string>();
		/// <summary>
		/// Maps a PDF field name to the record field that holds its signature data.
		/// </summary>
		private Dictionary<string, string> SigFields = new Dictionary<string, string>();
		private FunctionList OnComplete;

		public PDFForm(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
			: base(xml, control, recview, listview_obj, listview)
		{
			Template = xml.Str("template");
			TemplateName = xml.Str("templatename");
			Output = xml.Str("output", "output.pdf");
			// Forms are flattened and made read-only unless allowediting is set.
			FlattenForm = !xml.BoolYesNo("allowediting");	// default is false
			// ".pdf" is appended when the output matches the template name, ignoring case, or
			// lacks the extension. "report" becomes "report.pdf", and an output equal to a
			// template "form.pdf" becomes "form.pdf.pdf", so the template is not overwritten.
			if (Output.Equals(Template, StringComparison.OrdinalIgnoreCase) || !Output.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
			{
				Output += ".pdf";
			}
			ShowErrors = xml.Bool("showerrors");

			OnComplete = new FunctionList(xml, "ONCOMPLETE", control, recview, listview_obj, listview);

			var fields = xml.GetChildren("FIELD");
			foreach (var field in fields)
			{
				var name = field.Str("name");
				var data = field.Str("data");
				NamedFields[name] = data;
			}

			var signatures = xml.GetChildren("SIGNATURE");
			foreach (var sig in signatures)
			{
				var name = sig.Str("name");
				var value = sig.Str("field");
				SigFields[name] = value;
			}
		}

		public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
		{
			// Data comes from other_rec when it is given, and from rec otherwise.
			if (other_rec == null)
			{
				other_rec = rec;
			}

			if (other_rec == null)
			{
				throw new Exception("No record found for data");
			}

			Record r = other_rec.GetRecord();

			// Template takes precedence over TemplateName.
			string templatefile = !string.IsNullOrEmpty(Template) ? Template : TemplateName;
			templatefile = r.InsertValues(templatefile);
			templatefile = r.Table.Conn.ConvertSpecial(null, templatefile);
			// Only the file-name part is kept, so "docs/a.pdf" resolves to a.pdf in HomePath.
			templatefile = System.IO.Path.Combine(Constants.HomePath, System.IO.Path.GetFileName(templatefile));
			if (!System.IO.File.Exists(templatefile))
			{
				throw new Exception("Can't load PDF template file", new Exception("Can't find file '" + System.IO.Path.GetFileName(templatefile) + "'"));
			}

			string outputfile = Output;
			outputfile = r.InsertValues(outputfile);
			outputfile = r.Table.Conn.ConvertSpecial(null, outputfile);
			outputfile = System.IO.Path.Combine(Constants.HomePath, System.IO.Path.GetFileName(outputfile));

			// OnComplete receives the original arguments and runs only when the CreatePDF task
			// reports success.
			Recview.Manager.StartProc(t => CreatePDF(t, templatefile, outputfile, r, FlattenForm), t =>
			{
				if (t.Success)
				{
					OnComplete.Execute(rset, rec, other_set, other_rec);
				}
			});
		}

		/// <summary>
		/// The form is filled in three progress steps: load, set fields, save. Any failure is
		/// rethrown naming the configured template and output.
		/// </summary>
		public void CreatePDF(TaskInstance t, string templatefile, string outputfile, Record r, bool flatternForm = true)
		{
			t.Init("Create PDF", 3);

			t.Step("Load template");
			try
			{
				var load_doc = new FileStream(templatefile, FileMode.Open);
				PdfLoadedDocument document = new PdfLoadedDocument(load_doc);
				PdfLoadedForm form = document.Form;

				form.SetDefaultAppearance(false);
				var formFields = form.Fields;
				var InputFields = new List<string>();
				for (int i = 0; i < formFields.Count; i++)
				{
					InputFields.Add(formFields[i].Name);
				}
				// A field whose name contains "{" uses its own name as the template for its value.
				// Such fields are split off, so FIELD and SIGNATURE entries cannot target them.
				var format_fields = InputFields.ToArray().Where(n => n.IndexOf("{") != -1).ToArray();
				var fields = InputFields.ToArray().Where(n => !format_fields.Contains(n)).ToArray();

				t.CheckForCancel();

				t.Step("Set fields");

				foreach (var field in format_fields)
				{
					try
					{
						string data = r.InsertValues(field, true);
						data = r.Table.Conn.ConvertSpecial(null, data);
						PDFUtilities.SetField(document, form, field, data, true);
					}
					catch (Exception ex)
					{
						throw new Exception("Error processing PDF field '" + field + "'", ex);
					}
				}


				t.CheckForCancel();

				// This set records the names filled by FIELD or SIGNATURE entries for the
				// ShowErrors report. Format fields are not in the fields list and are never
				// reported.
				HashSet<string> UsedFields = new HashSet<string>();
				foreach (var pair in NamedFields)
				{
					// A configured name that is not on the form aborts the whole PDF.
					if (!fields.Contains(pair.Key))
					{
						throw new Exception("Can't find PDF field '" + pair.Key + "'");
					}

					if (!UsedFields.Contains(pair.Key))
					{
						UsedFields.Add(pair.Key);
					}

					try
					{
						string data = r.InsertValues(pair.Value, true);
						data = r.Table.Conn.ConvertSpecial(null, data);
						PDFUtilities.SetField(document, form, pair.Key, data, true);
					}
					catch (Exception ex)
					{
						throw new Exception("Error processing PDF field '" + pair.Key + "'", ex);
					}
				}

				t.CheckForCancel();

				foreach (var pair in SigFields)
				{
					if (!fields.Contains(pair.Key))
					{
						throw new Exception("Can't find PDF field '" + pair.Key + "'");
					}

					if (!UsedFields.Contains(pair.Key))
					{
						UsedFields.Add(pair.Key);
					}

					try
					{
						var data = r.Str(pair.Value);
						if (string.IsNullOrEmpty(data))
						{
							// Empty signature data draws nothing, but the field still counts as
							// used.
							continue;
						}

						// Syncfusion does not correctly return the location of the field:
						// it does not take the rotation of the page into account when getting the bounds.
						// These values need to be adjusted based on the rotation, so the individual
						// edges are used instead of the bounds.
						var values = PDFUtilities.FindFieldAndBounds(form, pair.Key, true);
						var field = values.Item1;
						var bounds = values.Item2;
						var page = field.Page;

						// the following may or may not be needed, it depends on how the image is rotated...
						var left = bounds.Left;
						var right = bounds.Right;
						var top = bounds.Top;
						var bottom = bounds.Bottom;

						// Rotations of 90, 180 and 270 swap the edges; any other rotation keeps
						// them as read.
						switch (field.Page.Rotation)
						{
							case PdfPageRotateAngle.RotateAngle90:
								left = bounds.Top;
								right = bounds.Bottom;
								top = bounds.Right;
								bottom = bounds.Left;
								break;
							case PdfPageRotateAngle.RotateAngle270:
								left = bounds.Bottom;
								right = bounds.Top;
								top = bounds.Left;
								bottom = bounds.Right;
								break;
							case PdfPageRotateAngle.RotateAngle180:
								left = bounds.Right;
								right = bounds.Left;
								top = bounds.Bottom;
								bottom = bounds.Top;
								break;
						}

						// Points are converted to pixels at 300 dpi, so a field 144 pt wide gives
						// a 600 px image. Abs keeps the size positive after the edges are swapped.
						var width = (int) Math.Ceiling(Math.Abs(right - left) * 300 / 72);
						var height = (int) Math.Ceiling(Math.Abs(bottom - top) * 300 / 72);
						var img = Image.SigToImage(data, width, height);

						// The image is drawn into the unadjusted bounds; the swapped edges only
						// set its pixel size.
						page.Graphics.DrawImage(new PdfBitmap(new MemoryStream(img)), bounds);
					}
					catch (Exception ex)
					{
						throw new Exception("Error processing PDF field '" + pair.Key + "'", ex);
					}
				}

				if (ShowErrors)
				{
					// The unused names are sorted and listed one per line in the inner exception.
					// The throw comes before saving, so no output file is written.
					var unused = fields.Where(n => !UsedFields.Contains(n)).ToList();
					if (unused.Count > 0)
					{
						unused.Sort();
						var errors = "";
						foreach (var n in unused)
						{
							errors += "Field '" + n + "' not used\r\n";
						}
						throw new Exception("Unused PDF fields", new Exception(errors));
					}
				}

				t.CheckForCancel();

				t.Step("Save PDF");
				using (FileStream save_doc = new FileStream(outputfile, FileMode.Create))
				{
					// Flatten and ReadOnly must be set before Save to take effect in the saved
					// file.
					form.Flatten = flatternForm;
					form.ReadOnly = flatternForm;
					document.Save(save_doc);
				}

				document.Close(true);

			}
			catch (Exception ex)
			{
				throw new Exception("Error converting PDF '" + Template + "' to '" + Output + "'", ex);
			}
		}
	}


	public class PDFReset : FunctionBase
	{
		/// <summary>
		/// This is a file-name template resolved in HomePath, and it takes precedence over
		/// LocalFile.
		/// </summary>
		public string AttachedFile { get; private set; }
		/// <summary>
		/// This is the name of an attachment field whose stored file name is opened from HomePath.
		/// </summary>
		public string LocalFile { get; private set; }
		public string Output { get; private set; }
		public bool FlattenForm { get; private set; }

		private Dictionary<string, string> NamedFields = new Dictionary<string, string>();
		private FunctionList OnComplete;

		public PDFReset(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
			: base(xml, control, recview, listview_obj, listview)
		{
			AttachedFile = xml.Str("attachedfile");
			LocalFile = xml.Str("localfile");
			Output = xml.Str("output", "output.pdf");
			FlattenForm = !xml.BoolYesNo("allowediting");	// default is false

			OnComplete = new FunctionList(xml, "ONCOMPLETE", control, recview, listview_obj, listview);

			var fields = xml.GetChildren("FIELD");
			foreach (var field in fields)
			{
				var name = field.Str("name");
				var data = field.Str("data");
				NamedFields[name] = data;
			}
		}

		public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
		{
			if (other_rec == null)
			{
				other_rec = rec;
			}

			if (other_rec == null)
			{
				throw new Exception("No record found for data");
			}

			Record r = other_rec.GetRecord();

			string file = "";
			if (!string.IsNullOrEmpty(AttachedFile))
			{
				file = r.InsertValues(AttachedFile);
				file = r.Table.Conn.ConvertSpecial(null, file);
				file = System.IO.Path.Combine(Constants.HomePath, System.IO.Path.GetFileName(file));
			}
			else if (!string.IsNullOrEmpty(LocalFile))
			{
				var field = r.Fields.Find(LocalFile);
				if (!field.IsAttachment)
				{
					throw new Exception("Field '" + LocalFile + "' is not an attachment field");
				}

				if (!r.HasAttachment(field))
				{
					throw new Exception("Field '" + LocalFile + "' does not have an attached file");
				}

				if (!r.IsAttachmentInCache(field))
				{
					throw new Exception("Field '" + LocalFile + "' has not loaded the attached file from the server");
				}

				// Only the attachment's file name is used; the file must already exist in
				// HomePath.
				file = System.IO.Path.Combine(Constants.HomePath, System.IO.Path.GetFileName(r.Str(field)));
			}
			else
			{
				throw new Exception("PDFReset - Input file was not specified.");
			}

			if (!System.IO.File.Exists(file))
			{
				throw new Exception("Can't load PDF file", new Exception("Can't find file '" + System.IO.Path.GetFileName(file) + "'"));
			}

			string outputfile = Output;
			outputfile = r.InsertValues(outputfile);
			outputfile = r.Table.Conn.ConvertSpecial(null, outputfile);
			outputfile = System.IO.Path.Combine(Constants.HomePath, System.IO.Path.GetFileName(outputfile));

			Recview.Manager.StartProc(t => ResetPDF(t, file, outputfile, r, FlattenForm), t =>
			{
				if (t.Success)
				{
					OnComplete.Execute(rset, rec, other_set, other_rec);
				}
			});
		}

		/// <summary>
		/// Missing field names are skipped because reportNotFound is false. Format-name fields and
		/// signatures are not handled here.
		/// </summary>
		public void ResetPDF(TaskInstance t, string templatefile, string outputfile, Record r, bool flatternForm = true)
		{
			t.Init("Reset PDF", 3);

			t.Step("Load fields");
			try
			{
				// The file is opened for reading and writing, since it may be the same file that
				// is saved over.
				var load_doc = new FileStream(templatefile, FileMode.Open, FileAccess.ReadWrite);
				PdfLoadedDocument document = new PdfLoadedDocument(load_doc);
				PdfLoadedForm form = document.Form;

				form.SetDefaultAppearance(false);

				t.CheckForCancel();

				foreach (var pair in NamedFields)
				{
					try
					{
						string data = r.InsertValues(pair.Value, true);
						data = r.Table.Conn.ConvertSpecial(null, data);
						PDFUtilities.SetField(document, form, pair.Key, data, false);
					}
					catch (Exception ex)
					{
						throw new Exception("Error processing PDF field '" + pair.Key + "'", ex);
					}
				}

				t.CheckForCancel();

				t.Step("Save PDF");

				var newname = "";
				// When the input and output paths are equal, the document is saved under a GUID
				// name in HomePath. That temporary file replaces the source only after the loaded
				// document is closed.
				if (templatefile.Equals(outputfile))
				{
					// Resave of source file, save to temp file first
					var tempname = System.Guid.NewGuid().ToString();
					newname = System.IO.Path.Combine(Constants.HomePath, tempname);
					using (FileStream temp_doc = new FileStream(newname, FileMode.Create))
					{
						form.Flatten = flatternForm;
						form.ReadOnly = flatternForm;
						document.Save(temp_doc);
					}
				}
				else
				{
					// Save to output file direct
					using (FileStream save_doc = new FileStream(outputfile, FileMode.Create))
					{
						form.Flatten = flatternForm;
						form.ReadOnly = flatternForm;
						document.Save(save_doc);
					}
				}

				document.Close(true);

				// newname is set only in the resave case, so direct saves skip the swap.
				if (newname.Length > 0)
				{
					File.Delete(outputfile);
					File.Move(newname, outputfile);
				}
			}
			catch (Exception ex)
			{
				// The message joins AttachedFile and LocalFile, so it shows whichever was
				// configured.
				throw new Exception("Error converting PDF '" + AttachedFile + LocalFile + "' to '" + Output + "'", ex);
			}
		}
	}
}
