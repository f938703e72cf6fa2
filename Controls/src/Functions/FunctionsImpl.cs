using System;
using System.Collections.Generic;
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
	//base class for functions that are activated by XML scripts
	public abstract class FunctionBase
	{
		/// <summary>
		/// Registry used by Create to build a function from its "activate" name; an unregistered
		/// name yields null here.
		/// </summary>
		static Common.DynamicCreator<FunctionBase> Functions = new Common.DynamicCreator<FunctionBase>();

		/// <summary>Function Name.</summary>
		public string FunctionName { get; private set; }
		/// <summary>The XML node that caused the creation of this function.</summary>
		public XmlNode Xml { get; private set; }
		/// <summary>The RecviewObj control, for example the Barcode or Text field that triggered this function. May be null.</summary>
		public Recview.RScript.RecviewObj Control { get; private set; }
		/// <summary>The RScript close to the control. May be null.</summary>
		public Recview.RScript Recview { get; private set; }
		/// <summary>The ListviewObj control, for example the ActiveRecord field that triggered this function. May be null.</summary>
		public Listview.LScript.ListviewObj ListviewObj { get; private set; }
		/// <summary>The LScript close to the control. May be null.</summary>
		public Listview.LScript Listview { get; private set; }
		/// <summary>Only associated with ONACTIVATE currently, means that the function should be run only once, then removed from the ONACTIVATE lists.</summary>
		public bool OnlyOnce { get; private set; }
		/// <summary>Return a DRABELIO Window object for the recview or listview that owns this function.</summary>
		public Recview.Window Window
		{
			// Recview is null for listview-owned functions, so the resulting
			// NullReferenceException is wrapped with the function name to say which script failed.
			get
			{
				try
				{
					return Recview.Window;
				}
				catch (Exception ex)
				{
					throw new Exception("No window object found for '" + FunctionName + "'", ex);
				}
			}
		}

		/// <param name="xml">The XML containing information about the function.</param>
		/// <param name="control">The control associated with the function.</param>
		/// <param name="recview">The RScript associated with the control (the owner, or a relative of the control). May be null for listviews.</param>
		/// <param name="listview_obj">The ListviewObj associated with the control. May be null for recviews.</param>
		/// <param name="listview">The LScript associated with the control (the owner, or a relative of the control). May be null for recviews.</param>
		public FunctionBase(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
		{
			Xml = xml;
			Control = control;
			Recview = recview;
			ListviewObj = listview_obj;
			Listview = listview;

			// The "activate" attribute doubles as the lookup key in Create, so FunctionName always
			// matches the registry name used to build this instance.
			FunctionName = xml["activate"];
			// Read once here; the ONACTIVATE owner decides whether to drop the function after its
			// first run.
			OnlyOnce = xml.Bool("onlyonce");
		}

		/// <summary>Given an XML node, create the function it specifies.</summary>
		public static FunctionBase Create(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
		{
			string FunctionName = xml["activate"];
			// An unknown name does not fail at load time: Create substitutes an UnknownFunction,
			// which only throws when executed, so a bad script loads and fails on use.
			FunctionBase res = Functions.Create(FunctionName, xml, control, recview, listview_obj, listview);
			if (res == null) //if no known function found, create an UnknownFunction
				res = new UnknownFunction(xml, control, recview, listview_obj, listview);
			return res;
		}

		/// <summary>Execute the function, with the record parameters.</summary>
		public abstract void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec);

		//alternate parameters:

		/// <summary>Execute the function, with the record parameters.</summary>
		public void Execute(Recordset rset, IRecord rec, Recordset other_set) { Execute(rset, rec, other_set, null); }
		/// <summary>Execute the function, with the record parameters.</summary>
		public void Execute(Recordset rset, IRecord rec, IRecord other_rec) { Execute(rset, rec, null, other_rec); }
		/// <summary>Execute the function, with the record parameters.</summary>
		public void Execute(Recordset rset, IRecord rec) { Execute(rset, rec, null, null); }
		/// <summary>Execute the function, with the record parameters.</summary>
		public void Execute(IRecord rec, IRecord other_rec) { Execute(null, rec, null, other_rec); }
		/// <summary>Execute the function, with the record parameters.</summary>
		public void Execute(IRecord rec) { Execute(null, rec, null, null); }
	}

	//A list of functions. This is used mostly for the action list of an XML object.
	public class FunctionList : List<FunctionBase>
	{
		public FunctionList() { }

		//creates a function list from an xml node list. name should be 'ACTION', 'ONACTIVE' or similar
		public FunctionList(XmlNode xml, string name, Recview.RScript.RecviewObj control = null, Recview.RScript recview = null, Listview.LScript.ListviewObj listview_obj = null, Listview.LScript listview = null)
		{
			// Only direct children whose element name matches exactly are taken, in document
			// order; other children are skipped.
			foreach (XmlNode node in xml)
				if (node.Name.Equals(name))
					Add(FunctionBase.Create(node, control, recview, listview_obj, listview));
		}

		//execute all the functions in the list
		public void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
		{
			// The count is captured before the loop, so functions appended to the list while it
			// runs are not executed in this pass.
			int count = this.Count;
			for (int i = 0; i < count; i++)
				this[i].Execute(rset, rec, other_set, other_rec);
		}

		//alternate parameters:

		/// <summary>Execute the function list, with the record parameters.</summary>
		public void Execute(Recordset rset, IRecord rec, Recordset other_set) { Execute(rset, rec, other_set, null); }
		/// <summary>Execute the function list, with the record parameters.</summary>
		public void Execute(Recordset rset, IRecord rec, IRecord other_rec) { Execute(rset, rec, null, other_rec); }
		/// <summary>Execute the function list, with the record parameters.</summary>
		public void Execute(Recordset rset, IRecord rec = null) { Execute(rset, rec, null, null); }
	}

}
