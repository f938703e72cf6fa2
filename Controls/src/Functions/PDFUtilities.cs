using System;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Parsing;

namespace Functions
{
	public partial class PDFUtilities
	{
		/// <summary>
		/// The first form field with this exact name, with its box on its page. A missing field
		/// gives a null field and empty bounds; the callers report it themselves when
		/// reportNotFound is set.
		/// </summary>
		public static (PdfLoadedField, RectangleF) FindFieldAndBounds(PdfLoadedForm form, string name, bool reportNotFound)
		{
			for (int i = 0; i < form.Fields.Count; i++)
			{
				PdfLoadedField field = form.Fields[i];
				if (field.Name == name)
				{
					return (field, field.Bounds);
				}
			}
			return (null, new RectangleF());
		}
	}
}
